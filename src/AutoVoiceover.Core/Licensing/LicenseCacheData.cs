namespace AutoVoiceover.Core.Licensing;

/// <summary>
/// Snapshot of what the UI needs to paint the current license state.
/// </summary>
public sealed record LicenseCacheData(
    bool IsPro,
    string? StatusText,
    int? DaysRemaining,
    string? OfflineCode,
    bool IsLifetime = false,
    string? ExpiresAt = null,
    bool IsExpired = false)
{
    /// <summary>
    /// Not Pro, with no status, days or code, and the optional flags at their defaults.
    /// </summary>
    public static readonly LicenseCacheData Empty = new(false, null, null, null);
}
