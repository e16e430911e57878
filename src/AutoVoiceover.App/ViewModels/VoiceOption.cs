/*
 * Presents a TTS voice as a dropdown row with a combined detail line.
 */
using System.Linq;
using AutoVoiceover.Core.Narration.Tts;

namespace AutoVoiceover.App.ViewModels;

/// <summary>下拉框里一行音色的友好展示。</summary>
public sealed record VoiceOption(TtsVoice Voice)
{
    public string Id => Voice.Id;
    public string Name => Voice.Name;
    /// <summary>
    /// Empty parts are skipped, so no stray separators appear.
    /// </summary>
    public string Detail => string.Join(" · ", new[] { Voice.Gender, Voice.Language, Voice.Description }
        .Where(s => s.Length > 0));
    public override string ToString() => Name;
}
