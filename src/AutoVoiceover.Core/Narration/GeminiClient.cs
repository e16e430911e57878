/*
 * Sends a video clip with a text prompt to the Gemini generateContent REST endpoint and returns
 * the answer as a DashScopeClient.Reply, so callers can treat both providers the same way.
 * ChatWithVideoAsync reads the key through the supplied delegate on every call, embeds the whole
 * file as base64 in the body, and posts it under a per-call timeout. A non-200 status goes to
 * Classify, which maps the body and status to a DashScopeException kind. A 200 body goes to
 * ParseReply, which joins the answer text, reads token usage, and rejects blocked, unfinished or
 * empty results.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using AutoVoiceover.Core.Diagnostics;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Narration;

/// <summary>
/// Google Gemini 的原生 REST 客户端 —— <c>generateContent</c>，直接把视频作为 inline_data 传入，
/// 并用 responseMimeType 要求 JSON 输出。
/// 返回体与通义相同，所以复用 <see cref="DashScopeClient.Reply" />。不维护任何 API Key。
/// </summary>
public sealed class GeminiClient
{
    public const string DefaultBaseUrl = "https://generativelanguage.googleapis.com/v1beta/models/";
    public const string DefaultModel = "gemini-3.8-flash";

    public string BaseUrl { get; init; } = DefaultBaseUrl;

    private readonly HttpClient http;
    private readonly Func<string?> apiKey;

    public GeminiClient(Func<string?> apiKey, HttpMessageHandler? handler = null)
    {
        this.apiKey = apiKey;
        // The client's own timeout is disabled because each request is bounded by the linked token
        // built from the timeout argument. A caller-supplied handler replaces the default one.
        http = new HttpClient(handler ?? new HttpClientHandler()) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>带视频 + 文本，要求 JSON 输出。走 generateContent，用 responseMimeType 指定 JSON。</summary>
    public async Task<DashScopeClient.Reply> ChatWithVideoAsync(
        string model, string videoPath, double fps, string prompt, TimeSpan timeout, CancellationToken ct)
    {
        // A null key becomes empty and surrounding whitespace is dropped, so a key of only spaces
        // counts as missing and fails before the video is read.
        var key = (apiKey() ?? "").Trim();
        if (key.Length == 0)
            throw new DashScopeException(DashScopeErrorKind.MissingKey,
                Loc.L("还没有填写 Gemini API Key，请到「设置 → API Key」填写。"));

        // The whole file is read into memory and base64-encoded into one JSON body, about four
        // thirds of the file size. videoMetadata.fps sets the frame sampling rate, and
        // responseMimeType asks for JSON output.
        var body = new JsonObject
        {
            ["contents"] = new JsonArray(new JsonObject
            {
                ["role"] = "user",
                ["parts"] = new JsonArray(
                    new JsonObject
                    {
                        ["inlineData"] = new JsonObject
                        {
                            ["mimeType"] = "video/mp4",
                            ["data"] = Convert.ToBase64String(await File.ReadAllBytesAsync(videoPath, ct)),
                        },
                        ["videoMetadata"] = new JsonObject { ["fps"] = fps },
                    },
                    new JsonObject { ["text"] = prompt }),
            }),
            ["generationConfig"] = new JsonObject { ["responseMimeType"] = "application/json" },
        };

        // The model name is appended to BaseUrl with no separator, so a custom BaseUrl must end
        // with a slash, as the default does.
        using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + model + ":generateContent")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        req.Headers.Add("x-goog-api-key", key);

        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        var sw = Stopwatch.StartNew();
        HttpStatusCode status;
        string text;
        try
        {
            using var resp = await http.SendAsync(req, linked.Token);
            status = resp.StatusCode;
            text = await resp.Content.ReadAsStringAsync(linked.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation counts as a timeout only when the caller's token is not cancelled. A
            // caller cancellation passes through unchanged.
            throw new DashScopeException(
                DashScopeErrorKind.Timeout,
                Loc.Lf("Gemini {0} 秒内没有回应，请稍后重试。", (int)timeout.TotalSeconds));
        }
        catch (HttpRequestException ex)
        {
            throw new DashScopeException(
                DashScopeErrorKind.Network, Loc.L("连不上 Gemini，请检查网络（中国大陆无法直接访问）。"), ex.Message);
        }

        Diag.Info("gemini", $"{model} http={(int)status} elapsed={sw.Elapsed.TotalSeconds:0.0}s bytes={text.Length}");

        if (status != HttpStatusCode.OK)
            throw Classify(status, text);
        return ParseReply(text, sw);
    }

    private static DashScopeClient.Reply ParseReply(string text, Stopwatch sw)
    {
        string? finish;
        string? blocked;
        string raw;
        DashScopeClient.Usage usage;
        try
        {
            var root = JsonNode.Parse(text)!;
            blocked = (string?)root["promptFeedback"]?["blockReason"];
            var candidate = root["candidates"]?[0];
            finish = (string?)candidate?["finishReason"];
            var parts = candidate?["content"]?["parts"] as JsonArray ?? new JsonArray();
            // Parts flagged thought=true are dropped; parts without the flag, or with false, are
            // kept. Texts are joined with no separator, and a part with no text adds nothing.
            raw = string.Concat(parts
                .Where(p => !(bool?)p?["thought"] ?? true)
                .Select(p => (string?)p?["text"] ?? ""));
            var meta = root["usageMetadata"];
            usage = new DashScopeClient.Usage(
                meta?["promptTokenCount"]?.GetValue<int>() ?? 0,
                meta?["candidatesTokenCount"]?.GetValue<int>() ?? 0, 0);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
        {
            throw new DashScopeException(
                DashScopeErrorKind.BadResponse, Loc.L("Gemini 返回的内容无法识别，请重试。"),
                Truncate(text));
        }

        Diag.Info("gemini",
            $"usage prompt={usage.PromptTokens} completion={usage.CompletionTokens} finish={finish ?? "-"} blocked={blocked ?? "-"}");

        // A blockReason takes precedence in the message. Any finishReason other than STOP counts
        // as truncation, but a missing finishReason is accepted.
        if (blocked is not null || (finish is not null && finish != "STOP"))
            throw new DashScopeException(
                DashScopeErrorKind.Truncated,
                Loc.Lf("模型没有写完就结束了（结束原因：{0}），这次的结果不能用。", blocked ?? finish!),
                Truncate(text));

        // This check comes after the finish check, so a STOP with no text is reported as an
        // unreadable reply rather than as truncation.
        if (raw.Length == 0)
            throw new DashScopeException(
                DashScopeErrorKind.BadResponse, Loc.L("Gemini 返回的内容无法识别，请重试。"),
                Truncate(text));

        return new DashScopeClient.Reply(raw, usage, sw.Elapsed);
    }

    internal static DashScopeException Classify(HttpStatusCode status, string body)
    {
        string message = "";
        try
        {
            message = (string?)JsonNode.Parse(body)?["error"]?["message"] ?? "";
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException) { }

        // For example, status 400 with error message "bad" gives "HTTP 400: bad". With no message,
        // up to 600 characters of the raw body are used instead.
        var tail = $"HTTP {(int)status}: {Truncate(message.Length > 0 ? message : body)}";
        Diag.Error("gemini", tail);

        // The body checks run before the status switch, so a region refusal or API_KEY_INVALID is
        // recognized whatever status carries it, such as a 400.
        if (body.Contains("location is not supported", StringComparison.OrdinalIgnoreCase))
            return new DashScopeException(
                DashScopeErrorKind.Other,
                Loc.L("Gemini 不支持你当前所在的地区（官方支持地区不含中国大陆、香港、澳门）。"), tail);

        if (body.Contains("API_KEY_INVALID", StringComparison.Ordinal))
            return new DashScopeException(
                DashScopeErrorKind.InvalidKey,
                Loc.L("Gemini API Key 无效或没有权限，请到「设置 → API Key」检查。"), tail);

        // Any other status, including server errors, becomes Other, with the service message cut
        // to 120 characters in the user text.
        return status switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => new DashScopeException(
                DashScopeErrorKind.InvalidKey,
                Loc.L("Gemini API Key 无效或没有权限，请到「设置 → API Key」检查。"), tail),
            HttpStatusCode.PaymentRequired => new DashScopeException(
                DashScopeErrorKind.Arrearage,
                Loc.L("Gemini 账户余额不足，请到 Google AI Studio 充值后再试。"), tail),
            HttpStatusCode.TooManyRequests => new DashScopeException(
                DashScopeErrorKind.RateLimited,
                Loc.L("Gemini 请求太频繁或额度用完了，请稍后再试。"), tail),
            _ => new DashScopeException(
                DashScopeErrorKind.Other, Loc.Lf("Gemini 请求失败（HTTP {0}）：{1}", (int)status, Truncate(message, 120)), tail),
        };
    }

    /// <summary>
    /// For example, a 700-character string becomes its first 600 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string s, int max = 600) => s.Length <= max ? s : s[..max] + "…";
}
