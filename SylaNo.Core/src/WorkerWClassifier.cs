namespace SylaNo.Core;

/// <summary>
/// Window-class knowledge shared by the runtime wallpaper adopter
/// (desktop_embed.cpp) and the installer, kept in one pure place so the
/// bring-up smoke can assert the invariants that keep the two in sync
/// (hit-test class set grows when the installer learns a new class).
/// </summary>
public static class WorkerWClassifier
{
    /// <summary>
    /// Classes that host the desktop wallpaper. Must stay a subset of
    /// DesktopHitTestClasses.
    /// </summary>
    public static bool IsDesktopHostClass(string? className) =>
        className == "WorkerW" || className == "Progman";

    /// <summary>
    /// Whether a hit-test at a desktop point can resolve to this class:
    /// the desktop hosts or the shell icon hosts.
    /// </summary>
    public static bool IsDesktopHitTestClass(string? className) =>
        className is not null && Array.IndexOf(DesktopHitTestClasses, className) >= 0;

    /// <summary>
    /// Must contain both desktop host classes, because the host check is documented as a subset of
    /// this set.
    /// </summary>
    private static readonly string[] DesktopHitTestClasses =
    {
        "WorkerW", "Progman", "SysListView32", "SHELLDLL_DefView",
    };
}
