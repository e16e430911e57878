/*
 * Carries what a DashScope streaming response had delivered when it stopped: a record summarises
 * the partial stream, and two exception types attach it, one for cancellation and one for failures
 * classified by kind.
 */
using System;
using System.Threading;

namespace AutoVoiceover.Core.Narration;

public sealed record DashScopeStreamInfo(
    string Content,
    bool ReceivedOutput,
    int Chunks,
    TimeSpan Elapsed,
    TimeSpan? FirstContentAfter,
    string? FinishReason,
    string? RequestId)
{
    /// <summary>
    /// Produces a one-line log summary. For example, an Elapsed of 12.34s prints as elapsed=12.3s,
    /// and a null FirstContentAfter prints as first=s because a null interpolates as empty text.
    /// </summary>
    public string Describe() =>
        $"stream received={ReceivedOutput} chars={Content.Length} chunks={Chunks} elapsed={Elapsed.TotalSeconds:0.0}s first={FirstContentAfter?.TotalSeconds:0.0}s finish={FinishReason ?? "-"} id={RequestId ?? "-"}";
}

/// <summary>流式请求被取消时抛出，附带取消前已收到的流信息。</summary>
public sealed class DashScopeStreamCanceledException : OperationCanceledException
{
    public DashScopeStreamCanceledException(DashScopeStreamInfo stream, CancellationToken ct)
        : base(ct) => Stream = stream;

    public DashScopeStreamInfo Stream { get; }
}

public sealed class DashScopeException : Exception
{
    public DashScopeException(DashScopeErrorKind kind, string message, string detail = "")
        : base(message)
    {
        Kind = kind;
        Detail = detail;
    }

    public DashScopeErrorKind Kind { get; }
    public string Detail { get; }
    /// <summary>流式请求已经收到部分内容后失败/截断时填入。</summary>
    public DashScopeStreamInfo? Stream { get; init; }
}
