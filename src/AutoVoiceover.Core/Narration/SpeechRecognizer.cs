using AutoVoiceover.Core.Ffmpeg;
using AutoVoiceover.Core.LocalAI;

namespace AutoVoiceover.Core.Narration;

/// <summary>Recognizes the original speech of a video.</summary>
public interface ISpeechRecognizer
{
    /// <summary>Throws <see cref="NarrationException"/> on failure and
    /// <see cref="OperationCanceledException"/> when cancelled.</summary>
    Task<IReadOnlyList<SpeechSegment>> RecognizeAsync(string videoPath, IProgress<double> progress, CancellationToken ct);
}

/// <summary>Local recognition through <see cref="LocalTranscriber"/> and its worker process.</summary>
public sealed class LocalSpeechRecognizer(FfmpegPaths ffmpeg) : ISpeechRecognizer
{
    public Action<string>? Log { get; init; }

    public async Task<IReadOnlyList<SpeechSegment>> RecognizeAsync(string videoPath, IProgress<double> progress, CancellationToken ct)
    {
        // A new transcriber for each call, carrying this recognizer's Log.
        var transcriber = new LocalTranscriber(ffmpeg) { Log = Log };
        // Progress is reported only when the transcriber knows a fraction. Updates without one are
        // dropped.
        var outcome = await transcriber.TranscribeVideoAsync(videoPath, "auto",
            p => { if (p.Fraction is { } f) progress.Report(f); }, ct);
        return outcome switch
        {
            TranscribeOutcome.Succeeded done => done.Segments.Select(s => new SpeechSegment(s.Start, s.End, s.Text)).ToList(),
            // Music or ambience only: narration treats no speech as an empty result.
            TranscribeOutcome.Failed { ErrorCode: LocalTranscriber.NoSpeech } => [],
            TranscribeOutcome.Failed failed => throw new NarrationException(failed.Message, failed.Detail ?? ""),
            _ => throw new OperationCanceledException(ct),
        };
    }
}
