namespace SylaNo.Core;

/// <summary>
/// Decides when the engine must re-extract embedded content, replacing the
/// old dll-size heuristic that missed content-only updates (a rebuild can
/// only change bytes embedded in the host, i.e. SylaNo.dll).
/// </summary>
public static class ContentStamp
{
    /// <summary>
    /// True when the stored stamp should be replaced with the embedded one:
    /// index missing, or the stored stamp differs from the embedded one.
    /// An empty embedded stamp never forces a refresh.
    /// </summary>
    public static bool NeedsRefresh(bool indexExists, string? storedStamp, string? embeddedStamp)
    {
        // A missing index always wins, even when the embedded stamp is empty.
        if (!indexExists)
            return true;
        // Without an embedded stamp there is nothing to compare, so keep the existing extraction.
        if (string.IsNullOrEmpty(embeddedStamp))
            return false;
        // Only the stored stamp is trimmed, and the case is ignored: a stored "ab12\n" matches an
        // embedded "AB12". A null stored stamp against a non-empty embedded one forces a refresh.
        return !string.Equals(storedStamp?.Trim(), embeddedStamp, StringComparison.OrdinalIgnoreCase);
    }
}
