namespace SylaNo.Core;

/// <summary>
/// Расчёт цвета для оформления панели задач.
/// </summary>
public static class TaskbarColor
{
    /// <summary>Упаковка цвета в 32-битное значение 0xAABBGGRR, где AA — непрозрачность, пересчитанная из процентов (0..100) в 0..255.</summary>
    public static int PackGradientColor(byte r, byte g, byte b, int opacityPercent)
    {
        // Percent is clamped to 0..100; for example 50% gives round(127.5) = 128 (0x80).
        var alpha = (int)Math.Round(Math.Min(Math.Max(opacityPercent, 0), 100) / 100.0 * 255.0);
        // With alpha 128 or above the sign bit is set, so the int is negative; the bit pattern is
        // what matters.
        return alpha << 24 | (b << 16) | (g << 8) | r;
    }
}
