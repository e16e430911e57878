using System.Text.Json;
using AutoVoiceover.Core.Diagnostics;

namespace AutoVoiceover.Core.Narration;

public sealed partial class SceneAnalyzer
{
    /// <summary>Tries per chunk; only failures that may pass on their own are tried again.</summary>
    public const int MaxAttempts = 3;

    /// <summary>
    /// <see cref="AnalyzeChunkAsync"/>, tried again after a malformed answer, a timeout, a network
    /// fault, rate limiting or a cut-off answer. Key and billing errors are rethrown at once so that
    /// <see cref="AnalyzeAsync"/> stops instead of burning quota.
    /// </summary>
    private async Task<ChunkResult> AnalyzeChunkWithRetryAsync(string videoPath, ChunkJob job, string tmpDir, CancellationToken ct)
    {
        // The loop has no exit test of its own: on the third attempt, or for an error MayPass
        // rejects, the filter fails and the exception leaves the method.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await AnalyzeChunkAsync(videoPath, job, tmpDir, ct);
            }
            catch (Exception ex) when (attempt < MaxAttempts && MayPass(ex))
            {
                Diag.Warn("scenes", $"chunk {job.Index + 1}/{job.Total} attempt {attempt} failed, retrying: {ex.Message}");
                // The wait grows by a second per attempt: 1 s, then 2 s. Cancelling during the
                // wait ends the retries with OperationCanceledException.
                await Task.Delay(TimeSpan.FromSeconds(attempt), ct);
            }
        }
    }

    /// <summary>
    /// JsonException counts as passing because a malformed answer may be well-formed next time.
    /// </summary>
    private static bool MayPass(Exception ex) => ex is JsonException || ex is DashScopeException
    {
        Kind: DashScopeErrorKind.Timeout or DashScopeErrorKind.Network or DashScopeErrorKind.RateLimited
            or DashScopeErrorKind.BadResponse or DashScopeErrorKind.Truncated,
    };
}
