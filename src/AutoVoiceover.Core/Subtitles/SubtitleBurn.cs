using System.Globalization;
using System.Text.Json;
using AutoVoiceover.Core.Diagnostics;
using AutoVoiceover.Core.Ffmpeg;
using AutoVoiceover.Core.Localization;
using AutoVoiceover.Core.Narration;

namespace AutoVoiceover.Core.Subtitles;

/// <summary>What burning subtitles needs from the machine: the picture's display size and an encoder that works.</summary>
public static class SubtitleBurn
{
    /// <summary>
    /// Keyed by the ffmpeg executable path, so each ffmpeg is probed once. Every read and write
    /// takes the lock because exports can pick concurrently.
    /// </summary>
    private static readonly Dictionary<string, VideoEncoder> Picked = [];

    /// <summary>
    /// The size the picture is shown at: the sample aspect ratio applied and a quarter turn swapping
    /// the sides. Falls back to (<paramref name="width"/>, <paramref name="height"/>) when ffprobe
    /// cannot tell, since the caller has no error handling around it.
    /// </summary>
    public static async Task<(int Width, int Height)> DisplaySizeAsync(
        FfmpegPaths ffmpeg, string videoPath, int width, int height, CancellationToken ct)
    {
        try
        {
            var r = await ProcessRunner.RunAsync(ffmpeg.FfprobeExe,
                ["-v", "error", "-select_streams", "v:0", "-show_streams", "-print_format", "json", videoPath],
                ct: ct, timeout: TimeSpan.FromSeconds(30));
            // A failed ffprobe run is not an error here; the coded size stands.
            if (r.ExitCode != 0) return (width, height);
            using var doc = JsonDocument.Parse(r.StdOut);
            // GetProperty throws KeyNotFoundException when "streams" is absent, and the catch
            // below turns that into the coded size.
            if (doc.RootElement.GetProperty("streams") is not { ValueKind: JsonValueKind.Array } streams || streams.GetArrayLength() == 0)
                return (width, height);
            var s = streams[0];
            int w = s.TryGetProperty("width", out var we) ? we.GetInt32() : width;
            int h = s.TryGetProperty("height", out var he) ? he.GetInt32() : height;
            // Non-square pixels stretch only the width, rounded to an even number. For example,
            // 720 wide at 32:27 gives 853.3, which becomes 427 × 2 = 854. Ratios within 0.001 of 1
            // are left alone.
            if (s.TryGetProperty("sample_aspect_ratio", out var sar) && Ratio(sar.GetString()) is { } ratio && Math.Abs(ratio - 1) > 1e-3)
                w = Math.Max(2, (int)Math.Round(w * ratio / 2) * 2);
            // Abs and % 180 make 90, -90 and 270 all swap the sides, while 0 and 180 do not.
            return Math.Abs(Rotation(s)) % 180 == 90 ? (h, w) : (w, h);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or KeyNotFoundException
                                      or IOException or System.ComponentModel.Win32Exception)
        {
            // Only these failures fall back. Cancellation and other exceptions still reach the
            // caller.
            Diag.Warn("burn", "display size unknown, using the coded size: " + e.Message);
            return (width, height);
        }
    }

    /// <summary>
    /// Accepts only "N:D" with both parts positive. "0:1", "N/A", null or three parts give null, so
    /// the width is left unscaled.
    /// </summary>
    private static double? Ratio(string? text)
    {
        var parts = (text ?? "").Split(':');
        return parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
               && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && n > 0 && d > 0
            ? n / d : null;
    }

    /// <summary>The rotation from the display matrix side data, or the older "rotate" tag.</summary>
    private static int Rotation(JsonElement stream)
    {
        // The first side-data rotation wins over the tag. A non-integer rotation is skipped.
        if (stream.TryGetProperty("side_data_list", out var sides))
            foreach (var side in sides.EnumerateArray())
                if (side.TryGetProperty("rotation", out var rot) && rot.TryGetInt32(out var deg)) return deg;
        return stream.TryGetProperty("tags", out var tags) && tags.TryGetProperty("rotate", out var tag)
               && int.TryParse(tag.GetString(), out var t) ? t : 0;
    }

    /// <summary>
    /// The first encoder, hardware first, that this ffmpeg lists and that really encodes a tiny clip
    /// here (a listed hardware encoder fails without its device). The same one on every call.
    /// </summary>
    public static async Task<VideoEncoder> PickEncoderAsync(FfmpegPaths ffmpeg, CancellationToken ct)
    {
        // A cached pick skips both ffmpeg runs.
        lock (Picked)
            if (Picked.TryGetValue(ffmpeg.FfmpegExe, out var known)) return known;

        var list = await ProcessRunner.RunAsync(ffmpeg.FfmpegExe, ["-hide_banner", "-encoders"], ct: ct, timeout: TimeSpan.FromSeconds(30));
        ct.ThrowIfCancellationRequested();
        // Each "-encoders" row has the encoder name in its second field. Header rows also add
        // words, but only known names are looked up.
        var listed = list.StdOut.Split('\n').Select(l => l.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length > 1).Select(p => p[1]).ToHashSet();
        var tried = new List<string>();
        // The order of VideoEncoder.Known decides preference.
        foreach (var encoder in VideoEncoder.Known.Where(e => listed.Contains(e.FfmpegName)))
        {
            // Encodes a 0.3 s black 320x240 clip into the null muxer, so nothing is written.
            var r = await ProcessRunner.RunAsync(ffmpeg.FfmpegExe,
                ["-hide_banner", "-v", "error", "-f", "lavfi", "-i", "color=c=black:s=320x240:r=10:d=0.3",
                 "-vf", "format=yuv420p", .. encoder.Args(encoder.Ceiling(ExportQuality.Normal)), "-f", "null", "-"],
                ct: ct, timeout: TimeSpan.FromSeconds(30));
            // Stops on cancellation instead of moving on to the next encoder.
            ct.ThrowIfCancellationRequested();
            if (r.ExitCode == 0)
            {
                Diag.Info("burn", $"encoder {encoder.FfmpegName} (tried {string.Join(", ", tried)})");
                lock (Picked) Picked[ffmpeg.FfmpegExe] = encoder;
                return encoder;
            }
            // The last two stderr lines of each failed encoder go into the error detail.
            tried.Add($"{encoder.FfmpegName}: {string.Join(" | ", r.StdErrLines.TakeLast(2))}");
        }
        // Also reached when none of the known encoders is listed; the detail is then empty.
        throw new NarrationException(Loc.L("这个 ffmpeg 没有能用的 H.264 编码器，无法压缩画面。"), string.Join("\n", tried));
    }
}
