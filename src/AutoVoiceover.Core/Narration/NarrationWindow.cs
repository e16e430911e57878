namespace AutoVoiceover.Core.Narration;

/// <summary>A span of the timeline the lines are placed in, with the scene block
/// it belongs to. Blocks can be large; the speaker works one window at a time.</summary>
public sealed record NarrationWindow(
    int Id,
    int BlockIndex,
    double Start,
    double Limit,
    int MaxChars,
    SceneBlock Block)
{
    /// <summary>
    /// Length of the usable span, e.g. Start 12.5 and Limit 18 give 5.5.
    /// </summary>
    public double Seconds => Limit - Start;
}
