/*
 * Turns raw readings for CPU and GPU temperature, CPU load, RAM and drives into HealthItem
 * records, each with a traffic-light level, a display value and advice text. Each HealthAdvice
 * method builds one item by comparing its reading against fixed thresholds. Overall folds a set of
 * items into one level, and Headline turns that level into a summary line. HealthItem.ToJson
 * shapes one item for the UI.
 */
using System.Text.Json.Nodes;

namespace SylaNo.Core;
// «Здоровье ПК» — простым языком, с пожеланием. Никаких имён датчиков и голых «95%».

public sealed class HealthItem
{
    public string Id, Title, Value, Advice;
    public Light Level;
    /// <summary>
    /// The level is the enum name in lower case, so Light.Warn becomes "warn"; a null Advice
    /// becomes an empty string, while other null fields are written as null.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["id"] = Id, ["title"] = Title, ["value"] = Value, ["advice"] = Advice ?? "",
        ["level"] = Level.ToString().ToLowerInvariant(),
    };
}

public static class HealthAdvice
{
    public static HealthItem CpuTemp(double? t)
    {
        var it = new HealthItem { Id = "cpuTemp", Title = "Температура процессора" };
        // A missing reading gives Unknown and a dash, so no invented number is shown.
        if (t == null) { it.Level = Light.Unknown; it.Value = "—";
            it.Advice = "Датчик недоступен на этом ПК — температуру не показываем и не угадываем."; return it; }
        it.Value = Math.Round(t.Value) + " °C";
        // At 90 and above the level is Bad, from 80 up to 90 it is Warn. For example, 85.4 shows
        // as "85 °C" with Warn.
        if (t.Value >= 90) { it.Level = Light.Bad;
            it.Advice = "Процессор перегревается. Почистите охлаждение от пыли и замените термопасту — это делается за один визит."; }
        else if (t.Value >= 80) { it.Level = Light.Warn;
            it.Advice = "Горячо. В играх до ~85 °C бывает нормально; если так же в простое — пора чистить охлаждение."; }
        else { it.Level = Light.Ok; it.Advice = "Температура в норме."; }
        return it;
    }

    public static HealthItem GpuTemp(double? t, string gpuName)
    {
        var it = new HealthItem { Id = "gpuTemp", Title = "Температура видеокарты" + (string.IsNullOrEmpty(gpuName) ? "" : " · " + gpuName) };
        if (t == null) { it.Level = Light.Unknown; it.Value = "—";
            it.Advice = "Датчик недоступен (у встроенного видео его часто нет) — температуру не показываем."; return it; }
        it.Value = Math.Round(t.Value) + " °C";
        if (t.Value >= 90) { it.Level = Light.Bad;
            it.Advice = "Видеокарта перегревается. Нужна чистка радиатора и замена термопасты/прокладок."; }
        else if (t.Value >= 83) { it.Level = Light.Warn;
            it.Advice = "Горячо. Под игрой до ~83 °C нормально; если так в простое — забились пылью вентиляторы."; }
        else { it.Level = Light.Ok; it.Advice = "Температура в норме."; }
        return it;
    }

    public static HealthItem CpuLoad(double avg)
    {
        var it = new HealthItem { Id = "cpuLoad", Title = "Загрузка процессора", Value = Math.Round(avg) + " %" };
        // CPU load never reaches Bad; 90 and above is only Warn.
        if (avg >= 90) { it.Level = Light.Warn;
            it.Advice = "Процессор занят почти полностью уже минуту. Откройте Диспетчер задач (Ctrl+Shift+Esc) и посмотрите, что его занимает."; }
        else { it.Level = Light.Ok; it.Advice = "Запас есть."; }
        return it;
    }

    public static HealthItem Ram(double pct, double usedGB, double totalGB)
    {
        // Used memory keeps one decimal with a comma as separator, so 7.46 becomes "7,5". The
        // total is rounded to whole gigabytes.
        var it = new HealthItem { Id = "ram", Title = "Оперативная память",
            Value = Math.Round(pct) + " % · " + usedGB.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',')
                + " из " + Math.Round(totalGB) + " ГБ" };
        if (pct >= 90) { it.Level = Light.Bad;
            it.Advice = "Памяти почти не осталось — компьютер начнёт тормозить. Закройте лишние вкладки и программы; если так всегда — память стоит добавить."; }
        else if (pct >= 80) { it.Level = Light.Warn;
            it.Advice = "Памяти маловато. Закройте то, чем не пользуетесь."; }
        else { it.Level = Light.Ok; it.Advice = "Памяти хватает."; }
        return it;
    }

    public static HealthItem Drive(string letter, double usedPct, double freeGB)
    {
        var it = new HealthItem { Id = "disk-" + letter, Title = "Диск " + letter,
            Value = Math.Round(usedPct) + " % занято · свободно " + Math.Round(freeGB) + " ГБ" };
        // Either test alone makes Bad. A drive at 50 % with 4 GB free is Bad, while one at 93 %
        // with 100 GB free is Warn.
        if (usedPct >= 95 || freeGB < 5) { it.Level = Light.Bad;
            it.Advice = "Место почти кончилось — Windows не сможет обновиться и начнёт тормозить. Удалите ненужное или перенесите на другой диск."; }
        else if (usedPct >= 90) { it.Level = Light.Warn;
            it.Advice = "Места мало. Почистите «Загрузки» и корзину."; }
        else { it.Level = Light.Ok; it.Advice = "Места достаточно."; }
        return it;
    }

    public static Light Overall(IEnumerable<HealthItem> items)
    {
        // Keeps the greatest Light value seen, starting from Unknown, so an empty or null list
        // gives Unknown.
        var o = Light.Unknown;
        foreach (var i in items ?? Enumerable.Empty<HealthItem>())
            if (i.Level > o) o = i.Level;
        return o;
    }

    /// <summary>
    /// Any other level, including Unknown, gives the "not enough data yet" line.
    /// </summary>
    public static string Headline(Light l) => l switch
    {
        Light.Bad => "Нужно внимание: компьютеру плохо",
        Light.Warn => "Есть на что посмотреть",
        Light.Ok => "Всё в порядке",
        _ => "Данных пока мало",
    };
}
