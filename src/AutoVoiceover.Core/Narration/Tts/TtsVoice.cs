namespace AutoVoiceover.Core.Narration.Tts;

/// <summary>一个可选音色（服务端返回的原始声线，还没叠加项目里的风格修饰参数）。</summary>
public sealed record TtsVoice(
    string Id, string Name, string Language, string Gender,
    string Description, string PreviewUrl, string Source,
    string Provider = "elevenlabs");
