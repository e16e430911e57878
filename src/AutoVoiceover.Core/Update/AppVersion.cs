using System.Globalization;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Update;

/// <summary>A release version, x.y.z only.</summary>
public readonly record struct AppVersion(int Major, int Minor, int Build) : IComparable<AppVersion>
{
    /// <summary>Null unless the text is exactly three non-negative whole numbers joined by dots.</summary>
    public static AppVersion? Parse(string? text)
    {
        var parts = (text ?? "").Split('.');
        if (parts.Length != 3) return null;
        var n = new int[3];
        for (var i = 0; i < 3; i++)
        {
            // Rejects signs, spaces, non-ASCII digits and empty parts. An overflowing part such as
            // "99999999999" fails TryParse and gives null. Leading zeros pass, so "1.02.3" equals
            // "1.2.3".
            if (parts[i].Length == 0 || !parts[i].All(char.IsAsciiDigit) ||
                !int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out n[i]))
                return null;
        }
        return new AppVersion(n[0], n[1], n[2]);
    }

    /// <summary>
    /// Compares field by field, so 1.10.0 is newer than 1.9.9.
    /// </summary>
    public int CompareTo(AppVersion other) =>
        (Major, Minor, Build).CompareTo((other.Major, other.Minor, other.Build));

    public static bool operator <(AppVersion a, AppVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(AppVersion a, AppVersion b) => a.CompareTo(b) > 0;
    public static bool operator <=(AppVersion a, AppVersion b) => a.CompareTo(b) <= 0;
    public static bool operator >=(AppVersion a, AppVersion b) => a.CompareTo(b) >= 0;

    /// <summary>
    /// Invariant culture keeps the output in plain ASCII digits.
    /// </summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Build}");
}

public enum UpdateCheckKind
{
    Available,
    UpToDate,
    Failed,
}

/// <summary>One check of the feed. <see cref="LogDetail"/> is for the log, never the screen.</summary>
public sealed record UpdateCheckResult(UpdateCheckKind Kind, UpdateFeed? Feed, LocText Message, string? LogDetail);

/// <summary>A download: the verified installer, or null with the reason.</summary>
public sealed record UpdateDownloadResult(string? InstallerPath, LocText Message, string? LogDetail)
{
    public bool Succeeded => InstallerPath is not null;
}

/// <summary>How an installer run that the app scheduled turned out, judged at the next launch.</summary>
public enum PendingUpdateOutcome
{
    Succeeded,
    Failed,
}
