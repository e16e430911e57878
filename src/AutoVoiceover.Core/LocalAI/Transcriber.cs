namespace AutoVoiceover.Core.LocalAI;

/// <summary>One timed chunk of a transcript.</summary>
public sealed record TranscriptSegment
{
    /// <summary>
    /// Start and End are in seconds from the start of the audio.
    /// </summary>
    public double Start { get; init; }
    public double End { get; init; }
    public string Text { get; init; } = "";
    /// <summary>Detected language of this chunk, when known.</summary>
    public string? Language { get; init; }
}

/// <summary>One progress report. <see cref="Fraction"/> is 0..1 when measurable, null otherwise.</summary>
public sealed record TranscribeProgress(string Phase, double? Fraction = null);

/// <summary>How a transcription ran.</summary>
public abstract record TranscribeOutcome
{
    public sealed record Succeeded(
        IReadOnlyList<TranscriptSegment> Segments,
        string Model,
        string Language) : TranscribeOutcome;

    /// <summary>
    /// Message is shown to users. ErrorCode (for example noSpeech) is for callers. Detail holds
    /// diagnostics such as stderr.
    /// </summary>
    public sealed record Failed(
        string Message,
        string? ErrorCode = null,
        string? Detail = null) : TranscribeOutcome;

    public sealed record Cancelled : TranscribeOutcome;
}
