using System.Text.Json.Nodes;

namespace SylaNo.Core;

/// <summary>
/// Питание: что делать на батарее (batteryMode) и как часто отдавать данные странице.
/// </summary>
public static class PowerPolicy
{
    /// <summary>«На батарее»: 0 — экономно (без анимации), 1 — пауза (обои застывают), 2 — как от сети.</summary>
    public const int Eco = 0, Pause = 1, AsMains = 2;

    /// <summary>Режим из config.json; нет ключа или неизвестное значение — экономно.</summary>
    public static int Mode(JsonObject? config)
    {
        var m = JsonConfig.GetInt(config, "batteryMode", Eco);
        return m is >= Eco and <= AsMains ? m : Eco;
    }

    /// <summary>Период сбора данных: 2,5 с (24 выборки в минуту), в экономном режиме вдвое реже.</summary>
    public static int DataIntervalMs(bool ecoMode) => ecoMode ? 5000 : 2500;
}
