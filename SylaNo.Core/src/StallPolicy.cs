namespace SylaNo.Core;

/// <summary>
/// Mirrors RenderThread.StallMonitor for native code (desktop_embed hook).
/// </summary>
public static class StallPolicy
{
    public const int ThresholdMs = 100;
    public static readonly TimeSpan LogInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Both bounds are strict in different ways: a delay of exactly 100 ms is never logged, while a
    /// gap of exactly 10 s is enough to log.
    /// </summary>
    public static bool ShouldLog(double delayMs, DateTime now, DateTime lastLogged)
        => delayMs > ThresholdMs && (now - lastLogged) >= LogInterval;
}
