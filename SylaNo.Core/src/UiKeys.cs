using System.Text.Json.Nodes;

namespace SylaNo.Core;

// Веб-UI меняет настройки интерфейса командами setui. Здесь — только проверка ключа и значения
// перед записью.

public static class UiKeys
{
    // Защита нужна против мусора: ключ обязан быть из списка, значение — простое
    // (галочка, число в разумных пределах или короткая строка).
    public static readonly HashSet<string> Allowed = new(StringComparer.Ordinal)
    {
        "perfMode", "showTemp", "showGraphs", "tileMetricCpu", "tileMetricGpu",
        "gaugeStyle", "clockFont", "wordFont", "showName", "clubNeon", "showLogoRing",
        // осветление темы, сквозные клики и «GPU-нагрузка» — последние два
        // применяются только при перезапуске
        "lightMode", "clickThrough", "gpuMode",
        "batteryMode",
        "mainScreen",
        "glow",
        "density", "dim",
        "speed", "fps", "particles",
        "showDate", "clock12", "seconds", "fxScene", "fxOverlay",
        // «Напоминать про чистку пыли»
        "serviceRemind", "serviceMonths",
        // Старый вид UI (PhotoGL-1).
        "uiClassic",
        // «Качество графики» — проверяется отдельно.
        "quality",
    };

    // Эти настройки применяются только после перезапуска; всё остальное правится горячо.
    public static readonly HashSet<string> NeedRestart = new(StringComparer.Ordinal)
    {
        "clickThrough", "gpuMode",
    };

    // quality — только известный режим; прочим ключам — bool, число от −1 до 1000
    // или строка до 32 символов.
    public static bool IsValid(string key, JsonNode v)
    {
        if (!Allowed.Contains(key) || v is null) return false;
        if (v is not JsonValue jv) return false;
        // quality skips the general rules: only a string naming a known mode passes; a number or
        // bool is rejected.
        if (key == "quality") return jv.GetValueKind() == System.Text.Json.JsonValueKind.String && QualityPolicy.IsValidMode(jv.ToString());
        switch (jv.GetValueKind())
        {
            case System.Text.Json.JsonValueKind.True:
            case System.Text.Json.JsonValueKind.False:
                return true;
            case System.Text.Json.JsonValueKind.Number:
                // Чипы шлют «0.85» и «120», а не true. Если как double не читается — разбираем текст числа.
                double num;
                // GetValue<double> may throw for some number values; on failure the raw JSON text
                // is parsed with the invariant culture.
                try { num = jv.GetValue<double>(); }
                catch
                {
                    if (!double.TryParse(jv.ToJsonString(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out num)) return false;
                }
                // The range −1…1000 holds all values sent: −1, fractions such as 0.85 and fps such
                // as 120.
                return !double.IsNaN(num) && num >= -1 && num <= 1000;
            case System.Text.Json.JsonValueKind.String:
                return jv.ToString().Length <= 32;
            default:
                // null и прочее — отбой, а не «сбросить выбор».
                return false;
        }
    }
}
