/*
 * Checks an update feed and downloads the installer it names. Results carry a localized user
 * message and a technical detail instead of an exception; only cancellation of the caller's own
 * token is thrown. CheckAsync reads at most MaxFeedBytes of the feed, parses it with
 * UpdateFeed.Parse and compares its version with the running one. DownloadAsync takes the feed
 * from a check and streams the installer into a .partial file while hashing it. It then checks
 * size, SHA-256, signature, signed version and the file's own version resource in that order, and
 * renames the file to its final name only after the signed version matches. Each failure after the
 * file is written deletes it.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AutoVoiceover.Core.About;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Update;

public sealed class UpdateClient
{
    private readonly HttpClient _http;
    private readonly Uri _feedUrl;
    private readonly byte[] _publicKey;
    /// <summary>
    /// When true, UpdateFeed.Parse accepts a plain http download URL, but only when it points at a
    /// loopback address; any other URL must be https.
    /// </summary>
    private readonly bool _allowLoopbackHttp;

    public UpdateClient(HttpClient http, Uri feedUrl, byte[] publicKey, bool allowLoopbackHttp = false)
    {
        _http = http;
        _feedUrl = feedUrl;
        _publicKey = publicKey;
        _allowLoopbackHttp = allowLoopbackHttp;
    }

    public Uri FeedUrl => _feedUrl;

    /// Limit for fetching the feed and for the download's response headers.
    public static readonly TimeSpan FeedTimeout = TimeSpan.FromSeconds(20);

    /// How long a download may go without receiving any data.
    /// Property, not const: callers may shorten it.
    public static TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(60);

    /// 256 KB is far larger than any real feed.
    private const int MaxFeedBytes = 256 * 1024;

    /// <summary>
    /// Cancellation of ct is rethrown. Every other failure, including the feed timeout, returns a
    /// Failed result, and only a strictly newer feed gives Available.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(AppVersion current, CancellationToken ct = default)
    {
        string body;
        try
        {
            // The linked source lets FeedTimeout cover sending, the headers and reading the body,
            // while the caller's ct can still cancel all of it.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(FeedTimeout);
            using var request = AppHttp.WithUserAgent(new HttpRequestMessage(HttpMethod.Get, _feedUrl));
            // Asks caches on the way to revalidate, so a stale copy of the feed does not hide a
            // new release.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await _http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            var status = response.StatusCode;
            if (!response.IsSuccessStatusCode)
                return Failed(LocText.Of(() => StatusMessage(status)),
                    $"feed HTTP {(int)status}");
            // An oversized body throws InvalidDataException here. The general catch below passes
            // it to NetworkMessage, which shows the "update information unrecognizable" message.
            body = await ReadLimitedAsync(response, MaxFeedBytes, timeout.Token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return Failed(LocText.Of(() => NetworkMessage(ex)),
                $"feed: {ex.GetType().Name}: {ex.Message}");
        }

        UpdateFeed feed;
        try
        {
            feed = UpdateFeed.Parse(body, _allowLoopbackHttp);
        }
        catch (UpdateFeedException ex)
        {
            // A feed whose version we cannot act on is still a fact we
            // know: when its published version is not newer, report the
            // app as up to date rather than as a failed check.
            if (UpdateFeed.TryPeekVersion(body) is { } feedVersion && feedVersion <= current)
                return new UpdateCheckResult(UpdateCheckKind.UpToDate, null,
                    LocText.Lf("已是最新版本（v{0}）。", current),
                    $"feed v{feedVersion} invalid, not newer: {ex.Message}");
            // Reached when no version can be peeked or the peeked one is newer than current, so an
            // unusable feed for a newer release counts as a failed check.
            return Failed(LocText.L("更新信息无法识别，请稍后重试。"),
                $"feed invalid: {ex.Message}");
        }
        // An equal version is up to date with no detail. An older one is also up to date, but the
        // detail records it: feed 1.2.0 against current 1.3.0 gives "feed version 1.2.0 is older
        // than 1.3.0".
        return feed.Version > current
            ? new UpdateCheckResult(UpdateCheckKind.Available, feed,
                LocText.Lf("发现新版本 v{0}（当前 v{1}）。", feed.Version, current), null)
            : new UpdateCheckResult(UpdateCheckKind.UpToDate, feed,
                LocText.Lf("已是最新版本（v{0}）。", current),
                feed.Version < current ? $"feed version {feed.Version} is older than {current}" : null);
    }

    /// Downloads the installer into <paramref name="directory"/>, verifies
    /// size and sha256 as it streams, then checks the signature against the
    /// configured public key. Nothing is handed back unless the signature
    /// and the versions hold.
    public async Task<UpdateDownloadResult> DownloadAsync(
        UpdateFeed feed, string directory,
        IProgress<(long Done, long Total)>? progress = null,
        CancellationToken ct = default)
    {
        // Any partial file left from an earlier attempt is removed before writing starts.
        Directory.CreateDirectory(directory);
        var final = Path.Combine(directory, feed.InstallerFileName);
        var partial = final + ".partial";
        TryDelete(partial);

        long done = 0;
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            {
                // This inner block ends before the checks below, so the response and the file
                // stream are disposed, and the .partial file closed, before verification reads it
                // and File.Move renames it. This token covers only SendAsync; body reads use ct
                // and the stall token.
                using var headersTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                headersTimeout.CancelAfter(FeedTimeout);
                using var request = AppHttp.WithUserAgent(new HttpRequestMessage(HttpMethod.Get, feed.Url));
                using var response = await _http.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, headersTimeout.Token);
                var status = response.StatusCode;
                if (!response.IsSuccessStatusCode)
                    return new UpdateDownloadResult(null, LocText.Lf("下载安装包失败：{0}",
                            LocText.Of(() => StatusMessage(status))),
                        $"download HTTP {(int)status}");

                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var target = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
                var buffer = new byte[64 * 1024];
                for (;;)
                {
                    // A fresh stall source for each read restarts the timer on every chunk. A slow
                    // but steady download therefore has no overall limit, while StallTimeout of
                    // silence fails it.
                    using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    stall.CancelAfter(StallTimeout);
                    int n;
                    try
                    {
                        n = await source.ReadAsync(buffer, stall.Token);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        throw new TimeoutException("no data for " + StallTimeout.TotalSeconds + " s");
                    }
                    if (n == 0) break;
                    done += n;
                    // The chunk that crosses the expected size is neither written nor hashed, and
                    // the size check after the loop then fails. For example, Size 1000 with 1200
                    // bytes received reports "more than 1000".
                    if (done > feed.Size) break; // hopeless: fail before the disk fills
                    await target.WriteAsync(buffer.AsMemory(0, n), ct);
                    sha.AppendData(buffer, 0, n);
                    progress?.Report((done, feed.Size));
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation removes the partial file and propagates. The catch below turns
            // any other error into a failed result.
            TryDelete(partial);
            throw;
        }
        catch (Exception ex)
        {
            TryDelete(partial);
            return new UpdateDownloadResult(null, LocText.Lf("下载安装包失败：{0}",
                    LocText.Of(() => NetworkMessage(ex))),
                $"download: {ex.GetType().Name}: {ex.Message}");
        }

        if (done != feed.Size)
        {
            TryDelete(partial);
            return new UpdateDownloadResult(null,
                LocText.L("下载的安装包大小不对，没有安装。请稍后重试。"),
                $"size mismatch: expected {feed.Size}, got {(done > feed.Size ? $"more than {feed.Size}" : done.ToString())}");
        }
        // Parse lowercases the feed's sha256, so the digest is lowercased too before the string
        // comparison.
        var digest = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        if (digest != feed.Sha256)
        {
            TryDelete(partial);
            return new UpdateDownloadResult(null, LocText.L("下载的安装包已损坏，没有安装。请稍后重试。"),
                "sha256 mismatch: expected " + feed.Sha256 + ", got " + digest);
        }

        // Verify reads the closed .partial file. On failure it returns null with a reason;
        // otherwise it returns fields from the signature, of which only "version" is used here.
        var trusted = UpdateSignature.Verify(partial, feed.Signature, _publicKey, out var whySigFailed);
        if (trusted is null)
        {
            TryDelete(partial);
            return new UpdateDownloadResult(null,
                LocText.L("安装包签名校验失败，文件可能被篡改或损坏，没有安装。"),
                "signature: " + whySigFailed);
        }
        // The signed version must match the feed: a feed naming one version
        // whose signed installer is another must never reach the UI as the
        // same update.
        if (!trusted.TryGetValue("version", out var signedVersion)
            || AppVersion.Parse(signedVersion) != feed.Version)
        {
            TryDelete(partial);
            return new UpdateDownloadResult(null,
                LocText.L("下载的安装包版本不一致，没有安装。请稍后重试。"),
                $"signed version {signedVersion ?? "(none)"} != feed {feed.Version}");
        }

        try
        {
            // With overwrite set, the move replaces an installer of the same name left by an
            // earlier download.
            File.Move(partial, final, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryDelete(partial);
            return new UpdateDownloadResult(null,
                LocText.Lf("下载安装包失败：{0}", LocText.L("无法保存下载的文件。")),
                "rename: " + ex.Message);
        }
        // A last check against the version resource embedded in the executable, read after the
        // rename. A null result (unreadable file, other product or nonzero fourth part) fails this
        // check as well.
        var installerVersion = InstallerVersion(final);
        if (installerVersion != feed.Version)
        {
            // Verified but the wrong product version: never opened. Removed so a
            // different same-size verified build can be downloaded on a retry.
            TryDelete(final);
            return new UpdateDownloadResult(null,
                LocText.L("下载的安装包版本不一致，没有安装。请稍后重试。"),
                $"installer file version {installerVersion?.ToString() ?? "(none)"} != feed {feed.Version}");
        }
        return new UpdateDownloadResult(final, LocText.Lf("v{0} 已下载。", feed.Version), null);
    }

    /// Reads the installer's own product name and file version resources.
    public static AppVersion? InstallerVersion(string path)
    {
        // Only I/O and access errors become null, and a missing file surfaces as
        // FileNotFoundException, which is an IOException. Other exceptions propagate.
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            return InstallerVersion(info.ProductName,
                info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static AppVersion? InstallerVersion(string? productName, int major, int minor, int build, int privatePart)
    {
        if (productName?.Trim([' ', '\0', '\t']) != "AutoVoiceover" ||
            major < 0 || minor < 0 || build < 0 || privatePart != 0)
            return null;
        return new AppVersion(major, minor, build);
    }

    private static async Task<string> ReadLimitedAsync(HttpResponseMessage response, int limit,
        CancellationToken ct)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream();
        var buffer = new byte[8192];
        int n;
        while ((n = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // The check runs before each write, so the stream never holds more than limit bytes.
            // With limit 262144 and 260000 bytes already stored, an 8192-byte chunk throws instead
            // of being appended.
            if (ms.Length + n > limit)
                throw new InvalidDataException($"feed larger than {limit} bytes");
            ms.Write(buffer, 0, n);
        }
        // GetBuffer returns the backing array, which can be longer than the data, so only Length
        // bytes are decoded.
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }

    /// Just the status code; no root-cause claim in user-visible text.
    private static string StatusMessage(System.Net.HttpStatusCode status) => status switch
    {
        System.Net.HttpStatusCode.NotFound => Loc.L("暂时没有可用的更新信息，请稍后再试。"),
        _ => Loc.L("更新服务器出错，请稍后重试。")
    };

    /// Maps a feed or download failure to the message the user sees.
    /// Public so the exact messages can be pinned by tests without opening
    /// the network to produce them.
    public static string NetworkMessage(Exception ex)
    {
        // Cancelled or slow: a slow link is the most common timeout.
        if (ex is TimeoutException or TaskCanceledException or OperationCanceledException)
            return Loc.L("连接更新服务器超时，请检查网络后重试。");

        // A DNS failure or refused connection is a local network problem.
        if (ex is HttpRequestException
            {
                // Matches an HttpRequestException with one of these error kinds, or any exception
                // whose inner exception is a SocketException.
                HttpRequestError: HttpRequestError.NameResolutionError
                    or HttpRequestError.ConnectionError or HttpRequestError.ProxyTunnelError,
            }
            or { InnerException: SocketException })
            return Loc.L("连不上更新服务器，请检查网络后重试。");

        // TLS failures land here. The message mentions the system clock because a wrong local time
        // can make certificate validation fail.
        if (ex is HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError })
            return Loc.L("无法与更新服务器建立安全连接，请检查网络和系统时间后重试。");

        // InvalidDataException comes from the feed size limit in ReadLimitedAsync. Every other
        // exception gets the generic interrupted-connection message.
        return ex is InvalidDataException
            ? Loc.L("更新信息无法识别，请稍后重试。")
            : Loc.L("网络连接中断，请检查网络后重试。");
    }

    private static void TryDelete(string path)
    {
        // A missing file is skipped and I/O or access errors are swallowed, so cleanup does not
        // replace the result being returned.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Failed results carry no feed, so there is nothing to pass to DownloadAsync.
    /// </summary>
    internal static UpdateCheckResult Failed(LocText message, string detail)
        => new(UpdateCheckKind.Failed, null, message, detail);
}
