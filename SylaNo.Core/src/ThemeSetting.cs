using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SylaNo.Core;

/// <summary>
/// Настройка темы: одно значение из объявленного темой набора, которое хранится в config.json под themeOptions.&lt;themeId&gt;.&lt;id&gt;.
/// PerScreen — отдельное значение для каждого экрана (индекс 0..15).
/// </summary>
public sealed class ThemeSetting
{
    // Буквы, цифры, подчёркивание: ничего, что можно превратить во что-то за пределами ключа/значения JSON.
    private static readonly Regex IdRe = new(@"^[a-zA-Z][a-zA-Z0-9_]{0,23}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Values also allow a hyphen, unlike ids, and may start with a digit.
    /// </summary>
    private static readonly Regex ValRe = new(@"^[a-zA-Z0-9_-]{1,24}$", RegexOptions.CultureInvariant);
    public const string ConfigKey = "themeOptions";

    public string Id = "", Label = "", Hint = "", Default = "";
    public bool PerScreen;
    public List<(string value, string label)> Choices = new();

    /// <summary>Разбор раздела settings темы; битые/лишние записи просто пропускаются (не больше 8 настроек и 8 вариантов у каждой).</summary>
    public static List<ThemeSetting> Parse(JsonObject? theme)
    {
        var outList = new List<ThemeSetting>();
        try
        {
            if (theme?["settings"] is not JsonArray arr) return outList;
            foreach (var item in arr)
            {
                // Once 8 settings are accepted, every later entry is skipped; rejected entries do
                // not count toward the limit.
                if (item is not JsonObject o || outList.Count >= 8) continue;
                var s = new ThemeSetting
                {
                    Id = JsonConfig.GetString(o, "id", ""),
                    Label = Clip(JsonConfig.GetString(o, "label", ""), 40),
                    Hint = Clip(JsonConfig.GetString(o, "hint", ""), 120),
                    PerScreen = JsonConfig.GetBool(o, "perScreen", false)
                };
                // A duplicate id keeps the first declaration and drops later ones.
                if (!IdRe.IsMatch(s.Id) || outList.Any(x => x.Id == s.Id)) continue;
                var type = JsonConfig.GetString(o, "type", "choice");
                if (type != "choice") continue; // поддерживается только выбор из списка
                if (o["choices"] is JsonArray ch)
                {
                    foreach (var c in ch)
                    {
                        string? val = null, lab = null;
                        // A choice may be a [value, label] pair or an object with value and label
                        // fields.
                        if (c is JsonArray pair && pair.Count >= 2) { val = pair[0]?.ToString(); lab = pair[1]?.ToString(); }
                        else if (c is JsonObject co) { val = JsonConfig.GetString(co, "value", ""); lab = JsonConfig.GetString(co, "label", ""); }
                        // Duplicate values and anything beyond 8 choices are skipped; the first
                        // occurrence wins.
                        if (val is null || !ValRe.IsMatch(val) || s.Choices.Any(x => x.value == val) || s.Choices.Count >= 8) continue;
                        s.Choices.Add((val, Clip(string.IsNullOrWhiteSpace(lab) ? val : lab!, 32)));
                    }
                }
                // A setting with fewer than two valid choices offers no real choice and is
                // dropped.
                if (s.Choices.Count < 2) continue;
                if (string.IsNullOrEmpty(s.Label)) s.Label = s.Id;
                var dflt = JsonConfig.GetString(o, "default", "");
                // An unknown or missing default falls back to the first choice, so Default is
                // always one of the allowed values.
                s.Default = s.Choices.Any(x => x.value == dflt) ? dflt : s.Choices[0].value;
                outList.Add(s);
            }
        }
        catch { }
        return outList;
    }

    private static string Clip(string? s, int n) => s == null ? "" : s.Length > n ? s[..n] : s;

    public bool Allows(string? value) => value != null && Choices.Any(x => x.value == value);

    /// <summary>Записывает в config.json по пути themeOptions.&lt;themeId&gt;.&lt;id&gt;[.&lt;screen&gt;]. Значение, равное default,
    /// не хранится (путь удаляется, пустые объекты тоже). Вернёт false, если themeId неверен, значение не разрешено или экран
    /// не соответствует PerScreen/диапазону 0..15.</summary>
    public static bool Set(JsonObject config, string themeId, ThemeSetting s, string value, int? screen)
    {
        // The value must be one of the declared choices, so only ids and values matching the
        // regexes reach the config.
        if (config is null || s is null || !ThemeInfo.IsValidId(themeId) || !s.Allows(value)) return false;
        // A per-screen setting requires a screen index and a global one forbids it.
        if (s.PerScreen != screen.HasValue) return false;
        if (screen.HasValue && (screen.Value is < 0 or > 15)) return false;
        var opts = config[ConfigKey] as JsonObject ?? new JsonObject();
        var theme = opts[themeId] as JsonObject ?? new JsonObject();
        if (s.PerScreen)
        {
            var byScreen = theme[s.Id] as JsonObject ?? new JsonObject();
            var key = screen!.Value.ToString(CultureInfo.InvariantCulture);
            if (value == s.Default) byScreen.Remove(key);
            else byScreen[key] = value;
            // Empty containers are removed bottom-up so that resetting every value to default
            // leaves no themeOptions trace in the config.
            if (byScreen.Count == 0) theme.Remove(s.Id); else theme[s.Id] = byScreen;
        }
        else if (value == s.Default) theme.Remove(s.Id);
        else theme[s.Id] = value;
        if (theme.Count == 0) opts.Remove(themeId); else opts[themeId] = theme;
        if (opts.Count == 0) config.Remove(ConfigKey); else config[ConfigKey] = opts;
        return true;
    }

    /// <summary>Чтение сохранённого значения или default, если записи нет или она не разрешена.</summary>
    public static string Get(JsonObject config, string themeId, ThemeSetting s, int? screen = null)
    {
        try
        {
            var node = (((config?[ConfigKey] as JsonObject)?[themeId]) as JsonObject)?[s.Id];
            // Without a screen index, a per-screen object is not a JsonValue and so reads as the
            // default.
            if (node is JsonObject byScreen && screen.HasValue) node = byScreen[screen.Value.ToString(CultureInfo.InvariantCulture)];
            var v = node is JsonValue jv ? jv.ToString() : null;
            // Stale values no longer in the choice list read back as the default.
            return s.Allows(v) ? v! : s.Default;
        }
        catch { return s.Default; }
    }
}
