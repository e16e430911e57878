/*
 * Runs ffprobe on one file and turns its JSON report into a MediaInfo holding one StreamInfo per
 * reported stream. ProbeAsync checks that the file exists and runs the process with a 30-second
 * limit. It maps a cancel, a timeout, a non-zero exit and a result with neither audio nor video to
 * separate outcomes, and only then hands stdout to Parse. Parse reads each field through Str, Int
 * and Dbl, which give null or 0 when a field is absent or of an unexpected kind. Rate turns
 * ffprobe's fraction strings into frames per second.
 */
using System.Globalization;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using AutoVoiceover.Core.Ffmpeg;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Media;

public static class MediaProbe
{
    public static async Task<MediaInfo> ProbeAsync(FfmpegPaths paths, string file, CancellationToken ct = default)
    {
        if (!File.Exists(file))
            throw new MediaProbeException(() => Loc.L("找不到这个文件，可能已被移动或删除。"), file);

        // "-v error" limits stderr to error messages, and those lines become the exception Detail
        // on a timeout or a failed exit.
        var result = await ProcessRunner.RunAsync(paths.FfprobeExe,
            ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", file],
            ct: ct, timeout: TimeSpan.FromSeconds(30));

        // We were told to stop. Surface it to the caller so it does not show an error
        // dialog or tear the app down over a perfectly normal cancel.
        if (result.WasCancelled)
            throw new OperationCanceledException(ct);
        if (result.TimedOut)
            throw new MediaProbeException(() => Loc.L("读取媒体信息超时。"), string.Join('\n', result.StdErrLines));

        if (result.ExitCode != 0)
            throw new MediaProbeException(() => Loc.L("无法识别这个文件，它可能已损坏，或不是音视频文件。"), string.Join('\n', result.StdErrLines));

        var info = Parse(file, result.StdOut);
        // HasVideo ignores attached-picture streams, so a file whose only video is cover art and
        // that has no audio is rejected here.
        if (!info.HasVideo && !info.HasAudio)
            throw new MediaProbeException(() => Loc.L("这个文件里没有可处理的音频或视频。"), result.StdOut);

        return info;
    }

    /// <summary>Parses ffprobe's JSON output. Kept static so it can be
    /// unit tested with canned output without spawning a process.</summary>
    public static MediaInfo Parse(string file, string json)
    {
        // The document is disposed when Parse returns, so every value is read out into the records
        // before then.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var streams = new List<StreamInfo>();
        if (root.TryGetProperty("streams", out var streamsEl))
        {
            foreach (var s in streamsEl.EnumerateArray())
            {
                // A missing disposition leaves a default element whose ValueKind is Undefined.
                // TryGetProperty on a non-object throws, so each flag read below first checks
                // ValueKind == Object.
                var disposition = s.TryGetProperty("disposition", out var d) ? d : default;
                string? language = null;
                if (s.TryGetProperty("tags", out var tags) && tags.TryGetProperty("language", out var lang))
                    language = lang.GetString();

                streams.Add(new StreamInfo(
                    Index: Int(s, "index"),
                    CodecType: Str(s, "codec_type") ?? "",
                    CodecName: Str(s, "codec_name") ?? "",
                    Width: Int(s, "width"),
                    Height: Int(s, "height"),
                    Channels: Int(s, "channels"),
                    Language: language,
                    IsDefault: disposition.ValueKind == JsonValueKind.Object && Int(disposition, "default") == 1,
                    IsAttachedPic: disposition.ValueKind == JsonValueKind.Object && Int(disposition, "attached_pic") == 1,
                    CodecTag: Str(s, "codec_tag_string"),
                    // ffprobe reports frame rate as a fraction string such as "30000/1001".
                    // When avg_frame_rate is missing or not positive, r_frame_rate is used instead.
                    FrameRate: Rate(Str(s, "avg_frame_rate")) is > 0 ? Rate(Str(s, "avg_frame_rate")) : Rate(Str(s, "r_frame_rate")),
                    BitRate: (long)Dbl(s, "bit_rate"),
                    SampleRate: (int)Dbl(s, "sample_rate"))
                {
                    IsForced = disposition.ValueKind == JsonValueKind.Object && Int(disposition, "forced") == 1
                });
            }
        }

        // The same guard applies to format: with no format object, duration, bit rate and start
        // time come out as 0 and the name as "".
        var format = root.TryGetProperty("format", out var f) ? f : default;

        double duration = format.ValueKind == JsonValueKind.Object ? Dbl(format, "duration") : 0;
        long size = format.ValueKind == JsonValueKind.Object ? (long)Dbl(format, "size") : 0;
        // A size that is missing or 0 is replaced by the file's length on disk, if the file still
        // exists.
        if (size <= 0 && File.Exists(file))
            size = new FileInfo(file).Length;

        return new MediaInfo(
            Path: file,
            FileSize: size,
            DurationSeconds: duration,
            FormatName: format.ValueKind == JsonValueKind.Object ? Str(format, "format_name") ?? "" : "",
            BitRate: format.ValueKind == JsonValueKind.Object ? (long)Dbl(format, "bit_rate") : 0,
            Streams: streams)
        {
            StartTime = format.ValueKind == JsonValueKind.Object ? Dbl(format, "start_time") : 0,
        };
    }

    /// <summary>Converts ffprobe's "30000/1001" rational string to frames per second.</summary>
    public static double Rate(string? fraction)
    {
        // Example: "30000/1001" gives about 29.97, "25" gives 25, and "0/0" or "-1/2" gives 0. The
        // caller treats 0 as "no usable rate".
        if (string.IsNullOrEmpty(fraction)) return 0;
        var parts = fraction.Split('/');
        if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var num))
            return 0;
        // A string without a slash is taken as a plain rate, and a non-positive value is clamped
        // to 0.
        if (parts.Length == 1) return num > 0 ? num : 0;
        if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var den) || den <= 0 || num <= 0)
            return 0;
        return num / den;
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int Int(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return 0;
        // A number that does not fit an Int32, or that has a fraction, falls through and returns
        // 0.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)) return i;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out i)) return i;
        return 0;
    }

    private static double Dbl(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return 0;
        // ffprobe writes fields such as duration, size and bit_rate as JSON strings. These are
        // parsed with the invariant culture, so "12.5" reads the same under any system locale.
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var d)) return d;
        return 0;
    }
}
