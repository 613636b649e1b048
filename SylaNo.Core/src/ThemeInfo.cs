using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SylaNo.Core;

/// <summary>
/// Описание темы из её theme.json: name, category, description, preview, weight (light/medium/heavy),
/// brand, uses (sensors, clock…), supports, palettes, settings, quality, photoCredit, sourcePack, minEngine.
/// Нет файла или он битый — тема всё равно есть: имя = id, остальное по умолчанию.
/// </summary>
public sealed class ThemeInfo
{
    /// <summary>Id темы = имя папки: строчные латинские буквы, цифры, «-» и «_», до 64 символов, не с «-»/«_».</summary>
    private static readonly Regex IdRe = new Regex("^[a-z0-9][a-z0-9_-]{0,63}$", RegexOptions.CultureInvariant);

    public const string DefaultCategory = "other";
    public const string DefaultPreview = "preview.png";

    /// <summary>Категории каталога в порядке показа.</summary>
    public static readonly Dictionary<string, string> CategoryLabels = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["brand"] = "Фирменные",
        ["abstract"] = "Абстракция",
        ["space"] = "Космос",
        ["nature"] = "Природа",
        ["city"] = "Города",
        ["games"] = "Игровые",
        ["minimal"] = "Минимализм",
        [DefaultCategory] = "Разное",
    };

    public string Id = "", Name = "", Category = DefaultCategory, Preview = DefaultPreview, Weight = "medium";
    public string? Description, PhotoCredit, SourcePack;
    public bool Brand;
    public List<string> Uses = new List<string>(), Supports = new List<string>();
    public List<PalettePreset> Palettes = new List<PalettePreset>();
    /// <summary>Разрешён ли свой цвет (custom:#rrggbb) — только при наличии пресетов.</summary>
    public bool CustomPalette;
    /// <summary>palettes.accent — цвет #rrggbb, с которого начинается свой цвет; "" — не задан.</summary>
    public string PaletteAccent = "";
    /// <summary>palettes.previewFilter — можно ли показывать пресет без своей картинки превью темы через hue/sat.</summary>
    public bool PalettePreviewFilter = true;
    public List<ThemeSetting> Settings = new List<ThemeSetting>();
    public ThemeQuality Quality = ThemeQuality.Parse(null, "medium");
    /// <summary>minEngine — наименьшая версия программы, которой тема по силам; null — любая.</summary>
    public Version? MinEngine;

    public string CategoryLabel => CategoryLabels.TryGetValue(Category, out var l) ? l : CategoryLabels[DefaultCategory];

    public static bool IsValidId(string? id) => id != null && IdRe.IsMatch(id);

    /// <summary>Тема требует версию программы новее запущенной.</summary>
    public bool NeedsNewerEngine(Version appVersion) => MinEngine != null && MinEngine > appVersion;

    public static ThemeInfo Parse(string id, string? json)
    {
        var t = new ThemeInfo { Id = id, Name = id };
        JsonObject? o = null;
        try { if (!string.IsNullOrWhiteSpace(json)) o = JsonNode.Parse(json!) as JsonObject; }
        catch { /* битый theme.json → тема по умолчанию */ }
        if (o == null) return t;

        var name = JsonConfig.GetString(o, "name", "");
        if (!string.IsNullOrWhiteSpace(name)) t.Name = name.Trim();
        var cat = JsonConfig.GetString(o, "category", "");
        if (CategoryLabels.ContainsKey(cat)) t.Category = cat;
        var desc = JsonConfig.GetString(o, "description", "");
        if (!string.IsNullOrWhiteSpace(desc)) t.Description = desc.Trim();
        // Превью — путь внутри папки темы; выход за её пределы — картинка по умолчанию.
        var preview = JsonConfig.GetString(o, "preview", "");
        if (UpdateIntegrity.IsSafeZipEntry(preview)) t.Preview = preview;
        var weight = JsonConfig.GetString(o, "weight", "");
        if (weight is "light" or "medium" or "heavy") t.Weight = weight;
        t.Brand = JsonConfig.GetBool(o, "brand", false);
        t.Uses = Strings(o["uses"]);
        t.Supports = Strings(o["supports"]);
        (t.Palettes, t.CustomPalette) = ThemePalettes.Parse(o);
        if (o[ThemePalettes.ConfigKey] is JsonObject pal)
        {
            var accent = JsonConfig.GetString(pal, "accent", "");
            if (ThemePalettes.IsHexColor(accent)) t.PaletteAccent = accent.ToLowerInvariant();
            t.PalettePreviewFilter = JsonConfig.GetBool(pal, "previewFilter", true);
        }
        t.Settings = ThemeSetting.Parse(o);
        t.Quality = ThemeQuality.Parse(o, t.Weight);
        var credit = JsonConfig.GetString(o, "photoCredit", "");
        if (!string.IsNullOrWhiteSpace(credit)) t.PhotoCredit = credit.Trim();
        var pack = JsonConfig.GetString(o, "sourcePack", "");
        if (!string.IsNullOrWhiteSpace(pack)) t.SourcePack = pack.Trim();
        // Неразборчивая версия (ParseVersion даёт 0.0) требований не ставит.
        var min = UpdatePolicy.ParseVersion(JsonConfig.GetString(o, "minEngine", ""));
        if (min > new Version(0, 0)) t.MinEngine = min;
        return t;
    }

    // Массив коротких строк (uses/supports); прочее пропускается.
    private static List<string> Strings(JsonNode? n)
    {
        var list = new List<string>();
        if (n is JsonArray arr)
            foreach (var x in arr)
                if (x is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) && !list.Contains(s)) list.Add(s);
        return list;
    }
}
