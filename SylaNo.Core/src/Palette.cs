using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SylaNo.Core;

/// <summary>
/// Цветовой пресет стиля: палитра оформления, вшитая автором в файл темы (ключ palettes/presets).
/// </summary>
public sealed class PalettePreset
{
    public string Id;
    public string Name;
    public string Preview;                // превью-миниатюра, пример "assets/preset1-preview.png"
    /// <summary>
    /// Parse resets any value above 360 in magnitude, or NaN, to 0.
    /// </summary>
    public double Hue;                    // поворот оттенка в градусах, |hue| ≤ 360
    public List<string> Swatch = new List<string>(); // до 4 цветов #rrggbb для миниатюры
    /// <summary>
    /// Parse resets any value outside 0..3, or NaN, to 1.
    /// </summary>
    public double Sat = 1;                 // множитель насыщения 0..3, 0 = ч/б
}

public static class ThemePalettes
{
    public const string ConfigKey = "palettes";
    /// <summary>Предыдущая тема — для отката.</summary>
    public const string PrevThemeKey = "prevWallpaper";
    public const string CustomPrefix = "custom:";

    /// <summary>
    /// Ids are 1–32 characters: lowercase letters, digits and '-', and they must not start with
    /// '-'.
    /// </summary>
    private static readonly Regex IdRe = new Regex("^[a-z0-9][a-z0-9-]{0,31}$", RegexOptions.CultureInvariant);
    private static readonly Regex HexRe = new Regex("^#[0-9a-fA-F]{6}$", RegexOptions.CultureInvariant);

    public static bool IsHexColor(string? s) => s != null && HexRe.IsMatch(s);

    /// <summary>Читает пресеты темы (не более 8). Item2 — разрешён ли custom (только при наличии пресетов).</summary>
    public static (List<PalettePreset>, bool) Parse(JsonObject? theme)
    {
        var presets = new List<PalettePreset>();
        var customAllowed = false;
        try
        {
            // Without a palettes object or a presets array, the result is no presets and custom is
            // not allowed.
            if (theme?[ConfigKey] is not JsonObject p) return (presets, false);
            customAllowed = JsonConfig.GetBool(p, "custom", false);
            if (p["presets"] is not JsonArray arr) return (presets, false);
            foreach (var node in arr)
            {
                if (node is not JsonObject o) continue;
                var id = JsonConfig.GetString(o, "id", "");
                // Presets with an invalid id are dropped, and so is a repeated id. The first
                // occurrence wins, and duplicates do not count toward the limit of 8.
                if (!IdRe.IsMatch(id ?? "")) continue;                       // небезопасный id → пропуск
                if (presets.Any(x => x.Id == id)) continue;                    // дедуп
                var pr = new PalettePreset
                {
                    Id = id!,
                    Name = JsonConfig.GetString(o, "name", id!) ?? id!,
                    Preview = JsonConfig.GetString(o, "preview", "") ?? ""
                };
                if (string.IsNullOrWhiteSpace(pr.Name)) pr.Name = id!;
                if (pr.Name.Length > 24) pr.Name = pr.Name.Substring(0, 24);
                // A preview path that fails the zip-entry check is cleared, not rejected, so the
                // preset is still kept.
                if (pr.Preview != "" && !UpdateIntegrity.IsSafeZipEntry(pr.Preview))
                    pr.Preview = "";
                // Нечисловые hue/sat оставляют значения по умолчанию; NaN и выход за пределы сбрасываются ниже.
                try
                {
                    // The casts run in order, so if hue cannot be converted, sat is not read
                    // either and keeps its default of 1.
                    if (o["hue"] != null) pr.Hue = (double)o["hue"]!;
                    if (o["sat"] != null) pr.Sat = (double)o["sat"]!;
                }
                catch { }
                if (double.IsNaN(pr.Hue) || Math.Abs(pr.Hue) > 360) pr.Hue = 0;
                if (double.IsNaN(pr.Sat) || pr.Sat < 0 || pr.Sat > 3) pr.Sat = 1;
                // Swatch entries that are not #rrggbb are skipped. At most the first 4 valid ones
                // are kept, stored in lowercase.
                if (o["swatch"] is JsonArray sw)
                {
                    foreach (var cn in sw)
                    {
                        var sc = cn?.ToString();
                        if (IsHexColor(sc) && pr.Swatch.Count < 4) pr.Swatch.Add(sc!.ToLowerInvariant());
                    }
                }
                presets.Add(pr);
                if (presets.Count >= 8) break;
            }
        }
        catch { /* битый theme.json → нет пресетов */ }
        // Custom is allowed only when at least one preset survived parsing.
        return (presets, customAllowed && presets.Count > 0);
    }

    /// <summary>
    /// Сохранённый выбор пользователя для темы; "" — выбора нет.
    /// </summary>
    public static string Selected(JsonObject? config, string themeId)
    {
        try
        {
            // A selection that is not a string turns into "" through the catch, the same as no
            // selection.
            if (config?[ConfigKey] is JsonObject p && p[themeId] != null)
                return (string)p[themeId]!;
        }
        catch { }
        return "";
    }

    /// <summary>Допустим ли сохранённый выбор: пустой, id из набора пресетов или
    /// custom:#rrggbb при разрешённом custom.</summary>
    public static bool IsValid(string value, IReadOnlyList<PalettePreset>? presets, bool customAllowed)
    {
        if (string.IsNullOrEmpty(value)) return true;
        if (value.StartsWith(CustomPrefix, StringComparison.Ordinal))
            return customAllowed && IsHexColor(value.Substring(CustomPrefix.Length));
        return presets != null && presets.Any(p => p.Id == value);
    }

    /// <summary>
    /// Действующий выбор: без пресетов — "", пустой или недопустимый — первый пресет,
    /// custom:#rrggbb — "custom".
    /// </summary>
    public static string Effective(string value, IReadOnlyList<PalettePreset>? presets, bool customAllowed)
    {
        if (presets == null || presets.Count == 0) return "";
        // An empty value or an invalid value falls back to the first preset. For example,
        // "custom:#zz0000" gives presets[0].Id.
        if (!IsValid(value, presets, customAllowed) || string.IsNullOrEmpty(value)) return presets[0].Id;
        if (!value.StartsWith(CustomPrefix, StringComparison.Ordinal)) return value;
        return "custom";
    }

    /// <summary>Значение custom:#rrggbb для пользовательского цвета.</summary>
    public static string CustomValue(int r, int g, int b)
        => CustomPrefix + "#" + Clamp(r).ToString("x2", CultureInfo.InvariantCulture)
                              + Clamp(g).ToString("x2", CultureInfo.InvariantCulture)
                              + Clamp(b).ToString("x2", CultureInfo.InvariantCulture);

    private static int Clamp(int v) => Math.Max(0, Math.Min(255, v));

    /// <summary>Разбор custom:#rrggbb в RGB; null, если значение не такого вида.</summary>
    public static (int, int, int)? CustomColor(string? value)
    {
        if (value == null || !value.StartsWith(CustomPrefix, StringComparison.Ordinal)) return null;
        var hex = value.Substring(CustomPrefix.Length);
        if (!IsHexColor(hex)) return null;
        return (Convert.ToInt32(hex.Substring(1, 2), 16),
                Convert.ToInt32(hex.Substring(3, 2), 16),
                Convert.ToInt32(hex.Substring(5, 2), 16));
    }

    /// <summary>
    /// Сохраняет выбор пользователя для темы.
    /// Пустое значение или первый из <paramref name="presets"/> (по умолчанию) выбор удаляет.
    /// </summary>
    public static void Set(JsonObject? config, string themeId, string value,
                             IReadOnlyList<PalettePreset>? presets = null)
    {
        if (config == null || string.IsNullOrEmpty(themeId)) return;
        var existing = config[ConfigKey] as JsonObject;
        // Choosing the first preset stores nothing, because Effective already picks it by default.
        // A palettes object that becomes empty is removed from the config.
        if (string.IsNullOrEmpty(value) ||
            (presets != null && presets.Count > 0 && presets[0].Id == value))
        {
            if (existing != null)
            {
                existing.Remove(themeId);
                if (existing.Count == 0) config.Remove(ConfigKey);
            }
            return;
        }
        if (existing == null) { existing = new JsonObject(); config[ConfigKey] = existing; }
        existing[themeId] = value;
    }

    /// <summary>Снять пользовательский выбор для темы.</summary>
    public static void Reset(JsonObject? config, string themeId) => Set(config, themeId, "", null);

    /// <summary>
    /// Переключает тему: запоминает текущую в prevWallpaper (или удаляет ключ, если текущей нет)
    /// и записывает новую в wallpaper.
    /// </summary>
    public static void SwitchTheme(JsonObject? config, string newId, string? currentId = null)
    {
        if (config == null || string.IsNullOrEmpty(newId)) return;
        var cur = currentId ?? JsonConfig.GetString(config, "wallpaper", "") ?? "";
        // Switching to the current theme writes nothing, so prevWallpaper keeps the older value.
        if (cur == newId) return;
        if (!string.IsNullOrEmpty(cur)) config[PrevThemeKey] = cur; else config.Remove(PrevThemeKey);
        config["wallpaper"] = newId;
    }

    /// <summary>
    /// Откат к предыдущей теме: true при переходе; false, если предыдущей нет,
    /// её id недопустим или тема не существует.
    /// </summary>
    public static bool RevertTheme(JsonObject? config, Func<string, bool>? exists, string? currentId = null)
    {
        var prev = JsonConfig.GetString(config, PrevThemeKey, "") ?? "";
        // The previous id is checked again here because the config may have been edited by hand.
        if (string.IsNullOrEmpty(prev) || !ThemeInfo.IsValidId(prev)) return false;
        if (exists != null && !exists(prev)) return false;
        // The revert goes through SwitchTheme, so the theme being left becomes the new
        // prevWallpaper. Calling this twice swaps back and forth between the two themes.
        SwitchTheme(config, prev, currentId);
        return true;
    }
}
