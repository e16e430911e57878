namespace AutoVoiceover.Core.Narration.Tts;

/// <summary>
/// The provider-specific form of one sentence: what is actually sent.
///
/// Providers are structurally different: one takes SSML, ElevenLabs takes emotion markers inline in the text.
/// So the prepared request is the provider's own answer, and the batch only decides which one when it renders.
/// </summary>
/// <param name="Text">
/// The text to speak, in the form the provider expects. The instruction is not put here; it travels in
/// <see cref="Instruction"/> instead. For ElevenLabs it is the emotion-tagged body.
/// </param>
/// <param name="Instruction">
/// The style instruction for Aliyun's <c>instruction</c> request parameter. Empty means "no instruction".
/// ElevenLabs ignores it (its emotion steering is inline in <see cref="Text"/>).
/// </param>
public sealed record TtsRequest(
    string Text,
    string Instruction = "");
