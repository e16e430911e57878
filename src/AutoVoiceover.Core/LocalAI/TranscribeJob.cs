namespace AutoVoiceover.Core.LocalAI;

/// <summary>
/// Request for one local recognition run. Serialized into the worker's <c>job.json</c>.
/// </summary>
public sealed record TranscribeJob
{
    /// <summary>
    /// Must be set in the initializer; unlike Language, it has no default.
    /// </summary>
    public required string Engine { get; init; }

    public required string ModelPath { get; init; }

    /// <summary>
    /// Optional; stays null unless set in the initializer.
    /// </summary>
    public string? TokensPath { get; init; }

    /// <summary>Optional VAD model.</summary>
    public string? VadPath { get; init; }

    /// <summary>16 kHz mono PCM_F32LE.</summary>
    public required string AudioPath { get; init; }

    /// <summary>Language code or <c>auto</c>.</summary>
    public string Language { get; init; } = "auto";
}
