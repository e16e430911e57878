/*
 * Describes a video clip using a chat model that accepts only images. ffmpeg samples the clip into
 * JPEG frames in a temporary folder beside the clip, and each frame is paired with its offset in
 * seconds. The frames go to the chat client with a fixed header placed in front of the prompt. The
 * folder is removed afterwards, whether the call returns or throws.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using AutoVoiceover.Core.Diagnostics;
using AutoVoiceover.Core.Localization;
using AutoVoiceover.Core.Ffmpeg;

namespace AutoVoiceover.Core.Narration;

/// <summary>
/// DeepSeek 的聊天接口收不了视频，只能收图片。所以这里先把片段抽成图（带时间戳），
/// 再一起发出去。比单抽一张截图更连续，但仍然比不上原生视频输入。
/// </summary>
public sealed class DeepSeekVision(DeepSeekClient client, FfmpegPaths ffmpeg) : ISceneVision
{
    public string Id => "deepseek";
    public string DefaultModel => "deepseek-flash";

    // 包在提示词前面的说明。
    internal const string FramesHeader =
        "下面的图片是同一段视频按时间顺序抽出的连续画面，每张图前面标了它在这一段里的时间。请把它们当作连续的视频来理解，start / end 按这些时间来写。\n\n";

    public async Task<string> DescribeAsync(
        string model, string clipPath, double seconds, double framesPerSecond,
        string prompt, TimeSpan timeout, CancellationToken ct)
    {
        var dir = clipPath + ".frames";
        Directory.CreateDirectory(dir);
        try
        {
            var frames = await ExtractFramesAsync(clipPath, seconds, framesPerSecond, dir, ct);
            var result = await client.ChatWithFramesAsync(
                model, frames, FramesHeader + prompt, timeout, ct);
            return result.Content;
        }
        finally
        {
            // 删掉临时抽的帧图
            TryDeleteDirectory(dir);
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        // Cleanup failures are swallowed so that they neither replace the description nor hide an
        // exception already leaving DescribeAsync.
        try { Directory.Delete(path, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private async Task<IReadOnlyList<DeepSeekClient.Frame>> ExtractFramesAsync(
        string clipPath, double seconds, double framesPerSecond, string dir, CancellationToken ct)
    {
        // Invariant culture keeps a rate such as 0.5 from being written as 0,5 on comma-decimal
        // systems. -q:v 4 sets the JPEG quality, and -y lets ffmpeg overwrite frames left in the
        // folder.
        var args = new[]
        {
            "-hide_banner", "-loglevel", "error", "-y",
            "-i", clipPath,
            "-vf", $"fps={framesPerSecond.ToString(CultureInfo.InvariantCulture)}",
            "-q:v", "4",
            Path.Combine(dir, "frame_%03d.jpg"),
        };
        var result = await ProcessRunner.RunAsync(
            ffmpeg.FfmpegExe, args, null, ct,
            timeout: TimeSpan.FromMinutes(2));
        // This check comes after the run so that a cancelled extraction surfaces as cancellation
        // rather than as the ffmpeg failure below.
        ct.ThrowIfCancellationRequested();

        // Zero-padded names such as frame_009 and frame_010 make ordinal sorting follow extraction
        // order.
        var files = Directory.GetFiles(dir, "frame_*.jpg").OrderBy(f => f, StringComparer.Ordinal).ToList();
        if (result.ExitCode != 0 || files.Count == 0)
        {
            throw new NarrationException(
                Loc.L("准备视频片段失败（ffmpeg）。"),
                string.Join("\n", result.StdErrLines.TakeLast(20)));
        }

        Diag.Info("deepseek", $"frames={files.Count} clip={Path.GetFileName(clipPath)}");
        // Frame i is stamped i / framesPerSecond, capped at the clip length. At 2 fps the fourth
        // frame (i = 3) gets 1.5, but in a 1.2-second clip it gets 1.2.
        return files.Select((f, i) => new DeepSeekClient.Frame(Math.Min(i / framesPerSecond, seconds), f))
                    .ToList();
    }
}
