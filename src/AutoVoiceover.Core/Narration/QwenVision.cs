/*
 * Two scene-vision providers hand the clip file and sampling rate to a client with native video
 * input and return the reply text unchanged. Unlike the image-based path, they extract no frames
 * and write no temporary files.
 */
using AutoVoiceover.Core.Localization;
using AutoVoiceover.Core.Ffmpeg;

namespace AutoVoiceover.Core.Narration;

/// <summary>
/// 把视频片段直接传给千问 / Gemini 的原生视频输入。这两家模型自己抽帧、自己建时间戳，
/// 镜头切换、屏幕上的字都看得更准。
/// </summary>
public sealed class QwenVision(DashScopeClient client) : ISceneVision
{
    public string Id => "qwen";
    public string DefaultModel => "qwen3.8-max";

    public async Task<string> DescribeAsync(
        string model, string clipPath, double seconds, double framesPerSecond,
        string prompt, TimeSpan timeout, CancellationToken ct)
    {
        // Frame sampling and timestamps are left to the remote model; framesPerSecond is only
        // passed along.
        var result = await client.ChatWithVideoAsync(model, clipPath, framesPerSecond, prompt, timeout, ct);
        return result.Content;
    }
}

public sealed class GeminiVision(GeminiClient client) : ISceneVision
{
    public string Id => "gemini";
    public string DefaultModel => "gemini-3.8-flash";

    public async Task<string> DescribeAsync(
        string model, string clipPath, double seconds, double framesPerSecond,
        string prompt, TimeSpan timeout, CancellationToken ct)
    {
        var result = await client.ChatWithVideoAsync(model, clipPath, framesPerSecond, prompt, timeout, ct);
        return result.Content;
    }
}
