namespace AutoVoiceover.Core.Narration;

/// <summary>One narration line as it sits on the timeline: the span it may use, the
/// text, and the details the caller and the reviewer keep.</summary>
public sealed record NarrationLine
{
    public int Id { get; init; }

    /// <summary>Where the line must begin.</summary>
    public double Start { get; init; }

    /// <summary>
    /// The latest point the line may reach; its usable span runs from Start to here, while End is
    /// where its audio stops.
    /// </summary>
    public double Limit { get; init; }

    /// <summary>Where the line's audio leaves the track.</summary>
    public double End { get; init; }

    public string Text { get; init; } = "";

    public NarrationTone Tone { get; init; }

    /// <summary>A tone that replaces <see cref="Tone"/> when set.</summary>
    public NarrationTone? ToneOverride { get; init; }

    /// <summary>How many characters the writer was asked to keep in the line.</summary>
    public int MaxChars { get; init; }

    public int BlockIndex { get; init; }

    /// <summary>Problems found in the line. Empty for lines no writer wrote.</summary>
    public IReadOnlyList<string> Problems { get; init; } = [];

    /// <summary>
    /// Left out of JSON because it is computed from Tone and ToneOverride, which are stored.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public NarrationTone EffectiveTone => ToneOverride ?? Tone;
}
