using System.Text.Json.Serialization;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Narration;

/// <summary>The delivery a line is voiced with. Neutral is the default.</summary>
public enum NarrationTone
{
    /// <summary>
    /// Neutral must stay the first member (value 0). Parse falls back to default(NarrationTone),
    /// which is this member.
    /// </summary>
    Neutral,
    Calm,
    Happy,
    Excited,
    Curious,
    Sighs,
    Laughs,
    Whisper,
}

public static class NarrationTones
{
    /// <summary>
    /// Tones are listed in declaration order.
    /// </summary>
    public static IReadOnlyList<NarrationTone> All { get; } = Enum.GetValues<NarrationTone>();

    /// <summary>The lowercase id the scene prompt lists and a style's ToneMap is keyed by.</summary>
    public static string Id(NarrationTone tone) => tone.ToString().ToLowerInvariant();

    /// <summary>Neutral for anything that is not a known id.</summary>
    public static NarrationTone Parse(string? id) =>
        All.FirstOrDefault(t => Id(t) == (id ?? "").Trim().ToLowerInvariant());

    /// <summary>
    /// Neutral and any tone without its own case share the default label.
    /// </summary>
    public static string DisplayName(NarrationTone tone) => tone switch
    {
        NarrationTone.Calm => Loc.L("舒缓"),
        NarrationTone.Happy => Loc.L("开心"),
        NarrationTone.Excited => Loc.L("惊喜"),
        NarrationTone.Curious => Loc.L("好奇"),
        NarrationTone.Sighs => Loc.L("感慨"),
        NarrationTone.Laughs => Loc.L("自嘲"),
        NarrationTone.Whisper => Loc.L("轻声"),
        _ => Loc.L("平静叙述"),
    };

    /// <summary>ElevenLabs' inline audio tag for the tone; empty for Neutral.</summary>
    public static string ElevenLabsTag(NarrationTone tone) => tone switch
    {
        NarrationTone.Neutral => "",
        NarrationTone.Whisper => "[whispers]",
        NarrationTone.Sighs => "[sighs]",
        NarrationTone.Laughs => "[laughs]",
        _ => "[" + Id(tone) + "]",
    };
}

/// <summary>How much of the video the narration should cover.</summary>
public enum NarrationDensity
{
    Higher,
    Medium,
    Lower,
    Lowest,
}

/// <summary>One stretch of the original speech. <see cref="Keep"/> is false for speech the scene
/// reader judged not worth keeping, which narration may then talk over.</summary>
public sealed record SpeechSegment(double Start, double End, string Text)
{
    /// <summary>
    /// Defaults to true, so a cached segment without this field reads back as kept.
    /// </summary>
    public bool Keep { get; init; } = true;

    /// <summary>
    /// This is derived and not stored, so speech.json holds only Start, End, Text and Keep.
    /// </summary>
    [JsonIgnore] public double Duration => End - Start;
}
