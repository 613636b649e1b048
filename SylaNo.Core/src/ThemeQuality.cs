/*
 * Turns a theme's optional quality section into descriptions, frame rates and filtered parameters
 * for the max, light and off levels. Parse fills the fields through Sanitize, Fps and Clip, then
 * gives each empty description a generic text; ParamsFor and FpsFor map a QualityLevel onto them.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SylaNo.Core;

/// <summary>
/// Паспорт темы: что реально делает каждый уровень качества (максимальный/лёгкий/выключен), с каким fps и какими params.
/// Тема сама объявляет это в разделе quality; если не объявила — подставляются общие описания.
/// </summary>
public sealed class ThemeQuality
{
    public string MaxDoes = "", LightDoes = "", OffDoes = "";
    public int? MaxFps, LightFps;
    /// <summary>
    /// Each level object is sanitized whole, so its own fps and does keys, when they pass the
    /// filter, also appear among these params.
    /// </summary>
    public JsonObject MaxParams = new(), LightParams = new(), OffParams = new();
    public bool Declared;

    /// <summary>Чистка параметров: не больше 24 ключей, короткое имя из букв/цифр/подчёркивания, только простое значение,
    /// строка обрезается до 160 символов.</summary>
    public static JsonObject Sanitize(JsonObject o)
    {
        var clean = new JsonObject();
        if (o == null) return clean;
        foreach (var kv in o)
        {
            // Counts kept keys only, so skipped entries do not use up the 24 slots.
            if (clean.Count >= 24) break;
            if (!Regex.IsMatch(kv.Key, @"^[a-zA-Z0-9_]{1,24}$")) continue;
            // Nested objects, arrays and JSON null are dropped here, since none of them is a
            // JsonValue.
            if (kv.Value is not JsonValue v) continue;
            var k = v.GetValueKind();
            if (k == System.Text.Json.JsonValueKind.String)
            {
                var s = v.ToString();
                clean[kv.Key] = s.Length > 160 ? s[..160] : s;
            }
            else if (k == System.Text.Json.JsonValueKind.Number || k == System.Text.Json.JsonValueKind.True || k == System.Text.Json.JsonValueKind.False)
                clean[kv.Key] = v.DeepClone();
        }
        return clean;
    }

    public JsonObject ParamsFor(QualityLevel l) => l switch { QualityLevel.Max => MaxParams, QualityLevel.Light => LightParams, _ => OffParams };

    public static ThemeQuality Parse(JsonObject? theme, string weight)
    {
        var q = new ThemeQuality();
        try
        {
            // Declared becomes true for any quality object, even an empty one; a missing or
            // non-object section leaves it false with only the fallback texts.
            if (theme?["quality"] is JsonObject qj)
            {
                q.Declared = true;
                if (qj["max"] is JsonObject max) { q.MaxFps = Fps(max); q.MaxDoes = Clip(JsonConfig.GetString(max, "does", "")); q.MaxParams = Sanitize(max); }
                if (qj["light"] is JsonObject light) { q.LightFps = Fps(light); q.LightDoes = Clip(JsonConfig.GetString(light, "does", "")); q.LightParams = Sanitize(light); }
                if (qj["off"] is JsonObject off) { q.OffDoes = Clip(JsonConfig.GetString(off, "does", "")); q.OffParams = Sanitize(off); }
            }
        }
        catch { }
        // Фолбэк, если тема не объявила свой паспорт.
        if (string.IsNullOrWhiteSpace(q.MaxDoes)) q.MaxDoes = "Полная анимация и все эффекты темы";
        if (string.IsNullOrWhiteSpace(q.LightDoes)) q.LightDoes = weight == "light" ? "Основные движения, почти без нагрузки" : "Основные движения, меньше кадров, без тяжёлых эффектов";
        if (string.IsNullOrWhiteSpace(q.OffDoes)) q.OffDoes = "Статичная картинка, часы и датчики обновляются";
        return q;
    }

    /// <summary>
    /// A missing fps reads as 0 and, like anything outside 1..240 (e.g. 300), becomes null, meaning
    /// no rate is set.
    /// </summary>
    private static int? Fps(JsonObject o) { var f = JsonConfig.GetInt(o, "fps", 0); return f >= 1 && f <= 240 ? f : null; }
    private static string Clip(string? s) => s == null ? "" : s.Length > 160 ? s[..160] : s;

    public int? FpsFor(QualityLevel l) => l == QualityLevel.Max ? MaxFps : l == QualityLevel.Light ? LightFps : null;
}
