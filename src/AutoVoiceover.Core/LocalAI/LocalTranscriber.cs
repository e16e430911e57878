/*
 * Turns a video file into timed transcript segments: ffmpeg extracts the first audio track into a
 * per-run scratch directory as raw 16 kHz mono float samples, and a separately started worker
 * process reads a job file there and reports its results as lines on standard output. A static
 * semaphore lets one run hold this extract-and-recognize pipeline at a time, and each run releases
 * it and deletes its directory in a finally block. Progress is reported as phase names that
 * PhaseText maps to display text. Results come back as Succeeded, Failed or Cancelled outcome
 * records.
 */
using System.Diagnostics;
using System.Text.Json;
using AutoVoiceover.Core.Ffmpeg;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.LocalAI;

/// <summary>
/// Local transcription of a video's audio track.
///
/// <para>Recognition runs in an out-of-process worker
/// (<c>--localai-worker job.json</c>). The caller's cancellation kills the whole
/// worker process tree.</para>
///
/// <para>Concurrency: one recognition runs at a time. Further callers wait, and a
/// waiting caller can always be cancelled.</para>
/// </summary>
public sealed class LocalTranscriber
{
    /// <summary>
    /// Static, so the one-run limit covers every LocalTranscriber instance in the process, not just
    /// this one.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private readonly FfmpegPaths ffmpeg;

    /// <summary>The <see cref="TranscribeOutcome.Failed.ErrorCode"/> of a run that heard no speech.</summary>
    public const string NoSpeech = "noSpeech";

    /// <summary>
    /// How the recognition worker is started for a given job. Null when no worker is configured.
    /// </summary>
    public static Func<IReadOnlyList<string>, ProcessStartInfo>? WorkerStartInfo { get; set; }

    /// <summary>Scratch root. Every run gets its own subdirectory and deletes it.</summary>
    public static string TempRoot => Path.Combine(Path.GetTempPath(), "AutoVoiceover", "localai");

    /// <summary>
    /// Also receives every stderr line from the worker, and it is called from the process's event
    /// thread.
    /// </summary>
    public Action<string>? Log { get; init; }

    /// <summary>Segment callback (progressive display).</summary>
    public Action<TranscriptSegment>? SegmentReceived { get; init; }

    /// <summary>
    /// A momentary snapshot, used only to decide whether to report the queued phase.
    /// </summary>
    public static bool IsBusy => Gate.CurrentCount == 0;

    public LocalTranscriber(FfmpegPaths ffmpeg) => this.ffmpeg = ffmpeg;

    public async Task<TranscribeOutcome> TranscribeVideoAsync(
        string videoPath,
        string language,
        Action<TranscribeProgress>? progress,
        CancellationToken ct)
    {
        // Checked before the gate, so a missing model fails at once instead of waiting behind
        // another run.
        if (LocalModelStore.UnavailableReason() is { } unavailable)
        {
            Log?.Invoke("transcribe: model files missing: " + string.Join(", ", LocalModelStore.MissingFiles()));
            return new TranscribeOutcome.Failed(unavailable, null);
        }

        if (WorkerStartInfo is null)
            return new TranscribeOutcome.Failed(Loc.L("识别没能开始"), null, "worker not configured");

        // Advisory only: the gate may free up between this check and the wait, and the wait below
        // decides the real order.
        if (IsBusy)
            progress?.Invoke(new TranscribeProgress("queued"));

        try
        {
            // If the wait is cancelled, the gate was never taken, so this returns before entering
            // the try/finally; releasing a SemaphoreSlim with maximum 1 that was not taken would
            // throw SemaphoreFullException.
            await Gate.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new TranscribeOutcome.Cancelled();
        }

        // A fresh Guid-named subdirectory keeps each run's audio and job file apart from leftovers
        // of earlier runs.
        var dir = Path.Combine(TempRoot, Guid.NewGuid().ToString("N"));
        var sw = Stopwatch.StartNew();
        try
        {
            Directory.CreateDirectory(dir);
            progress?.Invoke(new TranscribeProgress("extractingAudio"));

            var audio = Path.Combine(dir, "audio.f32");
            var extract = await ExtractAsync(videoPath, audio, ct).ConfigureAwait(false);
            // ExtractAsync returns null both on success and on cancellation, so the token must be
            // checked before null is taken to mean success.
            if (ct.IsCancellationRequested)
                return new TranscribeOutcome.Cancelled();
            if (extract is not null)
                return extract;

            // The logged duration is bytes divided by 64,000 bytes per second (16,000 samples × 4
            // bytes). For example, 3,200,000 bytes logs 50.0s.
            Log?.Invoke($"transcribe {Path.GetFileName(videoPath)}: audio {new FileInfo(audio).Length / (16000.0 * 4):0.0}s extracted in {sw.Elapsed.TotalSeconds:0.0}s, " +
                        $"model senseVoice, lang {language}");

            var run = await RunWorkerAsync(dir, audio, language, progress, ct).ConfigureAwait(false);
            // The cast below holds because RunWorkerAsync returns only Finished, Crashed or
            // Cancelled, and the last two are handled here.
            switch (run)
            {
                case WorkerRun.Cancelled:
                    return new TranscribeOutcome.Cancelled();
                case WorkerRun.Crashed crash:
                    return new TranscribeOutcome.Failed(
                        Loc.L("识别没能完成，请再试一次。"), null, crash.Detail);
            }

            var done = (WorkerRun.Finished)run;

            // Trims text, raises End to at least Start (a segment from 4.0 to 3.5 becomes 4.0 to
            // 4.0) and drops segments with empty text. SegmentReceived has already seen the raw,
            // untrimmed segments.
            var segments = done.Segments
                .Select(s => s with { Text = s.Text.Trim(), End = Math.Max(s.Start, s.End) })
                .Where(s => s.Text.Length > 0)
                .ToList();
            Log?.Invoke($"transcribe {Path.GetFileName(videoPath)}: {segments.Count} segments, " +
                        $"lang {done.Language}, runtime {done.Runtime}, total {sw.Elapsed.TotalSeconds:0.0}s");

            // The NoSpeech error code lets callers tell silence apart from other failures.
            if (segments.Count == 0)
                return new TranscribeOutcome.Failed(Loc.L("没有识别到有效语音，请确认视频里有清晰的人声"), NoSpeech);

            return new TranscribeOutcome.Succeeded(segments, "sensevoice", done.Language);
        }
        finally
        {
            // Release comes before cleanup, so a queued run may start while this directory is
            // still being deleted; it uses its own directory.
            Gate.Release();
            Cleanup(dir);
        }
    }

    /// <summary>16 kHz mono PCM_F32LE. Returns a failure, or null on success.</summary>
    private async Task<TranscribeOutcome.Failed?> ExtractAsync(string source, string destination, CancellationToken ct)
    {
        // -map 0:a:0 takes only the first audio stream, -vn/-sn/-dn drop video, subtitle and data
        // streams, -ac 1 -ar 16000 with f32le/pcm_f32le produce the raw format the worker expects,
        // -y overwrites, and -nostdin keeps ffmpeg from reading standard input.
        var args = new[]
        {
            "-hide_banner", "-nostdin", "-y", "-i", source,
            "-map", "0:a:0", "-vn", "-sn", "-dn",
            "-ac", "1", "-ar", "16000", "-f", "f32le", "-acodec", "pcm_f32le",
            destination,
        };

        var r = await ProcessRunner.RunAsync(
            ffmpeg.FfmpegExe, args, standardInput: null, ct,
            onStarted: p => ChildProcessJob.TryAssign(p)).ConfigureAwait(false);

        // Null here on cancellation; the caller checks the token to tell this apart from success.
        if (r.WasCancelled)
            return null;
        // A mono f32 stream at 16 kHz is 64_000 B/s; anything under a tenth of a
        // second is treated as no usable audio.
        if (r.ExitCode == 0 && File.Exists(destination) && new FileInfo(destination).Length >= 6_400)
            return null;

        // Case-insensitive search of ffmpeg's stderr for messages that the input has no matching
        // stream.
        var noAudio = r.StdErrLines.Any(l =>
            l.Contains("matches no streams", StringComparison.OrdinalIgnoreCase) ||
            l.Contains("does not contain any stream", StringComparison.OrdinalIgnoreCase));

        // Exit code 0 with a missing or too-small file, or a no-stream message, is reported as a
        // video without audio. Any other failure carries the last 8 stderr lines as detail.
        return r.ExitCode == 0 || noAudio
            ? new TranscribeOutcome.Failed(Loc.L("这个视频没有音轨，没有可识别的声音。"), null)
            : new TranscribeOutcome.Failed(Loc.L("音频抽取失败，识别没有开始。"), null,
                string.Join("\n", r.StdErrLines.TakeLast(8)));
    }

    /// <summary>
    /// Worker lifecycle: kill-on-cancel the whole process tree and require an explicit
    /// completed result from the worker.
    /// </summary>
    private async Task<WorkerRun> RunWorkerAsync(
        string dir, string audio, string language, Action<TranscribeProgress>? progress, CancellationToken ct)
    {
        // The job is serialized with WorkerMessage.Json options into job.json in the run
        // directory, and that file's path is the worker's command-line argument.
        var job = new TranscribeJob
        {
            Engine = SenseVoiceEngine.Name,
            ModelPath = LocalModelStore.ModelPath,
            TokensPath = LocalModelStore.TokensPath,
            VadPath = LocalModelStore.VadPath,
            AudioPath = audio,
            Language = language,
        };
        var jobFile = Path.Combine(dir, "job.json");
        await File.WriteAllTextAsync(jobFile, JsonSerializer.Serialize(job, WorkerMessage.Json), ct).ConfigureAwait(false);

        progress?.Invoke(new TranscribeProgress("loadingModel"));

        // WorkerStartInfo was checked for null before the gate. The fields below override whatever
        // it set, because redirection requires UseShellExecute to be false.
        var start = WorkerStartInfo!([LocalTranscribeWorker.Argument, jobFile]);
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.StandardOutputEncoding = System.Text.Encoding.UTF8;
        start.StandardErrorEncoding = System.Text.Encoding.UTF8;

        // These locals are written by the output handler on another thread and read only after the
        // worker exits and its streams close or the drain wait times out.
        var segments = new List<TranscriptSegment>();
        string? doneLanguage = null;
        string? runtime = null;
        string? error = null;
        var done = false;

        // Holds only the last 6 stderr lines for the crash detail.
        var stderrTail = new Queue<string>();

        var proc = new Process { StartInfo = start, EnableRaisingEvents = true };
        try
        {
            var stdoutClosed = new TaskCompletionSource();
            var stderrClosed = new TaskCompletionSource();

            proc.OutputDataReceived += (_, e) =>
            {
                // A null Data marks end of stream and completes the matching drain task.
                if (e.Data is null) { stdoutClosed.TrySetResult(); return; }
                var msg = WorkerMessage.Parse(e.Data);
                // Lines that do not parse as worker messages are ignored.
                if (msg is null)
                    return;

                switch (msg.Type)
                {
                    case "loaded":
                        runtime = msg.Runtime;
                        progress?.Invoke(new TranscribeProgress("transcribing", 0.0));
                        break;
                    case "progress":
                        // A missing value counts as 0, and out-of-range values are clamped, so 1.3
                        // reports 1.0.
                        progress?.Invoke(new TranscribeProgress("transcribing",
                            Math.Clamp(msg.Value ?? 0.0, 0.0, 1.0)));
                        break;
                    case "segment":
                        {
                            // Missing times default to 0 and missing text to empty. Trimming, End
                            // clamping and empty-text filtering happen after the run.
                            var seg = new TranscriptSegment
                            {
                                Start = msg.Start ?? 0, End = msg.End ?? 0,
                                Text = msg.Text ?? "", Language = msg.Language,
                            };
                            lock (segments) segments.Add(seg);
                            // Subscriber exceptions are logged and swallowed, so they cannot break
                            // the output handler while it is still reading the worker's messages.
                            try { SegmentReceived?.Invoke(seg); }
                            catch (Exception cb) { Log?.Invoke("transcribe: segment callback threw: " + cb.Message); }
                            break;
                        }
                    case "done":
                        doneLanguage = msg.Language;
                        // Success needs both this flag and exit code 0. A worker that exits 0
                        // without sending done counts as crashed.
                        done = true;
                        break;
                    case "error":
                        // Kept for the crash detail. An error message alone does not end the run.
                        error = msg.Message;
                        break;
                }
            };
            proc.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is null) { stderrClosed.TrySetResult(); return; }
                Log?.Invoke("worker: " + e.Data);
                lock (stderrTail)
                {
                    stderrTail.Enqueue(e.Data);
                    // Caps the queue at 6, dropping the oldest line.
                    if (stderrTail.Count > 6) stderrTail.Dequeue();
                }
            };

            try
            {
                proc.Start();
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // A start failure becomes a Crashed result instead of an exception.
                return new WorkerRun.Crashed($"start failed: {ex.Message}");
            }

            ChildProcessJob.TryAssign(proc);
            // Asynchronous reads can only begin after Start has succeeded.
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            try
            {
                // The token cancels only this wait and does not stop the worker, which is why the
                // handler below kills it explicitly.
                await proc.WaitForExitAsync(ct).ConfigureAwait(false);

                // WaitForExitAsync can return before redirected output and error are fully
                // drained, so wait for both EOFs with a bounded wait.
                await Task.WhenAll(stdoutClosed.Task, stderrClosed.Task)
                    .WaitAsync(TimeSpan.FromSeconds(5), CancellationToken.None).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Kills child processes too. The exceptions it throws when the process has already
                // exited or cannot be killed are ignored.
                try { proc.Kill(entireProcessTree: true); }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                Log?.Invoke("transcribe: cancelled, worker killed");
                return new WorkerRun.Cancelled();
            }
            catch (TimeoutException) { /* pipes did not close; fall through to the exit/result gate */ }

            // A timeout can only come from the drain wait, after the process has exited, so
            // ExitCode is readable here.
            var exit = proc.ExitCode;
            Log?.Invoke($"worker exit {exit} (runtime={runtime}, segments={segments.Count}, done={done})");
            if (done && exit == 0)
                return new WorkerRun.Finished(segments, doneLanguage, runtime);

            string tail;
            // Locked because, after a drain timeout, the stderr handler may still be adding lines.
            lock (stderrTail) tail = string.Join("\n", stderrTail);
            return new WorkerRun.Crashed($"exit code {exit}"
                + (error is not null ? ": " + error : "")
                + (tail.Length > 0 ? "\n" + tail : ""));
        }
        finally
        {
            proc?.Dispose();
        }
    }

    /// <summary>Deletes a run's scratch directory, only when it lies under <see cref="TempRoot"/>.</summary>
    private static void Cleanup(string dir)
    {
        try
        {
            // The separator is appended to the root so that a sibling such as "localai2", or the
            // root itself, does not pass the prefix test.
            var full = Path.GetFullPath(dir);
            if (!full.StartsWith(Path.GetFullPath(TempRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return; // refuse to ever delete outside the sandbox
            if (Directory.Exists(full))
                Directory.Delete(full, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // best-effort; a locked scratch file is not worth failing a job over
        }
    }

    /// <summary>
    /// The closed set of results RunWorkerAsync can return.
    /// </summary>
    private abstract record WorkerRun
    {
        public sealed record Finished(List<TranscriptSegment> Segments, string? Language, string? Runtime) : WorkerRun;
        public sealed record Crashed(string Detail) : WorkerRun;
        public sealed record Cancelled : WorkerRun;
    }

    /// <summary>UI text for a phase tick.</summary>
    public static string PhaseText(string phase) => phase switch
    {
        "extractingAudio" => Loc.L("正在抽取音频…"),
        "queued" => Loc.L("排队中：正在处理另一个识别任务…"),
        "loadingModel" => Loc.L("正在加载模型…"),
        "transcribing" => Loc.L("正在转写…"),
        _ => Loc.L("正在处理…"),
    };
}
