/*
 * Gives subtitle-editing UIs one place for cue timecodes, handing display formatting to Timecode
 * and SRT timestamps to SrtParser.
 */
using AutoVoiceover.Core.Media;

namespace AutoVoiceover.Core.Subtitles;

/// <summary>Shared timecode formatting/parsing for editing UIs.</summary>
public static class CueTime
{
    public static string Format(double seconds) => Timecode.Format(seconds);
    public static string SrtTimestamp(double seconds) => SrtParser.Timestamp(seconds);
    /// <summary>
    /// Null input becomes empty, and the comma in an SRT-style time is changed to a dot before
    /// Timecode parses it.
    /// </summary>
    public static double? Parse(string raw) =>
        Timecode.Parse((raw ?? "").Trim().Replace(',', '.'));
}
