namespace AutoVoiceover.Core.Narration.Tts;

/// <summary>
/// One text-to-speech service, behind the same three operations every provider has.
///
/// Only the audio is cached. The intermediate form of the text (SSML, the emotion-tagged text ElevenLabs
/// is given) is an input to the provider, not part of its response, so it is computed fresh on every synthesis.
/// </summary>
public interface ITtsProvider
{
    /// <summary>Persisted with the video so re-synthesis uses the same service, and the cache key is per-service.</summary>
    string Id { get; }

    /// <summary>The model every request goes to; the cache key has to know it.</summary>
    string ModelId { get; }

    /// <summary>Turns the plain sentence into whatever the service expects (SSML, emotion tags, ...).</summary>
    TtsRequest Prepare(string text, NarrationTone tone);

    /// <summary>
    /// Synthesises <paramref name="request"/> and writes the MP3 to <paramref name="outputPath"/>.
    /// The file is written to a temp path and moved into place on success, so a half-written file never
    /// lands in the cache.
    /// </summary>
    Task SynthesizeAsync(TtsRequest request, string voiceId, string outputPath, CancellationToken ct);

    /// <summary>The cache key for this voice and this prompt. Independent of the API key, so switching
    /// keys keeps the cache; includes the model so a change of model invalidates it.</summary>
    string CacheKey(string voiceId, TtsRequest request);
}
