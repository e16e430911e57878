using System.Globalization;

namespace AutoVoiceover.Core.Media;

/// <summary>Parsing and formatting of the timecode shown next to the timeline and typed into
/// the sync range fields. The two directions are kept together so the fields round-trip.</summary>
public static class Timecode
{
    /// <summary>Accepts "75", "75.5", "01:15", "01:15.5" and "0:32.905". Returns null
    /// for anything else; callers must keep their old value rather than zero out.</summary>
    public static double? Parse(string? text)
    {
        // Null, empty and whitespace-only input all give null.
        var s = (text ?? "").Trim();
        if (s.Length == 0) return null;
        var parts = s.Split(':');
        // At most hours:minutes:seconds. Fields are not range-checked, so "1:75" gives 135.
        // AllowDecimalPoint allows no sign, so negative input is rejected.
        if (parts.Length > 3) return null;
        var total = 0.0;
        for (var i = 0; i < parts.Length; i++)
        {
            if (!double.TryParse(parts[i], NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out var n) || !double.IsFinite(n))
                return null;
            // Only the seconds field may carry a fraction; "1.5:20" is rejected.
            if (i < parts.Length - 1 && n != Math.Floor(n)) return null;
            // "01:15.5" gives 1*60 + 15.5 = 75.5, and "1:00:00" gives 3600.
            total = total * 60 + n;
        }
        return total;
    }

    /// <summary>Seconds to "MM:SS.mmm", or "H:MM:SS.mmm" once an hour is reached.
    /// Negative and non-finite input returns the placeholder the ruler uses while loading.</summary>
    public static string Format(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0)
            return "--:--.---";
        // Round to whole milliseconds first, then split. Deriving the fields separately
        // accumulates rounding and can produce 1000ms or 60s on a carry.
        var total = (long)Math.Round(seconds * 1000, MidpointRounding.AwayFromZero);
        var ms = total % 1000;
        var wholeSeconds = total / 1000;
        var secs = wholeSeconds % 60;
        var minutes = wholeSeconds / 60 % 60;
        // Hours do not wrap: 90000 s gives "25:00:00.000". The hour has no leading zero, as in
        // "1:00:00.000".
        var hours = wholeSeconds / 3600;
        var tail = $"{minutes:00}:{secs:00}.{ms:000}";
        return hours > 0 ? $"{hours}:{tail}" : tail;
    }
}
