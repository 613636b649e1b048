using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SylaNo.Core;

/// <summary>
/// Целостность обновления: sha256 скачанного, наличие хеша в манифесте, безопасные пути в архиве.
/// </summary>
public static class UpdateIntegrity
{
    private static readonly Regex Sha256Re = new Regex("^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);

    /// <summary>SHA-256 в виде 64 строчных hex-символов.</summary>
    public static string Sha256Hex(byte[] data)
    {
        using var sha = SHA256.Create();
        return Hex(sha.ComputeHash(data));
    }

    public static string Sha256Hex(Stream stream)
    {
        using var sha = SHA256.Create();
        return Hex(sha.ComputeHash(stream));
    }

    private static string Hex(byte[] hash) => BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();

    /// <summary>Хеш из манифеста совпал с посчитанным (регистр и пробелы по краям не важны); пустой ожидаемый — нет.</summary>
    public static bool Matches(string? expected, string? actual)
        => !string.IsNullOrWhiteSpace(expected) && string.Equals(expected!.Trim(), actual?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Для указанного в манифесте адреса обязан быть sha256 (64 hex). Нет адреса — проверять нечего.
    /// При отказе why объясняет причину.
    /// </summary>
    public static bool ManifestHasHash(JsonObject? manifest, string urlKey, string hashKey, ref string? why)
    {
        if (string.IsNullOrEmpty(JsonConfig.GetString(manifest, urlKey, ""))) return true;
        var hash = JsonConfig.GetString(manifest, hashKey, "") ?? "";
        if (Sha256Re.IsMatch(hash.Trim())) return true;
        why = "в манифесте нет " + hashKey + " для " + urlKey;
        return false;
    }

    /// <summary>
    /// Путь внутри архива (или темы) не выходит за папку: не пустой, относительный, без «..», без «:» и \0.
    /// </summary>
    public static bool IsSafeZipEntry(string? entry)
    {
        if (string.IsNullOrEmpty(entry)) return false;
        var e = entry!.Replace('\\', '/');
        if (e.StartsWith("/", StringComparison.Ordinal) || e.IndexOf(':') >= 0 || e.IndexOf('\0') >= 0) return false;
        foreach (var part in e.Split('/'))
            if (part == "..") return false;
        return true;
    }
}
