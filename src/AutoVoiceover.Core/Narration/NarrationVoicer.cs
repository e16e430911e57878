using AutoVoiceover.Core.Diagnostics;
using AutoVoiceover.Core.Ffmpeg;
using AutoVoiceover.Core.Media;
using AutoVoiceover.Core.Narration.Tts;

namespace AutoVoiceover.Core.Narration;

/// <summary>One spoken, durations-known line. <see cref="SpeechEnd"/> is where the next one may start.</summary>
public sealed record VoicedLine(int Id, double Start, string AudioPath, double AudioSeconds, double Tempo)
{
    /// <summary>Real-time finish: a sped-up line occupies real-time by its compressed duration.</summary>
    public double SpeechEnd => Start + AudioSeconds / Tempo;
}

/// <summary>
/// What voicing produced. Carries the lines as re-timed by actual audio length, so downstream
/// packaging works on true boundaries instead of the editor's estimates.
/// </summary>
public sealed record VoicingResult(
    string ProviderId,
    string VoiceId,
    bool ToneAuto,
    IReadOnlyList<VoicedLine> Lines,
    IReadOnlyList<NarrationLine> UpdatedLines)
{
    /// <summary>Speech seconds after speed-up, as a share of the video.</summary>
    public double SpeechRatio(double videoSeconds)
        => videoSeconds <= 0 ? 0 : Lines.Sum(l => l.AudioSeconds / l.Tempo) / videoSeconds;
}

/// <summary>
/// Synthesises a script into one clip per line, keyed by the provider's cache key. Provider-agnostic:
/// it talks to <see cref="ITtsProvider"/>, so the same orchestration works for ElevenLabs and
/// for Aliyun without either knowing about the other.
/// </summary>
public sealed class NarrationVoicer(ITtsProvider tts, FfmpegPaths ffmpeg)
{
    /// <summary>
    /// A line is never sped up beyond this. Past it the voice becomes a rush and cutting the line is
    /// the right answer, not stretching it further.
    /// </summary>
    public const double MaxTempo = 1.15;

    /// <summary>How many lines are in flight at once.</summary>
    public const int MaxParallel = 2;

    /// <summary>Shown on rows that could not be fitted by rewriting — the editor marks them.</summary>
    public const string TooLongProblem = "这句太长，建议删字";

    /// <summary>
    /// Drops the leading and trailing silence from a synthesised clip. Some clips came back with an
    /// enormous run of silence at the start —
    /// the player showed nothing for more than a second before a word, so the same line kept being
    /// judged unreadable no matter how much it was rewritten.
    /// </summary>
    internal const string TrimFilter =
        "silenceremove=start_periods=1:start_threshold=-45dB:start_silence=0.03," +
        "areverse,silenceremove=start_periods=1:start_threshold=-45dB:start_silence=0.08,areverse";

    /// <summary>Progress of a voicing run: lines finished out of lines to speak.</summary>
    public sealed record Progress(int Done, int Total);

    /// <summary>Strips the dead air off both ends of a line, keeping the result beside the original.</summary>
    /// <remarks>
    /// A failed trim is not an error: the untrimmed clip still reads, it is only heavier.
    /// </remarks>
    private async Task<string> TrimSilenceAsync(string mp3, CancellationToken ct)
    {
        // The trimmed file sits beside the cached clip. It only appears through the move below, so
        // its presence means a completed trim, and trimming runs once per clip.
        var trimmed = Path.ChangeExtension(mp3, ".trim.wav");
        if (File.Exists(trimmed))
        {
            return trimmed;
        }

        // Output goes to a .part file first, so an interrupted run never leaves a partial
        // .trim.wav that would be reused.
        var tmp = trimmed + ".part.wav";
        var args = new[]
        {
            "-hide_banner", "-loglevel", "error", "-y",
            "-i", mp3, "-af", TrimFilter,
            "-ar", "44100", "-ac", "1",
            tmp,
        };
        var result = await ProcessRunner.RunAsync(
            ffmpeg.FfmpegExe, args, null, ct, TimeSpan.FromMinutes(1));
        // This runs before the failure check, so a cancelled run throws instead of quietly falling
        // back to the untrimmed clip.
        ct.ThrowIfCancellationRequested();

        // A non-zero exit, a missing output or a file under 4000 bytes all count as a failed trim,
        // and the original clip is used.
        if (result.ExitCode != 0 || !File.Exists(tmp) || new FileInfo(tmp).Length < 4000)
        {
            Diag.Warn("voicer", $"trim failed, using original: {Path.GetFileName(mp3)} exit={result.ExitCode}");
            try { File.Delete(tmp); } catch (IOException) { }
            return mp3;
        }

        File.Move(tmp, trimmed, true);
        return trimmed;
    }

    /// <remarks>
    /// Only rate limiting is retried, and only briefly, with a doubling delay.
    /// </remarks>
    private async Task SynthesizeWithRetryAsync(
        TtsRequest request, string voiceId, string path, CancellationToken ct)
    {
        // Rate limiting is retried after 2 s, 4 s and 8 s. A fourth rate-limit error, and any
        // other error, propagates.
        var attempt = 1;
        while (true)
        {
            try
            {
                await tts.SynthesizeAsync(request, voiceId, path, ct);
                return;
            }
            catch (TtsException ex) when (ex.Kind == TtsErrorKind.RateLimited && attempt < 4)
            {
                Diag.Warn("voicer", $"rate limited, retry {attempt} in {1 << attempt}s");
                // Cancellation during the wait throws instead of retrying.
                await Task.Delay(TimeSpan.FromSeconds(1 << attempt), ct);
            }
            attempt++;
        }
    }

    /// <summary>The request a line will be voiced with under the given tone setting.</summary>
    public static TtsRequest Request(ITtsProvider tts, NarrationLine line, bool toneAuto)
        => tts.Prepare(line.Text, toneAuto ? line.EffectiveTone : NarrationTone.Neutral);

    /// <remarks>
    /// The tone is a cache dimension on purpose: toggling auto-tone changes the cost and the
    /// delivery, so it must cost its real price rather than reuse audio voiced the other way.
    /// The key is the provider's, because each provider fingerprints its own voicing.
    /// </remarks>
    public static string CachePath(ITtsProvider tts, string workDir, string voiceId, NarrationLine line, bool toneAuto)
    {
        var request = Request(tts, line, toneAuto);
        // The file name is the provider's key for this voice and prepared request. A line with the
        // same text, tone and voice reuses its clip across runs.
        return Path.Combine(workDir, "tts", tts.CacheKey(voiceId, request) + ".mp3");
    }

    public async Task<VoicingResult> VoiceAsync(
        IReadOnlyList<NarrationLine> lines,
        string voiceId,
        bool toneAuto,
        string workDir,
        IProgress<Progress>? progress,
        CancellationToken ct)
    {
        Directory.CreateDirectory(Path.Combine(workDir, "tts"));
        // Empty lines are never synthesised. They pass through to UpdatedLines unchanged.
        var spoken = lines.Where(l => l.Text.Length > 0).ToList();
        var done = 0;
        // Stop starting new lines once one fails — finishing a failing batch is 20 identical errors.
        var stopped = 0;
        TtsException? failure = null;
        progress?.Report(new Progress(0, spoken.Count));

        // At most MaxParallel syntheses run at once. Cached lines never take a slot.
        var gate = new SemaphoreSlim(MaxParallel);
        try
        {
            var results = await Task.WhenAll(spoken.Select(async line =>
            {
                var request = Request(tts, line, toneAuto);
                var path = CachePath(tts, workDir, voiceId, line, toneAuto);
                if (!File.Exists(path))
                {
                    // The wait sits outside the try, so a cancelled wait does not release a slot
                    // it never took.
                    await gate.WaitAsync(ct);
                    try
                    {
                        // Lines still queued when a sibling fails return without calling the
                        // provider and are not counted as done.
                        if (Volatile.Read(ref stopped) != 0)
                        {
                            // A sibling already failed; spending this synthesis would be wasted.
                            return (Line: line, Audio: path);
                        }
                        await SynthesizeWithRetryAsync(request, voiceId, path, ct);
                    }
                    catch (TtsException ex)
                    {
                        Interlocked.Exchange(ref stopped, 1);
                        // Only the first failure is kept; it is the one rethrown.
                        Interlocked.CompareExchange(ref failure, ex, null);
                        return (Line: line, Audio: path);
                    }
                    finally
                    {
                        gate.Release();
                    }
                }
                progress?.Report(new Progress(Interlocked.Increment(ref done), spoken.Count));
                return (Line: line, Audio: path);
            }));

            // Every task has finished by now. The exception reports how many clips exist on disk,
            // and those are reused from cache on the next run.
            if (failure is not null)
            {
                var cached = results.Count(r => File.Exists(r.Audio));
                Diag.Warn("voicer", $"stopped: {cached}/{spoken.Count} lines cached");
                throw new NarrationPartialException(cached, spoken.Count, failure);
            }

            var voiced = new List<VoicedLine>();
            var updated = new List<NarrationLine>();
            // This assumes line ids are unique; a duplicate id throws.
            var byId = results.ToDictionary(r => r.Line.Id, r => r.Audio);

            // Iterating the input keeps the original order, including the empty lines that had no
            // audio.
            foreach (var line in lines)
            {
                if (!byId.TryGetValue(line.Id, out var path))
                {
                    updated.Add(line);
                    continue;
                }
                var mp3 = await TrimSilenceAsync(path, ct);
                var duration = (await MediaProbe.ProbeAsync(ffmpeg, mp3, ct)).DurationSeconds;
                // Example: Start 10, Limit 13 and a 3.6 s clip give tempo 1.2, clamped to 1.15.
                // SpeechEnd is then 10 + 3.6 / 1.15 ≈ 13.13, which is past 13.05, so the line is
                // flagged.
                var available = Math.Max(0.5, line.Limit - line.Start);
                // The lower bound of 1.0 means a short clip is never slowed down to fill its
                // window.
                var tempo = Math.Round(Math.Clamp(duration / available, 1.0, MaxTempo), 3);
                var v = new VoicedLine(line.Id, line.Start, mp3, duration, tempo);
                voiced.Add(v);

                // The old too-long flag is dropped first, so a line that now fits loses it. Other
                // problems are kept.
                var problems = line.Problems.Where(p => p != TooLongProblem).ToList();
                if (v.SpeechEnd > line.Limit + 0.05)
                {
                    problems.Add(TooLongProblem);
                }
                // End becomes the real speech end, replacing the writer's estimate.
                updated.Add(line with { End = Math.Round(v.SpeechEnd, 2), Problems = problems });
            }

            Diag.Info("voicer", $"tts={tts.Id} voice={voiceId} toneAuto={toneAuto} " +
                                $"lines={voiced.Count} spedUp={voiced.Count(v => v.Tempo > 1.0)} " +
                                $"tooLong={updated.Count(l => l.Problems.Contains(TooLongProblem))}");
            return new VoicingResult(tts.Id, voiceId, toneAuto, voiced, updated);
        }
        finally
        {
            gate.Dispose();
        }
    }
}
