namespace SylaNo.Core;

/// <summary>
/// Pure classifier for the fullscreen-app check, split out of the WPF app
/// so it can be unit tested.
///
/// Geometry alone is not enough: on multi-monitor setups the Progman
/// desktop host spans the WHOLE virtual screen, and pausing the engine for
/// it whenever the source monitor is free would mean it never animates.
/// Desktop-host classes therefore never count as covering the screen.
/// </summary>
public static class ScreenCoverage
{
    /// <summary>Pixels of slack: a full-screen window is not guaranteed to
    /// match the screen bounds to the pixel (DPI, rounding).</summary>
    public const int DefaultTolerance = 8;

    /// <summary>A rectangle, GDI-style: Right/Bottom are exclusive.</summary>
    public readonly struct Rect
    {
        public readonly int Left, Top, Right, Bottom;
        public Rect(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        /// <summary>
        /// Right is exclusive, so Left 0 and Right 1920 give a width of 1920.
        /// </summary>
        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }

    /// <summary>True when <paramref name="window"/> covers <paramref name="screen"/>
    /// from edge to edge (within <paramref name="tolerance"/>).</summary>
    public static bool CoversWholeScreen(Rect window, Rect screen, int tolerance = DefaultTolerance)
    {
        // A zero or negative size means an empty or inverted rect, and an empty window must never
        // read as covering.
        if (window.Width <= 0 || window.Height <= 0)
            return false;
        // With an empty screen, any window would pass the edge test, so treat it as not
        // covered.
        if (screen.Width <= 0 || screen.Height <= 0)
            return false;

        // Tolerance loosens every edge outward, so with tolerance 8 and a screen spanning 0..1920,
        // a window spanning 6..1915 still counts as covering.
        return window.Left <= screen.Left + tolerance
            && window.Top <= screen.Top + tolerance
            && window.Right >= screen.Right - tolerance
            && window.Bottom >= screen.Bottom - tolerance;
    }

    /// <summary>Desktop host / shell surfaces that must never count as a
    /// covering fullscreen window (multi-monitor safety).</summary>
    public static bool IsNeverCoveringClass(string className) =>
        className == "Progman"
        || className == "WorkerW"
        || className == "Shell_TrayWnd"
        || className == "Windows.UI.Core.CoreWindow";
}
