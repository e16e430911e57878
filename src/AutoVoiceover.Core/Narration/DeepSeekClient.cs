/*
 * Sends video frames plus a text prompt to a DeepSeek OpenAI-format chat endpoint and turns the
 * answer or failure into DashScopeClient.Reply or DashScopeException, reusing that client's result
 * and error types. ChatWithFramesAsync reads the key on each call and builds a body in which every
 * frame is a timestamp text part followed by a base64 JPEG data URL. It posts that body under a
 * per-call timeout and logs the status and size. A non-OK status goes to Classify, which maps it
 * to an error kind. An OK body goes to ParseReply, which checks finish_reason and content before
 * returning.
 */
namespace AutoVoiceover.Core.Narration;

using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>DeepSeek 的 chat/completions（OpenAI 格式）。Key 不在构造时绑死，每次调用时读取，
/// 即换号不重启。</summary>
public sealed class DeepSeekClient
{
    public const string DefaultEndpoint = "https://api.deepseek.com/chat/completions";
    public const string DefaultModel = "deepseek-flash";
    /// <summary>
    /// Invoked on every request, so a changed key takes effect without building a new client.
    /// </summary>
    private readonly Func<string> keyProvider;
    private readonly HttpClient http;

    public DeepSeekClient(Func<string> apiKey, HttpMessageHandler? handler = null)
    {
        keyProvider = apiKey;
        // The HttpClient's own timeout is disabled; the per-call timeout argument is enforced
        // instead through the linked token source further down. One HttpClient lives per instance
        // and is reused across calls.
        http = new HttpClient(handler ?? new HttpClientHandler()) { Timeout = Timeout.InfiniteTimeSpan };
        Endpoint = DefaultEndpoint;
    }

    /// <summary>
    /// The constructor sets the default first, so an object initializer can still override it.
    /// </summary>
    public string Endpoint { get; init; }

    /// <summary>帧图 + 纯文本 prompt → 回复。</summary>
    public async Task<DashScopeClient.Reply> ChatWithFramesAsync(
        string model, IReadOnlyList<Frame> frames, string prompt, TimeSpan timeout, CancellationToken ct)
    {
        // Trim makes a whitespace-only key count as missing, and this throws before any frame file
        // is read.
        var key = keyProvider().Trim();
        if (key.Length == 0)
            throw new DashScopeException(DashScopeErrorKind.MissingKey,
                Localization.Loc.L("还没有填写 DeepSeek API Key，请到「设置 → API Key」填写。"), "");

        // OpenAI 格式：text+image 交错，text 在前
        var content = new JsonArray
        {
            new JsonObject { ["type"] = "text", ["text"] = prompt },
        };
        // Frames at 2.0 s and 4.5 s give five parts in order: prompt, "2.0" label, image, "4.5"
        // label, image.
        foreach (var f in frames)
        {
            content.Add(new JsonObject
            {
                ["type"] = "text",
                ["text"] = FormattableString.Invariant($"时间 {f.Seconds:0.0} 秒："),
            });
            content.Add(new JsonObject
            {
                ["type"] = "image_url",
                ["image_url"] = new JsonObject
                {
                    ["url"] = "data:image/jpeg;base64," + Convert.ToBase64String(await File.ReadAllBytesAsync(f.JpegPath, ct)),
                },
            });
        }
        // The body disables thinking and asks for a JSON-object response; only one user message is
        // sent.
        var body = new JsonObject
        {
            ["model"] = model,
            ["thinking"] = new JsonObject { ["type"] = "disabled" },
            ["response_format"] = new JsonObject { ["type"] = "json_object" },
            ["messages"] = new JsonArray { new JsonObject { ["role"] = "user", ["content"] = content } },
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);

        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        // Started after the body is built, so logged elapsed time covers the HTTP exchange, not
        // file reading.
        var sw = System.Diagnostics.Stopwatch.StartNew();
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
            // The filter separates the two cancellations: caller cancellation propagates
            // unchanged, while the timeout token firing becomes a Timeout error.
            throw new DashScopeException(DashScopeErrorKind.Timeout,
                Localization.Loc.Lf("DeepSeek {0} 秒内没有回应，请稍后重试。", (int)timeout.TotalSeconds), "");
        }
        catch (HttpRequestException e)
        {
            throw new DashScopeException(DashScopeErrorKind.Network,
                Localization.Loc.L("连不上 DeepSeek，请检查网络。"), e.Message);
        }

        // Logged before the status check, so failed calls are recorded too.
        AutoVoiceover.Core.Diagnostics.Diag.Info("deepseek",
            $"{model} http={(int)status} elapsed={sw.Elapsed.TotalSeconds:0.0}s bytes={text.Length} frames={frames.Count}");

        if (status != HttpStatusCode.OK)
            throw Classify(status, text);

        return ParseReply(text, sw);
    }

    /// <summary>OpenAI chat/completions 响应解析（content/finish_reason/usage）。</summary>
    private static DashScopeClient.Reply ParseReply(string text, System.Diagnostics.Stopwatch sw)
    {
        string? finish;
        string? content;
        DashScopeClient.Usage usage;
        try
        {
            var root = JsonNode.Parse(text)!;
            // If choices is missing, finish and content stay null and the reply is rejected below
            // as BadResponse.
            var choice = root["choices"]?[0];
            finish = (string?)choice?["finish_reason"];
            content = (string?)choice?["message"]?["content"];
            var u = root["usage"];
            // Missing usage fields count as 0, and the third Usage value is always 0 here.
            usage = new DashScopeClient.Usage((int?)u?["prompt_tokens"] ?? 0, (int?)u?["completion_tokens"] ?? 0, 0);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            // Only parse and cast failures land here; the raw body, cut to 600 characters, is kept
            // as detail.
            throw new DashScopeException(DashScopeErrorKind.BadResponse,
                Localization.Loc.L("DeepSeek 返回的内容无法识别，请重试。"), Truncate(text));
        }

        AutoVoiceover.Core.Diagnostics.Diag.Info("deepseek",
            $"usage prompt={usage.PromptTokens} completion={usage.CompletionTokens} finish={finish ?? "-"}");

        // A null finish_reason is accepted; any value other than "stop", such as "length", rejects
        // the reply.
        if (finish is not null and not "stop")
            throw new DashScopeException(DashScopeErrorKind.Truncated,
                Localization.Loc.Lf("模型没有写完就结束了（结束原因：{0}），这次的结果不能用。", finish), Truncate(text));

        if (string.IsNullOrEmpty(content))
            throw new DashScopeException(DashScopeErrorKind.BadResponse,
                Localization.Loc.L("DeepSeek 返回的内容无法识别，请重试。"), Truncate(text));

        return new DashScopeClient.Reply(content, usage, sw.Elapsed, null);
    }

    /// <summary>OpenAI 格式的错误响应解析。复用 DashScopeErrorKind。</summary>
    internal static DashScopeException Classify(HttpStatusCode status, string body)
    {
        var apiMessage = "";
        // Uses error.message when the body is JSON with that field; otherwise apiMessage stays
        // empty.
        try { apiMessage = (string?)JsonNode.Parse(body)?["error"]?["message"] ?? ""; }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { }
        // The logged reason falls back to the raw body when no API message was found.
        var reason = $"HTTP {(int)status}: {Truncate(apiMessage.Length > 0 ? apiMessage : body)}";
        AutoVoiceover.Core.Diagnostics.Diag.Error("deepseek", reason);
        return status switch
        {
            HttpStatusCode.Unauthorized => new DashScopeException(DashScopeErrorKind.InvalidKey,
                Localization.Loc.L("DeepSeek API Key 无效，请到「设置 → API Key」检查。"), reason),
            HttpStatusCode.PaymentRequired => new DashScopeException(DashScopeErrorKind.Arrearage,
                Localization.Loc.L("DeepSeek 账户余额不足，请到 DeepSeek 开放平台充值后再试。"), reason),
            HttpStatusCode.TooManyRequests => new DashScopeException(DashScopeErrorKind.RateLimited,
                Localization.Loc.L("DeepSeek 请求太频繁，请稍后再试。"), reason),
            _ => new DashScopeException(DashScopeErrorKind.Other,
                Localization.Loc.Lf("DeepSeek 请求失败（HTTP {0}）：{1}", (int)status, Truncate(apiMessage, 120)), reason),
        };
    }

    /// <summary>
    /// A 700-character string becomes its first 600 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string s, int max = 600) => s.Length <= max ? s : s[..max] + "…";

    /// <summary>
    /// Seconds only feeds the label text; JpegPath must name a readable file.
    /// </summary>
    public sealed record Frame(double Seconds, string JpegPath);
}
