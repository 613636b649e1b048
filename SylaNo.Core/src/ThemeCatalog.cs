using System.Text.Json.Nodes;

namespace SylaNo.Core;

/// <summary>
/// Каталог тем: какие темы человек уже видел (seenThemes в config.json), порядок показа, имена папок тем.
/// </summary>
public static class ThemeCatalog
{
    public const string SeenKey = "seenThemes";

    /// <summary>Просмотренные темы; нет списка или он битый — пустое множество.</summary>
    public static HashSet<string> ReadSeen(JsonObject? config)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (config?[SeenKey] is JsonArray arr)
            foreach (var n in arr)
                if (n is JsonValue v && v.TryGetValue<string>(out var id) && !string.IsNullOrEmpty(id)) seen.Add(id);
        return seen;
    }

    /// <summary>Записывает список просмотренных (без повторов, по алфавиту).</summary>
    public static void WriteSeen(JsonObject config, IEnumerable<string> ids)
    {
        var list = ids.Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal);
        config[SeenKey] = new JsonArray(list.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
    }

    /// <summary>Списка ещё нет (конфиг старой версии): тогда всё установленное считается просмотренным, а не новым.</summary>
    public static bool SeenMissing(JsonObject? config) => config?[SeenKey] is not JsonArray;

    public static bool IsNew(string id, HashSet<string> seen) => !seen.Contains(id);

    /// <summary>Порядок каталога: сначала новые, затем по названию.</summary>
    public static List<ThemeInfo> Sort(IEnumerable<ThemeInfo> themes, HashSet<string> seen)
        => themes.OrderBy(t => IsNew(t.Id, seen) ? 0 : 1)
                 .ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                 .ToList();

    /// <summary>Папка темы: допустимый id (служебные _ui, _core и прочее — нет).</summary>
    public static bool IsThemeFolderName(string? name) => ThemeInfo.IsValidId(name);
}
