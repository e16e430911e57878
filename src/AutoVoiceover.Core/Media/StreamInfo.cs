using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoVoiceover.Core.Media;

/// <summary>One stream inside a media container, as reported by ffprobe.</summary>
public sealed record StreamInfo(
    int Index,
    string CodecType,
    string CodecName,
    int Width,
    int Height,
    int Channels,
    string? Language,
    bool IsDefault,
    bool IsAttachedPic,
    string? CodecTag = null,
    double FrameRate = 0,
    long BitRate = 0,
    int SampleRate = 0)
{
    /// <summary>Forced subtitle (a disposition flag).</summary>
    public bool IsForced { get; init; }
}

/// <summary>Everything the app needs to know about one input file, parsed from ffprobe JSON.</summary>
public sealed record MediaInfo(
    string Path,
    long FileSize,
    double DurationSeconds,
    string FormatName,
    long BitRate,
    IReadOnlyList<StreamInfo> Streams)
{
    /// <summary>
    /// Attached pictures such as cover art are skipped, so an audio file with artwork does not
    /// count as video. Null when there is no other video stream.
    /// </summary>
    public StreamInfo? PrimaryVideo => Streams.FirstOrDefault(s => s.CodecType == "video" && !s.IsAttachedPic);
    /// <summary>
    /// Re-evaluated on every access. Every audio stream counts, whatever its disposition.
    /// </summary>
    public IEnumerable<StreamInfo> AudioStreams => Streams.Where(s => s.CodecType == "audio");

    public bool HasVideo => PrimaryVideo is not null;
    public bool HasAudio => AudioStreams.Any();

    /// <summary>0 when there is no video stream. Used for frame-step and overlay scaling.</summary>
    public int Width => PrimaryVideo?.Width ?? 0;
    /// <summary>
    /// 0 when there is no video stream, like Width.
    /// </summary>
    public int Height => PrimaryVideo?.Height ?? 0;

    /// <summary>Container start_time in seconds. AVI and some hand-demuxed streams do not start
    /// at PTS 0; the first edit point has to be compensated by this much.</summary>
    public double StartTime { get; init; }
}

/// <summary>Raised when a file cannot be opened or has no usable streams.</summary>
public sealed class MediaProbeException : Exception
{
    /// <summary>
    /// Detail holds whatever ProbeAsync passed along (the path, ffprobe stderr or stdout) and stays
    /// separate from the user-facing Reason.
    /// </summary>
    public MediaProbeException(Func<string> reason, string? detail)
    {
        Reason = AutoVoiceover.Core.Localization.LocText.Of(reason);
        Detail = detail;
    }

    /// <summary>
    /// Message always comes from Reason, so the diagnostic Detail never reaches it.
    /// </summary>
    public override string Message => Reason.ToString();

    public AutoVoiceover.Core.Localization.LocText Reason { get; }
    public string? Detail { get; }
}
