namespace SylaNo.Core;

/// <summary>
/// Чистый выбор одной температуры из набора «имя датчика → градусы»: отбор по ключевым словам имён датчиков в порядке приоритета;
/// без совпадений — самая высокая температура; пустой набор — null. Результат округляется.
/// </summary>
public static class TempSensorPicker
{
    public static double? PickBestTemperature(
        IReadOnlyList<(string name, double celsius)> readings,
        IReadOnlyList<string>? priorityKeywords)
    {
        // An empty or null list gives null rather than a temperature.
        if (readings is null || readings.Count == 0) return null;
        // Keyword order is the priority: the first keyword with any match wins, and within it the
        // first matching reading in list order.
        if (priorityKeywords is not null)
            foreach (var kw in priorityKeywords)
            {
                if (string.IsNullOrEmpty(kw)) continue;
                var needle = kw.ToLowerInvariant();
                foreach (var r in readings)
                    if (r.name is not null && r.name.ToLowerInvariant().Contains(needle))
                        return Math.Round(r.celsius);
            }
        // With no keyword match the hottest reading is reported.
        double max = double.NegativeInfinity;
        foreach (var r in readings) if (r.celsius > max) max = r.celsius;
        return Math.Round(max);
    }
}
