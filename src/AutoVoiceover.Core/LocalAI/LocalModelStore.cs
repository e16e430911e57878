using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.LocalAI;

/// <summary>The speech models local recognition needs, shipped in a "models" folder beside the app:
/// the SenseVoice model, its tokens and the silero VAD model.</summary>
public static class LocalModelStore
{
    /// <summary>
    /// Resolved from the app's base directory rather than the working directory, so the models are
    /// found however the app is started.
    /// </summary>
    public static string Directory => Path.Combine(AppContext.BaseDirectory, "models");

    /// <summary>
    /// The worker receives this exact path in its job file, so the folder layout here must match
    /// what is shipped.
    /// </summary>
    public static string ModelPath => Path.Combine(Directory, "sensevoice", "model.int8.onnx");

    public static string TokensPath => Path.Combine(Directory, "sensevoice", "tokens.txt");

    public static string VadPath => Path.Combine(Directory, "silero_vad.onnx");

    /// <summary>The model files that are not on disk, as paths relative to the models folder.</summary>
    public static IReadOnlyList<string> MissingFiles() =>
        new[] { ModelPath, TokensPath, VadPath }.Where(p => !File.Exists(p))
            .Select(p => Path.GetRelativePath(Directory, p)).ToList();

    /// <summary>Why recognition cannot run, or null when every model file is present.</summary>
    public static string? UnavailableReason() => MissingFiles().Count == 0
        ? null
        : Loc.L("语音识别模型文件不完整，请重新安装 AutoVoiceover。");
}
