using System.Text.Json.Nodes;

namespace SylaNo.Core;
// Переход на PhotoGL-2 — форк Lively. Версии от 2 и выше относятся к форку; оставшееся от него
// состояние обновления мешает обновлению на основной ветке.
public static class ForkBranch
{
    public const string MigratedKey = "forkMigrated";

    public static bool IsForkVersion(string v) => UpdatePolicy.ParseVersion(v ?? "").Major >= 2;

    // Форк узнаётся по версии exe, по последней применённой версии обновления или по его файлам
    // в контенте: _core/photogl.js, _ui/detail.html, LivelyProperties.json.
    public static bool Detect(string installedExeVersion, JsonObject config, IEnumerable<string> contentEntries)
    {
        if (IsForkVersion(installedExeVersion)) return true;
        // A fork version recorded in the update state also marks the fork, even after the exe
        // itself was replaced.
        if (IsForkVersion(config?["update"] is JsonObject u ? u["last_applied_version"]?.ToString() : null)) return true;
        foreach (var raw in contentEntries ?? Enumerable.Empty<string>())
        {
            var e = (raw ?? "").Replace('\\', '/').TrimEnd('/');
            if (e == "_core/photogl.js" || e == "_ui/detail.html" || e == "LivelyProperties.json") return true;
        }
        return false;
    }

    // Узнали форк — из update убираем поля, указывающие на версию форка: last_applied_version
    // (его равенство с манифестом — «уже стоит»), pending и last_attempt. Возвращает true,
    // если что-то убрали.
    public static bool ResetUpdateState(JsonObject config)
    {
        if (config?["update"] is not JsonObject u) return false;
        var changed = false;
        // Each field is removed only if it holds a fork version, so update state from the main
        // branch stays untouched.
        if (IsForkVersion(u["last_applied_version"]?.ToString())) { u.Remove("last_applied_version"); changed = true; }
        if (u["pending"] is JsonObject p && IsForkVersion(p["target"]?.ToString())) { u.Remove("pending"); changed = true; }
        if (u["last_attempt"] is JsonObject la && IsForkVersion(la["version"]?.ToString())) { u.Remove("last_attempt"); changed = true; }
        return changed;
    }

    // Ключ обоев форка → id пака; ключ с префиксом «velvero-» ищется и без него.
    public static string MapWallpaper(string forkKey, IReadOnlyDictionary<string, string> packToId)
    {
        if (string.IsNullOrWhiteSpace(forkKey) || packToId == null) return null;
        var key = forkKey.Replace('\\', '/').Trim('/');
        if (packToId.TryGetValue(key, out var id)) return id;
        // The "velvero-" prefix is case sensitive; the shorter key is tried only after the full key
        // has no match.
        if (key.StartsWith("velvero-") && packToId.TryGetValue(key.Substring("velvero-".Length), out id)) return id;
        return null;
    }

    public static bool IsForkOnlyFolder(string name, bool hasThemeJson, bool hasPackJson)
    {
        if (string.IsNullOrEmpty(name)) return false;
        if (name == "_core" || name == "_ui") return true;
        // A theme.json means the folder is a real theme, even when it also has a pack file.
        if (hasThemeJson) return false;
        return hasPackJson;
    }
}
