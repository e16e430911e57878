namespace AutoVoiceover.Core.Narration;

/// <summary>A vision model that describes one clip of the video, answering the scene prompt.</summary>
public interface ISceneVision
{
    /// <summary>"qwen", "deepseek" or "gemini": keys the caches apart.</summary>
    string Id { get; }

    /// <summary>
    /// Each provider supplies its own model name here.
    /// </summary>
    string DefaultModel { get; }

    /// <summary>The model's text answer for <paramref name="clipPath"/>, <paramref name="seconds"/> long.</summary>
    Task<string> DescribeAsync(string model, string clipPath, double seconds, double framesPerSecond,
        string prompt, TimeSpan timeout, CancellationToken ct);
}
