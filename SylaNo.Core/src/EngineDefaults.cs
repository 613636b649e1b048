using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SylaNo.Core;

/// <summary>
/// Умолчания движка для ключей config.json и их миграция.
/// </summary>
public static class EngineDefaults
{
    /// <summary>Что показывает плитка датчика (tileMetricCpu/tileMetricGpu): 0 — авто, 1 — температура, 2 — нагрузка.</summary>
    public static readonly string[] TileMetricLabels = { "авто", "температура", "нагрузка" };

    /// <summary>Отметка perfDefaults: правила анимации 1.5.5 уже применены.</summary>
    private const int PerfDefaultsVersion = 155;

    /// <summary>Клик по обоям (глобальный хук мыши) — по умолчанию выключен.</summary>
    public static bool ClickThrough(JsonObject? config) => JsonConfig.GetBool(config, "clickThrough", false);

    /// <summary>Значение плитки 0..2; нет ключа или вне диапазона — авто (0).</summary>
    public static int TileMetric(JsonObject? config, string key)
    {
        var v = JsonConfig.GetInt(config, key, 0);
        return v >= 0 && v < TileMetricLabels.Length ? v : 0;
    }

    // Видеоконтроллер Windows без драйвера — рисует процессор.
    private static readonly Regex BasicAdapter = new Regex(@"Microsoft\s+Basic\s+(Display|Render)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Умолчание perfMode по видеоконтроллерам: с 1.5.5 — лёгкое движение (1); без анимации (0),
    /// если нашлись только адаптеры Windows без драйвера. Пустой список — лёгкое движение.
    /// </summary>
    public static int DefaultPerfMode(IEnumerable<string>? gpuNames)
    {
        var names = (gpuNames ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        return names.Count > 0 && names.All(n => BasicAdapter.IsMatch(n)) ? 0 : 1;
    }

    public static bool PerfModeMissing(JsonObject? config) => config != null && config["perfMode"] is null;

    /// <summary>
    /// Правила анимации 1.5.5: один раз (до отметки perfDefaults=155) perfMode, не выбранный
    /// человеком (perfModeUser), становится лёгким движением. true — конфиг изменён.
    /// </summary>
    public static bool MigratePerfDefault(JsonObject? config)
    {
        if (config == null || JsonConfig.GetInt(config, "perfDefaults", 0) >= PerfDefaultsVersion) return false;
        if (!JsonConfig.GetBool(config, "perfModeUser", false)) config["perfMode"] = 1;
        config["perfDefaults"] = PerfDefaultsVersion;
        return true;
    }
}
