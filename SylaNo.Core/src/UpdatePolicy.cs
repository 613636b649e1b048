namespace SylaNo.Core;

/// <summary>
/// Чистая логика версий для авто-обновления: сравнение версий, проверка, что обновление применилось, и пауза после провала.
/// </summary>
public static class UpdatePolicy
{
    /// <summary>
    /// Сравниваемая часть версии — «1.13.3» из «1.13.3-alpha». Пустая или неразборчивая строка даёт 0.0.
    /// </summary>
    public static Version ParseVersion(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return new Version(0, 0);
        // Only the leading digits and dots are read: "1.13.3-alpha" gives "1.13.3", "v1.2" gives
        // 0.0.
        int end = 0;
        while (end < s.Length && (char.IsDigit(s[end]) || s[end] == '.')) end++;
        // Trailing dots are trimmed; a single number like "5" fails Version parsing and gives 0.0.
        if (!Version.TryParse(s[..end].Trim('.'), out var v)) return new Version(0, 0);
        return v;
    }

    /// <summary>Да, если latest строго новее current.</summary>
    public static bool IsNewer(string? latest, string? current) => ParseVersion(latest) > ParseVersion(current);

    /// <summary>
    /// Проверка после перезапуска: запущенная версия не ниже той, до которой обновлялись.
    /// </summary>
    public static bool VersionApplied(string? pendingTarget, string? runningVersion) =>
        ParseVersion(runningVersion) >= ParseVersion(pendingTarget);

    /// <summary>
    /// Нужно ли авто-обновлению пропустить ту же версию, обновление до которой недавно провалилось: да, пока с провала не прошло
    /// backoff. В этом случае reason объясняет, сколько ждать; иначе reason пуст.
    /// </summary>
    public static bool ShouldSkipAutoUpdate(
        string? targetVersion,
        string? lastAttemptVersion,
        string? lastAttemptResult,
        DateTimeOffset? lastAttemptUtc,
        DateTimeOffset nowUtc,
        TimeSpan backoff,
        out string reason)
    {
        reason = "";
        // Only a failed last attempt can cause a skip; a missing result or time never blocks.
        if (!string.Equals(lastAttemptResult, "failed", StringComparison.OrdinalIgnoreCase)) return false;
        if (lastAttemptUtc is null) return false;
        // Versions are compared as parsed, so "1.2" and "1.2-beta" count as the same target.
        if (ParseVersion(targetVersion) != ParseVersion(lastAttemptVersion)) return false;
        var age = nowUtc - lastAttemptUtc.Value;
        // A failure time in the future, from clock skew, counts as having just happened, so the
        // skip lasts the full backoff.
        if (age < TimeSpan.Zero) age = TimeSpan.Zero;
        if (age >= backoff) return false;
        var left = backoff - age;
        reason = $"обновление до {targetVersion} провалилось {FormatSpan(age)} назад — следующая авто-попытка не раньше чем через {FormatSpan(left)}";
        return true;
    }

    private static string FormatSpan(TimeSpan t)
    {
        // For example, 26.5 hours shows as "1 дн 2 ч".
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays} дн {t.Hours} ч";
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} ч {t.Minutes} мин";
        if (t.TotalMinutes >= 1) return $"{(int)t.TotalMinutes} мин";
        return $"{(int)t.TotalSeconds} с";
    }
}
