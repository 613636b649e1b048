namespace SylaNo.Core;

// Прямоугольник монитора для геометрии окна обоев.

public readonly struct MonitorRect
{
    /// <summary>
    /// Integer pixel coordinates; X and Y can be negative for monitors left of or above the primary
    /// one.
    /// </summary>
    public readonly int X, Y, W, H;
    public readonly bool Primary;
    public MonitorRect(int x, int y, int w, int h, bool primary)
    { X = x; Y = y; W = w; H = h; Primary = primary; }
}
