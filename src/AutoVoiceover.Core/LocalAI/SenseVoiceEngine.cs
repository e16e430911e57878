using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using SherpaOnnx;

namespace AutoVoiceover.Core.LocalAI;

/// <summary>Offline SenseVoice transcription with VAD segmentation. An unsupported
/// language setting falls back to auto-detection.</summary>
public static class SenseVoiceEngine
{
    public const string Name = "sensevoice";
    /// <summary>
    /// Any other requested language is replaced with "auto" in Run.
    /// </summary>
    public static readonly string[] SupportedLanguages = ["auto", "zh", "yue", "en", "ja", "ko"];
    private const int SampleRate = 16000;
    /// <summary>
    /// 512 samples is 32 ms at 16 kHz.
    /// </summary>
    private const int VadWindowSize = 512;
    private const float SoftSplitSeconds = 12f;          // Sherpa MaxSpeechDuration
    /// <summary>
    /// 240,000 samples is 15 s. Past this, while speech continues, ForceStructuralSplit cuts the
    /// buffer.
    /// </summary>
    private const int HardCapSamples = 240_000;
    /// <summary>Where the safety net starts looking for a cut point in the raw buffer.</summary>
    private const int SafetySearchStartSamples = 192_000;   // 12s
    /// <summary>
    /// 48,000 samples is 3 s.
    /// </summary>
    private const int PreRollSamples = 48_000;     // audio kept by the idle trim
    private const int IdleTrimAfterSamples = 16_000; // ~1s of VAD-silent frames triggers the keep-window trim
    private const int EofFallbackCapSamples = 240_000; // bounded EOF finalize for the safety-net residual
    /// <summary>
    /// 320,000 samples is 20 s.
    /// </summary>
    private const int MaxDecodeSamples = 320_000;
    private const float SilenceRmsThreshold = 0.0003f;

    /// <summary>False when every 100ms frame stays below the silence floor, so a chunk
    /// of pure noise is not decoded.</summary>
    private static bool HasVoiceActivity(float[] samples)
    {
        const int frame = 1600;
        // Input shorter than one frame counts as voiced, so a short chunk is never dropped as
        // silence.
        if (samples.Length < frame) return true;
        for (var start = 0; start + frame <= samples.Length; start += frame)
        {
            var sum = 0f;
            for (var k = start; k < start + frame; k++) sum += samples[k] * samples[k];
            if (MathF.Sqrt(sum / frame) > SilenceRmsThreshold) return true;
        }
        return false;
    }

    /// <returns>Language with the most recognized text, or the requested language (null
    /// on an auto-detect run) when no segment named one.</returns>
    public static string? Run(TranscribeJob job, float[] samples, Action<WorkerMessage> send, TextWriter diag)
    {
        var language = SupportedLanguages.Contains(job.Language) ? job.Language : "auto";
        var model = AsciiPath.Resolve(job.ModelPath, Name);
        // Tokens and VAD paths are required; a job without them fails before any model is loaded.
        var tokens = AsciiPath.Resolve(job.TokensPath ?? throw new InvalidDataException("tokens"), Name);
        var vadPath = AsciiPath.Resolve(job.VadPath ?? throw new InvalidDataException("vad"), "vad");

        var clock = Stopwatch.StartNew();
        var config = new OfflineRecognizerConfig();
        config.FeatConfig.SampleRate = SampleRate;
        config.FeatConfig.FeatureDim = 80;
        config.ModelConfig.SenseVoice.Model = model;
        config.ModelConfig.SenseVoice.Language = language;
        config.ModelConfig.SenseVoice.UseInverseTextNormalization = 1; // numbers/punctuation
        config.ModelConfig.Tokens = tokens;
        config.ModelConfig.Provider = "cpu";
        config.ModelConfig.NumThreads = 2;
        config.ModelConfig.Debug = 0;
        config.DecodingMethod = "greedy_search";

        using var recognizer = new OfflineRecognizer(config);

        var vadConfig = new VadModelConfig();
        vadConfig.SampleRate = SampleRate;
        vadConfig.NumThreads = 1;
        vadConfig.Debug = 0;
        vadConfig.Provider = "cpu";
        vadConfig.SileroVad.Model = vadPath;
        vadConfig.SileroVad.Threshold = 0.5f;
        vadConfig.SileroVad.MinSilenceDuration = 0.5f;
        vadConfig.SileroVad.MinSpeechDuration = 0.25f;
        vadConfig.SileroVad.WindowSize = VadWindowSize;
        vadConfig.SileroVad.MaxSpeechDuration = SoftSplitSeconds;

        using var vad = new VoiceActivityDetector(vadConfig, bufferSizeInSeconds: 30);
        diag.WriteLine($"sensevoice loaded in {clock.Elapsed.TotalSeconds:0.0}s (lang {language})");
        send(new WorkerMessage { Type = "loaded", Runtime = "cpu" });

        var langCounts = new Dictionary<string, int>();
        var total = samples.Length;
        var lastEmittedEndAbs = 0;
        // Absolute sample offset of the VAD's current epoch: Front().Start is relative to
        // it, and a forced split restarts the VAD at the cut.
        var vadEpochFileStart = 0;
        // Raw audio since the last emitted segment, starting at rawBufferFileStart.
        var rawBuffer = new List<float>();
        var rawBufferFileStart = 0;
        // Consecutive VAD-silent samples since speech was last true — feeds the rawBuffer
        // keep-window trim so idle stretches don't grow memory without bound.
        var idleRunSamples = 0;
        var lastReportedFraction = -1.0;

        // A trailing partial window is never fed. For example, 16,100 samples gives 31 windows and
        // drops the last 228.
        for (var offset = 0; offset + VadWindowSize <= total; offset += VadWindowSize)
        {
            var window = samples[offset..(offset + VadWindowSize)];
            vad.AcceptWaveform(window);
            rawBuffer.AddRange(window);
            EmitFrontSegments(recognizer, vad, ref vadEpochFileStart, ref rawBuffer, ref rawBufferFileStart,
                ref lastEmittedEndAbs, langCounts, send);
            // Only while the VAD is inside speech; idle audio is handled by TrimIdleWindow
            // instead.
            if (vad.IsSpeechDetected() && rawBuffer.Count >= HardCapSamples)
                ForceStructuralSplit(recognizer, vad, ref vadEpochFileStart, ref rawBuffer, ref rawBufferFileStart,
                    ref lastEmittedEndAbs, langCounts, send);
            TrimIdleWindow(vad, ref rawBuffer, ref rawBufferFileStart, ref idleRunSamples);

            var fraction = (double)(offset + VadWindowSize) / total;
            // Reports at most every 0.5%, so about 200 progress messages per file.
            if (fraction - lastReportedFraction >= 0.005)
            {
                lastReportedFraction = fraction;
                send(new WorkerMessage { Type = "progress", Value = fraction });
            }
        }

        // Flush closes any open speech segment, so the Front loop can emit it.
        vad.Flush();
        EmitFrontSegments(recognizer, vad, ref vadEpochFileStart, ref rawBuffer, ref rawBufferFileStart,
            ref lastEmittedEndAbs, langCounts, send);

        // Bounded EOF finalize: raw audio left after the flush is decoded once, capped to
        // its last EofFallbackCapSamples, when it holds any voice.
        var eofCount = Math.Min(rawBuffer.Count, EofFallbackCapSamples);
        // 4,800 samples is 0.3 s. Shorter leftovers are not decoded.
        if (eofCount >= 4800)
        {
            var eofTail = rawBuffer.GetRange(rawBuffer.Count - eofCount, eofCount).ToArray();
            var eofStartAbs = rawBufferFileStart + (rawBuffer.Count - eofCount);
            if (HasVoiceActivity(eofTail))
            {
                var (eofText, eofLang) = DecodeChunk(eofTail, recognizer);
                EmitSegment(eofText, eofLang, eofStartAbs, eofStartAbs + eofTail.Length, ref lastEmittedEndAbs, langCounts, send);
            }
        }

        send(new WorkerMessage { Type = "progress", Value = 1 });
        diag.WriteLine($"sensevoice done in {clock.Elapsed.TotalSeconds:0.0}s");
        // The winner is the language with the most characters, not the most segments.
        return langCounts.Count > 0
            ? langCounts.MaxBy(kv => kv.Value).Key
            : (language == "auto" ? null : language);
    }

    /// <summary>Decode the chunk and return (text, lang) without emitting. A chunk longer
    /// than <see cref="MaxDecodeSamples"/> is decoded from its last
    /// <see cref="MaxDecodeSamples"/> samples.</summary>
    private static (string Text, string Lang) DecodeChunk(float[] chunk, OfflineRecognizer recognizer)
    {
        // The tail is kept. For example, a 400,000-sample chunk decodes only its last 320,000
        // samples.
        var decodeSamples = chunk.Length > MaxDecodeSamples ? chunk[^MaxDecodeSamples..] : chunk;
        if (decodeSamples.Length == 0) return ("", "");
        using var stream = recognizer.CreateStream();
        stream.AcceptWaveform(SampleRate, decodeSamples);
        recognizer.Decode(stream);
        var text = stream.Result.Text?.Trim() ?? "";
        var lang = SherpaLang.Of(stream);
        return (text, lang);
    }

    /// <summary>Pops every Front() segment, decodes and emits it. Extracted from the feed
    /// loop so the flush/hard-cap calls share one behavior.</summary>
    private static void EmitFrontSegments(OfflineRecognizer recognizer, VoiceActivityDetector vad,
        ref int vadEpochFileStart, ref List<float> rawBuffer, ref int rawBufferFileStart,
        ref int lastEmittedEndAbs, Dictionary<string, int> langCounts, Action<WorkerMessage> send)
    {
        while (!vad.IsEmpty())
        {
            var segment = vad.Front();
            var chunk = segment.Samples ?? [];
            var startAbs = vadEpochFileStart + segment.Start;

            // Reset bookkeeping before recognizing; the segment's samples are already a
            // managed copy. Only the raw audio up to the segment's end goes: what the VAD took
            // in after it (the closing silence, maybe new speech) stays buffered.
            vad.Pop();
            // Clamped because an idle trim may already have removed this audio. A segment ending
            // before the buffer start consumes 0.
            var consumed = Math.Clamp(startAbs + chunk.Length - rawBufferFileStart, 0, rawBuffer.Count);
            rawBuffer.RemoveRange(0, consumed);
            rawBufferFileStart += consumed;

            var (text, emitLang) = DecodeChunk(chunk, recognizer);
            EmitSegment(text, emitLang, startAbs, startAbs + chunk.Length, ref lastEmittedEndAbs, langCounts, send);
        }
    }

    private static void EmitSegment(string text, string lang, int startAbs, int endAbs,
        ref int lastEmittedEndAbs, Dictionary<string, int> langCounts, Action<WorkerMessage> send)
    {
        if (text.Length == 0) return;
        // Start is pushed to the last emitted end, so emitted segments never overlap or go
        // backwards.
        var start = Math.Max(startAbs, lastEmittedEndAbs);
        var end = Math.Max(endAbs, start);
        lastEmittedEndAbs = end;
        // Weighted by text length. An empty lang is not counted.
        if (lang.Length > 0) langCounts[lang] = langCounts.GetValueOrDefault(lang) + text.Length;
        send(new WorkerMessage { Type = "segment", Start = (double)start / SampleRate, End = (double)end / SampleRate, Text = text, Language = lang.Length > 0 ? lang : null });
    }

    /// <summary>Safety net for speech the VAD never closes: once the raw buffer reaches
    /// the hard cap, the quietest 100ms window past <see cref="SafetySearchStartSamples"/>
    /// is found, the audio before its midpoint is decoded as one segment, and the VAD is
    /// restarted on the audio after the cut.</summary>
    private static void ForceStructuralSplit(OfflineRecognizer recognizer, VoiceActivityDetector vad,
        ref int vadEpochFileStart, ref List<float> rawBuffer, ref int rawBufferFileStart,
        ref int lastEmittedEndAbs, Dictionary<string, int> langCounts, Action<WorkerMessage> send)
    {
        var totalRaw = rawBuffer.Count;
        // There is nothing to search when the buffer does not reach past 192,000 samples.
        if (SafetySearchStartSamples >= totalRaw) return;

        const int analysisWindow = 1600;
        // 100 ms windows with a 50 ms hop, so each window overlaps the next by half.
        const int hop = analysisWindow / 2;
        var bestStart = SafetySearchStartSamples;
        var bestRms = float.MaxValue;
        for (var start = SafetySearchStartSamples; start + analysisWindow <= totalRaw; start += hop)
        {
            var sum = 0f;
            for (var i = start; i < start + analysisWindow; i++) sum += rawBuffer[i] * rawBuffer[i];
            var windowRms = MathF.Sqrt(sum / analysisWindow);
            if (windowRms < bestRms) { bestRms = windowRms; bestStart = start; }
        }

        // Cuts at the middle of the quietest window. For example, bestStart 200,000 gives a cut at
        // 200,800.
        var cut = Math.Min(bestStart + analysisWindow / 2, totalRaw);
        var preCut = rawBuffer.GetRange(0, cut).ToArray();
        var postCut = rawBuffer.GetRange(cut, totalRaw - cut).ToArray();
        var cutAbs = rawBufferFileStart + cut;

        var (text, lang) = DecodeChunk(preCut, recognizer);
        // The forced segment starts at the buffer start, not at a VAD start, so it can include
        // leading silence.
        EmitSegment(text, lang, rawBufferFileStart, cutAbs, ref lastEmittedEndAbs, langCounts, send);

        // Restart the VAD on the post-cut audio, with its epoch at the cut.
        vad.Clear();
        // Clear drops queued segments; Reset drops the model state. Together they start a new
        // epoch at cutAbs.
        vad.Reset();
        vadEpochFileStart = cutAbs;
        var windowCount = postCut.Length / VadWindowSize;
        // The last partial window goes in too, so the VAD's timeline keeps pace with the file.
        for (var k = 0; k < postCut.Length; k += VadWindowSize)
            vad.AcceptWaveform(postCut[k..Math.Min(k + VadWindowSize, postCut.Length)]);
        // Rebuilt from the post-cut audio, so rawBufferFileStart moves to the cut as well.
        rawBuffer = [.. postCut[..(windowCount * VadWindowSize)]];
        rawBufferFileStart = cutAbs;
        rawBuffer.AddRange(postCut[(windowCount * VadWindowSize)..]);
        // Segments that the restarted VAD already closed in the post-cut audio are emitted
        // immediately.
        EmitFrontSegments(recognizer, vad, ref vadEpochFileStart, ref rawBuffer, ref rawBufferFileStart, ref lastEmittedEndAbs, langCounts, send);
    }

    /// <summary>Once the VAD has been continuously non-speech for a full
    /// <see cref="IdleTrimAfterSamples"/> (~1s), the rawBuffer is trimmed to its last
    /// <see cref="PreRollSamples"/>.</summary>
    private static void TrimIdleWindow(VoiceActivityDetector vad, ref List<float> rawBuffer,
        ref int rawBufferFileStart, ref int idleRunSamples)
    {
        if (!vad.IsSpeechDetected())
        {
            idleRunSamples += VadWindowSize;
            if (idleRunSamples < IdleTrimAfterSamples) return;
            // For example, with 60,000 buffered samples, 12,000 are removed and 48,000 kept.
            var tailCount = rawBuffer.Count - PreRollSamples;
            if (tailCount <= 0) return;
            rawBuffer.RemoveRange(0, tailCount);
            rawBufferFileStart += tailCount;
            return;
        }
        // Any speech resets the idle count, so a trim needs a fresh second of silence.
        idleRunSamples = 0;
    }
}
