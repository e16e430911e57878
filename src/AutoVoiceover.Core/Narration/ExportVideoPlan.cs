using System.Globalization;
using AutoVoiceover.Core.Diagnostics;
using AutoVoiceover.Core.Ffmpeg;
using AutoVoiceover.Core.Media;
using AutoVoiceover.Core.Subtitles;

namespace AutoVoiceover.Core.Narration;

/// Sizing behind the export dialog. Bit rates are in bits per second, to match FFmpeg and `MediaInfo`.
public static class ExportVideoPlan
{
    /// Audio bit rate counted into the size estimate.
    public const long AudioBitRate = 192000;

    /// Number of clips sampled from a long movie.
    public const int SampleCount = 30;

    /// Length of each sampled clip, whose output is deleted as soon as its size is read.
    public const double SampleSeconds = 1;

    /// <summary>
    /// Zero stands for no standard size, so TargetSize keeps the source dimensions.
    /// </summary>
    private static int ShortSide(ExportResolution r) => r switch
    {
        ExportResolution.P1080 => 1080,
        ExportResolution.P720 => 720,
        _ => 0,
    };

    /// Source size always first, then each standard size smaller than the source.
    public static IReadOnlyList<ExportResolution> Available(int width, int height)
    {
        var list = new List<ExportResolution> { ExportResolution.Original };
        // Strictly smaller, so a 1920×1080 source offers Original and P720 but not P1080.
        list.AddRange(new ExportResolution[] { ExportResolution.P1080, ExportResolution.P720 }
            .Where(r => ShortSide(r) < Math.Min(width, height)));
        return list;
    }

    /// Upscaling adds nothing but size, so a resolution the source already fits resolves to it.
    public static (int Width, int Height) TargetSize(int width, int height, ExportResolution r)
    {
        // Rounds to the nearest even number, at least 2, because yuv420p needs even frame sides.
        int Even(double v) => Math.Max(2, (int)Math.Round(v / 2) * 2);
        var target = ShortSide(r);
        var shortSide = Math.Min(width, height);
        // Also keeps a zero or negative dimension from reaching the division below.
        if (target == 0 || shortSide <= target || shortSide <= 0)
        {
            return (width, height);
        }
        var f = (double)target / shortSide;
        // Landscape keeps the target as height, and portrait or square keeps it as width. For
        // example, 3840×2160 at P1080 gives f = 0.5, so 1920×1080.
        return width > height ? (Even(width * f), target) : (target, Even(height * f));
    }

    /// The video is copied only when no subtitles are burned in and the size does not change.
    public static bool CopiesVideo(bool subtitles, int width, int height, ExportResolution r)
    {
        if (subtitles)
        {
            return false;
        }
        var (w, h) = TargetSize(width, height, r);
        // Any resize forces an encode.
        return w == width && h == height;
    }

    /// The rate is the video stream's own when there is one, else the whole-file rate less the audio.
    public static long SourceVideoBitRate(MediaInfo info)
    {
        var v = info.PrimaryVideo?.BitRate;
        if (v is > 0)
        {
            return v.Value;
        }
        // Falls back to file size in bits over duration. For example, 600,000,000 bytes over 100 s
        // is 48 Mbit/s.
        var total = info.BitRate > 0
            ? info.BitRate
            : info.DurationSeconds > 0 && info.FileSize > 0
                ? (long)(info.FileSize * 8 / info.DurationSeconds)
                : 0;
        if (total <= 0)
        {
            return 0;
        }
        // An audio stream with no known rate is counted as 128 kbit/s.
        var audio = info.AudioStreams.Sum(a => a.BitRate > 0 ? a.BitRate : 128000);
        // Clamped so that heavy audio never yields a negative video rate.
        return Math.Max(0, total - audio);
    }

    /// Video plus audio over the duration, with a 1% margin.
    public static long EstimateBytes(double durationSeconds, long videoBitRate)
        => (long)((videoBitRate + AudioBitRate) * durationSeconds / 8 * 1.01);

    /// Points are (start, length), spread evenly over the movie. A movie of 45 seconds
    /// or less is sampled whole.
    public static IReadOnlyList<(double Start, double Length)> SamplePoints(double duration)
    {
        // The negated comparison also rejects NaN.
        if (!(duration > 0))
        {
            return Array.Empty<(double, double)>();
        }
        // One clip covering the whole movie.
        if (duration <= 45)
        {
            return new[] { (0.0, duration) };
        }
        // Clip i is centred at (i + 0.5)/30 of the movie. A 600 s movie gives starts of 9.5, 29.5,
        // … 589.5 s, and no start goes below 0.
        return Enumerable.Range(0, SampleCount)
            .Select(i => (Math.Max(0, (i + 0.5) / SampleCount * duration - SampleSeconds / 2),
                          SampleSeconds))
            .ToList();
    }

    public static IReadOnlyList<string> SampleArguments(
        string videoPath, double start, double length, VideoEncoder encoder, int step,
        (int Width, int Height)? scale, string outputPath)
    {
        var inv = CultureInfo.InvariantCulture;
        // The trailing comma joins the scale to the format filter. It is empty when there is no
        // scale.
        var scaled = scale is { } t
            ? string.Create(inv, $"scale={t.Width}:{t.Height}:flags=lanczos,")
            : "";
        var vf = scaled + "format=yuv420p";
        // Audio, subtitle and data streams are dropped, so the measured size is video only.
        var args = new List<string>
        {
            "-hide_banner", "-v", "error", "-nostdin", "-y",
            "-ss", start.ToString("0.###", inv), "-t", length.ToString("0.###", inv),
            "-i", videoPath,
            "-an", "-sn", "-dn",
            "-vf", vf,
        };
        args.AddRange(encoder.Args(step));
        // Raw H.264 output has no container, so nothing but the stream is counted.
        args.Add("-f"); args.Add("h264"); args.Add(outputPath);
        return args;
    }

    /// Encodes the sample points, at most three at once, and returns their video bit rate.
    /// Null when any sample fails or there are no points.
    public static async Task<long?> SampleVideoBitRateAsync(
        FfmpegPaths ffmpeg, MediaInfo info, VideoEncoder encoder, int step,
        (int, int)? scale, string workDir, CancellationToken ct)
    {
        Directory.CreateDirectory(workDir);
        var points = SamplePoints(info.DurationSeconds);
        // The id keeps sample files of concurrent runs in the same workDir apart.
        var id = Guid.NewGuid().ToString("N");
        var sizes = new long?[points.Count];
        // At most three ffmpeg processes run at once.
        using var gate = new SemaphoreSlim(3);
        try
        {
            await Task.WhenAll(points.Select(async (p, i) =>
            {
                await gate.WaitAsync(ct);
                try
                {
                    var output = Path.Combine(workDir, $"size-sample-{id}-{i}.h264");
                    var r = await ProcessRunner.RunAsync(
                        ffmpeg.FfmpegExe,
                        SampleArguments(info.Path, p.Start, p.Length, encoder, step, scale, output),
                        ct: ct,
                        timeout: TimeSpan.FromSeconds(60));
                    // A cancelled run is rethrown here instead of being logged as a failed sample.
                    ct.ThrowIfCancellationRequested();
                    if (r.ExitCode == 0 && !r.TimedOut && File.Exists(output))
                    {
                        sizes[i] = new FileInfo(output).Length;
                    }
                    else
                    {
                        Diag.Warn("export", $"size sample failed at {p.Start:0.#}s exit={r.ExitCode}: " +
                                            string.Join(" | ", r.StdErrLines.TakeLast(2)));
                    }
                }
                finally
                {
                    gate.Release();
                }
            }));
        }
        finally
        {
            // Every index is deleted, written or not, even after failure or cancellation.
            // File.Delete ignores files that are absent.
            for (var i = 0; i < points.Count; i++)
            {
                try { File.Delete(Path.Combine(workDir, $"size-sample-{id}-{i}.h264")); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        // The count check also keeps the division below from dividing by zero.
        if (points.Count == 0 || sizes.Any(s => s is null))
        {
            return null;
        }
        // Total bytes × 8 over the sampled seconds. For example, 30 one-second clips totalling
        // 7,500,000 bytes give 2 Mbit/s.
        return (long)(sizes.Sum(s => s!.Value) * 8 / points.Sum(p => p.Length));
    }

    /// How far above the source rate the quality may go; null for no cap.
    public static double? CapFactor(ExportQuality q) => q switch
    {
        ExportQuality.Balanced => 1.5,
        ExportQuality.Small => 1.0,
        _ => null,
    };

    /// The source rate times the quality's factor, scaled by the target's share of the
    /// source pixels. Null when the quality has no cap or the source rate was not found.
    public static long? CapBitRate(MediaInfo info, (int Width, int Height) source, (int Width, int Height) target, ExportQuality q)
    {
        var cap = SourceVideoBitRate(info);
        if (CapFactor(q) is not { } factor || cap <= 0 || source.Width <= 0 || source.Height <= 0)
        {
            return null;
        }
        // Scales by pixel ratio. An 8 Mbit/s source at Balanced (1.5), going from 3840×2160 to
        // 1920×1080, gives 8 × 1.5 × 0.25 = 3 Mbit/s.
        return (long)(cap * factor * target.Width * target.Height / ((double)source.Width * source.Height));
    }

    /// <summary>
    /// Lowered means the top step sampled over the cap, so a lower step was chosen. BitRate is null
    /// when that step's sample failed.
    /// </summary>
    public sealed record EncodeChoice(int Step, long? BitRate, bool Lowered);

    /// Line through two (log bit rate, quality) samples, read off where it crosses the target.
    internal static int Interpolate(int a, long ba, int b, long bb, long cap, int min, int max)
    {
        // Slope of log bit rate per step. A flat or falling slope gives up and returns min.
        var slope = (Math.Log(bb) - Math.Log(ba)) / (b - a);
        if (!(slope > 1e-9))
        {
            return min;
        }
        // Floor takes the step at or below the crossing. For example, lo 4 at 2 Mbit/s, top 8 at 8
        // Mbit/s and a cap of 3 Mbit/s give 4 + ln1.5/(ln4/4) ≈ 5.17, so step 5.
        return Math.Clamp((int)Math.Floor(a + (Math.Log(cap) - Math.Log(ba)) / slope), min, max);
    }

    /// One sample at the top step, and one four steps down only when it is over the cap.
    /// The step between them is read off by interpolating the log bit rate; below the cap,
    /// one more sample checks that the interpolated step still stays under it.
    public static async Task<EncodeChoice> ChooseAsync(
        FfmpegPaths ffmpeg, MediaInfo info, VideoEncoder encoder, ExportQuality quality,
        (int Width, int Height) source, (int Width, int Height) target, string workDir,
        CancellationToken ct)
    {
        (int, int)? scale = target == source ? null : target;
        var top = encoder.Ceiling(quality);
        var cap = CapBitRate(info, source, target, quality);
        Task<long?> Sample(int step) => SampleVideoBitRateAsync(ffmpeg, info, encoder, step, scale, workDir, ct);
        var bTop = await Sample(top);
        // With no sample, no cap, or a sample within the cap, the top step stands.
        if (!(bTop is { } && cap is { } c && bTop > c))
        {
            return Log(new EncodeChoice(top, bTop, false));
        }
        // There is no lower step to try.
        if (top == 0)
        {
            return Log(new EncodeChoice(0, bTop, false));
        }
        // Four steps down, clamped at zero.
        var lo = Math.Max(0, top - 4);
        if (await Sample(lo) is not { } bLo)
        {
            // A failed lower sample still settles on lo, with its rate unknown.
            return Log(new EncodeChoice(lo, null, true));
        }

        if (bLo <= c)
        {
            // The search is capped at top - 1, since top is known to be over the cap.
            var up = Interpolate(lo, bLo, top, bTop.Value, c, lo, top - 1);
            if (up == lo)
            {
                return Log(new EncodeChoice(lo, bLo, true));
            }
            // Interpolation can overshoot. If the confirming sample is over the cap or fails, lo
            // is kept.
            if (await Sample(up) is { } b && b <= c)
            {
                return Log(new EncodeChoice(up, b, true));
            }
            return Log(new EncodeChoice(lo, bLo, true));
        }
        if (lo == 0)
        {
            return Log(new EncodeChoice(0, bLo, true));
        }
        // Both samples are over the cap, so the step is extrapolated below lo. Its sample is
        // returned without a further cap check.
        var down = Interpolate(lo, bLo, top, bTop.Value, c, 0, lo - 1);
        return Log(new EncodeChoice(down, await Sample(down), true));

        EncodeChoice Log(EncodeChoice r)
        {
            Diag.Info("export", $"choose {encoder.FfmpegName} {quality} {target.Width}x{target.Height}: step {r.Step} (top {top}) video {r.BitRate.GetValueOrDefault() / 1000}k cap {cap.GetValueOrDefault() / 1000}k");
            return r;
        }
    }

    /// <summary>
    /// One decimal in GB from 1 GiB up. Below that, whole MB, never shown as 0.
    /// </summary>
    public static string FormatBytes(long bytes)
        => bytes >= 1024L * 1024 * 1024
            ? (bytes / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB"
            : Math.Max(1, (long)Math.Round(bytes / 1048576.0)) + " MB";
}
