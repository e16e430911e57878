namespace AutoVoiceover.Core.Narration;

/// <summary>
/// The narration script for one run.
/// </summary>
public sealed record NarrationScript
{
    public string StyleId { get; init; } = "";
    /// <summary>
    /// Null when no custom style name is set; StyleId still defaults to empty.
    /// </summary>
    public string? CustomStyleName { get; init; }

    public NarrationDensity Density { get; init; }

    public bool OpeningHook { get; init; }

    /// <summary>All lines of the script.</summary>
    public IReadOnlyList<NarrationLine> Lines { get; init; } = [];

    public string Model { get; init; } = "";
    /// <summary>
    /// Falls back to LlmClient.DefaultProvider when a script is created without naming a provider.
    /// </summary>
    public string VisionProvider { get; init; } = AutoVoiceover.Core.Ai.LlmClient.DefaultProvider;

    /// <summary>User requirements compiled for this run.</summary>
    public string Prompt { get; init; } = "";
}
