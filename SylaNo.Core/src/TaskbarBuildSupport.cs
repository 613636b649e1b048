namespace SylaNo.Core;

/// <summary>
/// Поддерживаемый диапазон сборок ОС: сборки начиная с MinUnsupportedBuild не поддерживаются.
/// </summary>
public static class TaskbarBuildSupport
{
    public const int MinUnsupportedBuild = 26100;
    /// <summary>
    /// Zero and negative builds count as unknown and are unsupported.
    /// </summary>
    public static bool IsSupported(int build) => build > 0 && build < MinUnsupportedBuild;
}
