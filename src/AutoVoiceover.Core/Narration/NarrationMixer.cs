using System.Globalization;
using AutoVoiceover.Core.Diagnostics;
using AutoVoiceover.Core.Ffmpeg;
using AutoVoiceover.Core.Localization;
using AutoVoiceover.Core.Media;

namespace AutoVoiceover.Core.Narration;

/// <summary>Exports the narrated video: the voiced lines over the original sound, in one ffmpeg run.</summary>
public static class NarrationMixer
{
    /// <summary>What to export. <see cref="Video"/> null copies the picture as it is.</summary>
    public sealed record Request(string VideoPath, double DurationSeconds, bool HasAudio,
        IReadOnlyList<VoicedLine> Lines, string OutputPath)
    {
        public VideoEncodeSpec? Video { get; init; }
    }

    /// <summary>A name beside the video that no file holds yet.</summary>
    public static string DefaultOutputPath(string videoPath) => OutputNaming.UniquePath(
        Path.GetDirectoryName(Path.GetFullPath(videoPath))!, Path.GetFileNameWithoutExtension(videoPath) + Loc.L("_旁白"), "mp4");

    /// <summary>
    /// Places each line at its Start at its Tempo, mixes them over the original audio (or silence),
    /// copies or encodes the picture, and writes to the partial name first, renamed once complete.
    /// Throws <see cref="NarrationException"/> with ffmpeg's last lines when it fails.
    /// </summary>
    public static async Task ExportAsync(FfmpegPaths ffmpeg, Request request, string workDir,
        IProgress<double>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(workDir);
        // ffmpeg writes to the partial name, and only a finished run is moved onto OutputPath, so
        // a failed export leaves nothing under the final name.
        var partial = OutputNaming.PartialPathFor(request.OutputPath);
        var progressFile = Path.Combine(workDir, "export-progress.txt");
        // A stale file from an earlier run would report a false share at the start.
        File.Delete(progressFile);
        var args = Arguments(request, partial, progressFile);
        Diag.Info("mixer", $"export {request.Lines.Count} lines, video={(request.Video is null ? "copy" : request.Video.Encoder.FfmpegName + " step " + request.Video.Step)} → {request.OutputPath}");

        progress?.Report(0);
        using var done = new CancellationTokenSource();
        // The watcher runs beside ffmpeg and is always stopped and awaited in finally, even on
        // failure.
        var watch = WatchProgressAsync(progressFile, request.DurationSeconds, progress, done.Token);
        ProcessResult result;
        try
        {
            result = await ProcessRunner.RunAsync(ffmpeg.FfmpegExe, args, ct: ct, onStarted: p => ChildProcessJob.TryAssign(p));
        }
        finally
        {
            done.Cancel();
            await watch;
        }

        // A missing output counts as failure even with exit code 0.
        if (result.WasCancelled || result.ExitCode != 0 || !File.Exists(partial))
        {
            TryDelete(partial);
            // The partial file is removed before cancellation is rethrown.
            if (result.WasCancelled) throw new OperationCanceledException(ct);
            throw new NarrationException(Loc.L("导出失败（ffmpeg）。"), string.Join("\n", result.StdErrLines.TakeLast(20)));
        }
        // Replaces any file already at OutputPath.
        File.Move(partial, request.OutputPath, overwrite: true);
        // Reported only after the move; the watcher never goes above 0.99.
        progress?.Report(1);
    }

    internal static List<string> Arguments(Request request, string output, string progressFile)
    {
        var inv = CultureInfo.InvariantCulture;
        var args = new List<string> { "-hide_banner", "-nostdin", "-y", "-nostats", "-loglevel", "error",
            "-progress", progressFile, "-i", request.VideoPath };
        // Line i becomes input i + 1, and input 0 is the video.
        foreach (var line in request.Lines) args.AddRange(["-i", line.AudioPath]);

        // The base track is the original sound, or silence as long as the video.
        var filters = new List<string>
        {
            request.HasAudio
                ? "[0:a:0]aformat=sample_rates=44100:channel_layouts=stereo[base]"
                : string.Create(inv, $"anullsrc=r=44100:cl=stereo:d={request.DurationSeconds:0.###}[base]"),
        };
        var mix = "[base]";
        for (var i = 0; i < request.Lines.Count; i++)
        {
            var line = request.Lines[i];
            // Whole milliseconds, with negative starts clamped to 0. For example, 12.3456 s gives
            // 12346.
            var delay = (long)Math.Round(Math.Max(0, line.Start) * 1000);
            // atempo runs before adelay, so the tempo never stretches the delay. all=1 delays
            // every channel.
            filters.Add(string.Create(inv,
                $"[{i + 1}:a:0]atempo={line.Tempo:0.###},aformat=sample_rates=44100:channel_layouts=stereo,adelay=delays={delay}:all=1[n{i}]"));
            mix += $"[n{i}]";
        }
        // duration=first ends the mix with the base track, cutting any line that runs past it.
        // normalize=0 keeps every input at full volume.
        filters.Add($"{mix}amix=inputs={request.Lines.Count + 1}:duration=first:normalize=0[aout]");

        var picture = "0:v:0";
        if (request.Video is not { } video)
        {
            // Copying needs no graph entry; 0:v:0 is mapped directly.
            args.AddRange(["-c:v", "copy"]);
        }
        else
        {
            // The picture chain shares the audio's graph: a separate -vf cut the mixed audio short.
            var vf = new List<string>();
            // setsar=1 keeps pixels square after the resize.
            if (video.Scale is { } s) vf.Add(string.Create(inv, $"scale={s.Width}:{s.Height}:flags=lanczos,setsar=1"));
            if (video.AssPath is { } ass) vf.Add(SubtitlesFilter(ass));
            vf.Add("format=yuv420p");
            filters.Add("[0:v:0]" + string.Join(",", vf) + "[vout]");
            picture = "[vout]";
            args.AddRange(video.Encoder.Args(video.Step));
        }
        args.AddRange(["-filter_complex", string.Join(";", filters), "-map", picture, "-map", "[aout]"]);
        // Audio uses the same rate the size estimate counts. faststart moves the index to the
        // front of the file.
        args.AddRange(["-c:a", "aac", "-b:a", ExportVideoPlan.AudioBitRate.ToString(inv),
            "-movflags", "+faststart", "-f", "mp4", output]);
        return args;
    }

    /// <summary>The filter that burns <paramref name="assPath"/> in: the path with forward slashes and
    /// the drive colon escaped, as a filter option value wants it. A quote closes the graph's quoting,
    /// stands escaped for the option parser and reopens, since the graph takes a quoted \' literally.</summary>
    public static string SubtitlesFilter(string assPath) =>
        "subtitles='" + assPath.Replace('\\', '/').Replace(":", "\\:").Replace("'", @"\'\''") + "'";

    /// <summary>Reads ffmpeg's -progress file while it runs and reports the share of the video written.</summary>
    private static async Task WatchProgressAsync(string file, double duration, IProgress<double>? progress, CancellationToken stop)
    {
        // With no listener or an unknown length, there is nothing to report.
        if (progress is null || duration <= 0) return;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // A cancelled delay is caught, and the loop condition then ends the watch.
                await Task.Delay(500, stop);
                if (!File.Exists(file)) continue;
                // ReadWrite sharing lets the file be read while ffmpeg keeps writing it.
                using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                // The newest out_time_us line is the last one. For example, 30000000 on a 60 s
                // video reports 0.5, capped at 0.99.
                var last = (await reader.ReadToEndAsync(stop)).Split('\n').LastOrDefault(l => l.StartsWith("out_time_us=", StringComparison.Ordinal));
                if (last is not null && long.TryParse(last["out_time_us=".Length..].Trim(), out var us))
                    progress.Report(Math.Clamp(us / 1e6 / duration, 0, 0.99));
            }
            catch (OperationCanceledException) { }
            catch (IOException) { /* ffmpeg is rewriting it; next tick */ }
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
