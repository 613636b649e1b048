using System.Text.Json.Nodes;

namespace SylaNo.Core;
// «Напоминать про чистку» — честно и без сказок. Датчики радиатор не открывают, пыль не видят,
// по счётчику отработанных часов «почищен» не докажешь. Поэтому: раз в N месяцев — мягкий призыв
// посмотреть датчики, с уведомлением раз в неделю, пока не нажали.

public static class ServiceReminder
{
    public const string KeyOn = "serviceRemind";
    public const string KeyMonths = "serviceMonths";
    public const string KeyLast = "serviceLast";
    public const string KeyShown = "serviceShown";
    public const int DefaultMonths = 6;
    // Через столько после показа уведомление про чистку возвращается.
    public static readonly TimeSpan RepeatEvery = TimeSpan.FromDays(7);

    /// <summary>
    /// Months is limited to 1–36, so 0 or 500 in the config cannot turn the reminder off or put it
    /// years ahead.
    /// </summary>
    public static int Months(JsonObject c) => Math.Max(1, Math.Min(36, JsonConfig.GetInt(c, KeyMonths, DefaultMonths)));

    public static bool Enabled(JsonObject c) => JsonConfig.GetBool(c, KeyOn, true);

    public static DateTime? ParseDate(string s) =>
        DateTime.TryParseExact(s ?? "", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    public static DateTime? DueDate(JsonObject c)
    {
        var last = ParseDate(JsonConfig.GetString(c, KeyLast, ""));
        // AddMonths clamps to the end of the month: Aug 31 + 6 months gives Feb 28/29.
        return last == null ? null : last.Value.AddMonths(Months(c));
    }

    public static bool ShouldNotify(JsonObject c, DateTime now)
    {
        if (c == null || !Enabled(c)) return false;
        var due = DueDate(c);
        if (due == null || now.Date < due.Value.Date) return false;
        var shown = ParseDate(JsonConfig.GetString(c, KeyShown, ""));
        // The "shown" date is a whole day, so the 7 days count from midnight of the day it was
        // shown.
        return shown == null || now - shown.Value >= RepeatEvery;
    }

    // Даты нет (старый конфиг или свежая установка) — стартуем отсчёт от сегодня, не дёргая сразу.
    public static bool EnsureStarted(JsonObject c, DateTime now)
    {
        // An existing valid date is kept; only a missing or unparsable one is set, so the
        // countdown is never restarted.
        if (c == null || ParseDate(JsonConfig.GetString(c, KeyLast, "")) != null) return false;
        c[KeyLast] = now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }
}
