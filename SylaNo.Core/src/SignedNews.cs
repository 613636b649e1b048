using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace SylaNo.Core;
// Новости в плашке идут из сети, и плашку видит посетитель. Поэтому: ложь нельзя подсунуть
// (проверка подписи и отпечатка сертификата), а ссылки ведут только на доверенные адреса.

public static class SignedNews
{
    // Доверенные адреса ссылок: показать попытку вредоносного сайта — хуже, чем не показать.
    static readonly string[] AllowedHosts = { "wallnews.example", "shop.wallnews.example", "og.wallnews.example" };

    public static bool Verify(byte[] json, byte[] signature, X509Certificate2 cert, string expectedThumbprint)
    {
        try
        {
            if (json == null || signature == null || cert == null) return false;
            // The certificate must match the pinned thumbprint before its key is used; any
            // certificate with a different thumbprint is rejected.
            if (!string.Equals(cert.Thumbprint, expectedThumbprint, StringComparison.OrdinalIgnoreCase)) return false;
            using var rsa = cert.GetRSAPublicKey();
            // The signature covers the exact raw bytes, so the JSON must be checked before any
            // parsing or re-encoding.
            return rsa != null && rsa.VerifyData(json, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; } // чужой сертификат, битый файл — тот же отказ: плашка без новостей
    }

    public static bool IsAllowedUrl(string url)
    {
        // Only absolute https links pass; http, javascript: and relative URLs are rejected.
        if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps) return false;
        // The host must match exactly; subdomains of an allowed host are not accepted unless they
        // are listed.
        return Array.IndexOf(AllowedHosts, u.Host.ToLowerInvariant()) >= 0;
    }

    // Проверенный JSON → чистые записи. Макс 10.
    public static JsonArray Items(byte[] json, DateTime now)
    {
        var result = new JsonArray();
        try
        {
            // Items does not check the signature itself, so Verify must run on the same bytes
            // first. Any failure gives an empty or partial list, never an exception.
            if (JsonNode.Parse(Encoding.UTF8.GetString(json)) is not JsonObject doc || doc["items"] is not JsonArray arr) return result;
            foreach (var node in arr)
            {
                if (node is not JsonObject o) continue;
                var id = JsonConfig.GetString(o, "id", "");
                var title = JsonConfig.GetString(o, "title", "");
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(title)) continue;
                var exp = ServiceReminder.ParseDate(JsonConfig.GetString(o, "expires", ""));
                // The item stays visible through its expiry day and is hidden from the next day.
                if (exp != null && now.Date > exp.Value.Date) continue; // истекло — не показываем
                var url = JsonConfig.GetString(o, "url", "");
                result.Add(new JsonObject
                {
                    ["id"] = Cut(id, 40), ["date"] = Cut(JsonConfig.GetString(o, "date", ""), 10),
                    ["title"] = Cut(title, 90), ["text"] = Cut(JsonConfig.GetString(o, "text", ""), 400),
                    ["url"] = IsAllowedUrl(url) ? url : "",
                });
                // Skipped entries do not count toward the 10.
                if (result.Count >= 10) break;
            }
        }
        catch { }
        return result;
    }

    static string Cut(string s, int n) => s == null ? "" : (s.Length <= n ? s : s.Substring(0, n));
}
