using System.Text.Json.Serialization;

namespace AutoVoiceover.Core.Narration;

/// <summary>A contiguous span of the video where the scene is stable: one location,
/// one cast, one kind of event.</summary>
public sealed record SceneBlock
{
    public double Start { get; init; }

    public double End { get; init; }

    /// <summary>What is on screen, where, and what is happening.</summary>
    public string Scene { get; init; } = "";

    /// <summary>Text readable on screen: signs, station names, prices, captions,
    /// tickets.</summary>
    public IReadOnlyList<string> VisibleText { get; init; } = [];

    /// <summary>Proper nouns needed to name the scene: places, shops, things.</summary>
    public IReadOnlyList<string> Entities { get; init; } = [];

    /// <summary>How much of the video's story depends on this block.</summary>
    public int Importance { get; init; }

    /// <summary>Short labels for the events in the block.</summary>
    public IReadOnlyList<string> Tags { get; init; } = [];

    /// <summary>What the picture cannot say itself: what the place is, its customs.</summary>
    public string Background { get; init; } = "";

    /// <summary>The tone the picture calls for.</summary>
    public NarrationTone Tone { get; init; }

    /// <summary>
    /// Ignored in JSON, so it is never stored in the cache and cannot disagree with Start and End.
    /// </summary>
    [JsonIgnore] public double Duration => End - Start;
}

/// <summary>What the image reader has said about a film: where the scenes are,
/// what is on them and how long they last. This is the sheet the speaker works
/// from instead of the frames.</summary>
public sealed record SceneSheet
{
    /// <summary>
    /// LoadCache accepts stored sheets only when Version is 1; any other value is re-analysed.
    /// </summary>
    public const int CurrentVersion = 1;

    public int Version { get; init; } = CurrentVersion;

    /// <summary>The fingerprint of the cut the sheet describes.</summary>
    public string Fingerprint { get; init; } = "";

    /// <summary>
    /// Stitch clips every block end to this value.
    /// </summary>
    public double DurationSeconds { get; init; }

    public IReadOnlyList<SceneBlock> Blocks { get; init; } = [];

    /// <summary>The lines of speech the cut already carries, so the writer knows
    /// what is said where.</summary>
    public IReadOnlyList<SpeechSegment> Speech { get; init; } = [];

    /// <summary>The reader that made the sheet.</summary>
    public string Model { get; init; } = "";

    /// <summary>The rate the image reader looked at the film, 1.0 once per second.</summary>
    public double FramesPerSecond { get; init; }
}
