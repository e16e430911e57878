/*
 * TtsException pairs a TtsErrorKind category for callers to branch on with a user-facing message
 * and a Detail string for diagnostics, which defaults to empty.
 */
namespace AutoVoiceover.Core.Narration.Tts;

public enum TtsErrorKind
{
    MissingKey,
    InvalidKey,
    QuotaExceeded,
    RateLimited,
    VoiceUnavailable,
    Timeout,
    Network,
    Other,
}

public sealed class TtsException : Exception
{
    public TtsException(TtsErrorKind kind, string message, string detail = "") : base(message)
    {
        Kind = kind;
        Detail = detail;
    }

    public TtsErrorKind Kind { get; }
    public string Detail { get; }
}
