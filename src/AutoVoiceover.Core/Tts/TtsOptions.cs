using AutoVoiceover.Core.Narration.Tts;

namespace AutoVoiceover.Core.Tts;

/// <summary>The voicing a new project starts with.</summary>
public static class TtsOptions
{
    public const string DefaultProvider = "elevenlabs";

    public const string DefaultVoiceId = ElevenLabsTts.DefaultVoiceId;

    /// <summary>
    /// The name shown for DefaultVoiceId; change the two together.
    /// </summary>
    public const string DefaultVoiceName = "Tiffy";
}
