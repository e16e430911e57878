using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AutoVoiceover.Core.Diagnostics;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Narration;

/// <summary>
/// Shared by the DashScope and DeepSeek clients, so callers handle failures from both the same way.
/// </summary>
public enum DashScopeErrorKind
{
    MissingKey,
    InvalidKey,
    Arrearage,
    RateLimited,
    Timeout,
    Network,
    BadResponse,
    Truncated,
    Other,
}

/// <summary>
/// DashScope (阿里云百炼) through its OpenAI-compatible chat/completions. The key is read at each call,
/// so a key changed in settings applies without a restart.
/// </summary>
public sealed class DashScopeClient
{
    public const string DefaultEndpoint = "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions";

    private readonly Func<string> keyProvider;
    private readonly HttpClient http;

    public DashScopeClient(Func<string> apiKey, HttpMessageHandler? handler = null)
    {
        keyProvider = apiKey;
        // The client-level timeout is disabled because each call enforces its own timeout through
        // a linked token. A fixed client timeout would cut off long requests regardless of the
        // per-call value.
        http = new HttpClient(handler ?? new HttpClientHandler()) { Timeout = Timeout.InfiniteTimeSpan };
        Endpoint = DefaultEndpoint;
    }

    public string Endpoint { get; init; }

    /// <summary>A model's answer. <see cref="Stream"/> is set for a streamed answer.</summary>
    public sealed record Reply(string Content, Usage Usage, TimeSpan Elapsed, DashScopeStreamInfo? Stream = null);

    public sealed record Usage(int PromptTokens, int CompletionTokens, int VideoTokens);

    /// <summary>A local video clip plus a text prompt; the model samples it at <paramref name="fps"/>.</summary>
    public async Task<Reply> ChatWithVideoAsync(
        string model, string videoPath, double fps, string prompt, TimeSpan timeout, CancellationToken ct)
    {
        // The whole clip is read into memory and base64-encoded, which grows it by about 4/3: a 30
        // MB clip becomes a body of roughly 40 MB.
        var content = new JsonArray
        {
            new JsonObject
            {
                ["type"] = "video_url",
                ["video_url"] = new JsonObject
                {
                    ["url"] = "data:video/mp4;base64," + Convert.ToBase64String(await File.ReadAllBytesAsync(videoPath, ct)),
                },
                ["fps"] = fps,
            },
            new JsonObject { ["type"] = "text", ["text"] = prompt },
        };
        return await ChatAsync(model, content, timeout, ct);
    }

    /// <summary>One non-streamed request that asks for a JSON answer (the scene sheet).</summary>
    private async Task<Reply> ChatAsync(string model, JsonArray content, TimeSpan timeout, CancellationToken ct)
    {
        var body = Body(model, content);
        body["response_format"] = new JsonObject { ["type"] = "json_object" };
        using var req = Request(body);
        using var timeoutCts = new CancellationTokenSource(timeout);
        // Either the caller's token or the per-call timeout aborts the request, and the catch
        // below tells them apart.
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
            // Cancellation that did not come from the caller's token can only be the timeout. A
            // caller cancel propagates as OperationCanceledException.
            throw TimeoutError(timeout);
        }
        catch (HttpRequestException e)
        {
            throw NetworkError(e);
        }
        Diag.Info("dashscope", $"{model} http={(int)status} elapsed={sw.Elapsed.TotalSeconds:0.0}s bytes={text.Length}");
        // Error bodies are classified before any attempt to read choices from them.
        if (status != HttpStatusCode.OK) throw Classify(status, text);

        string? finish, answer;
        Usage usage;
        try
        {
            var root = JsonNode.Parse(text)!;
            var choice = FirstChoice(root);
            finish = (string?)choice?["finish_reason"];
            answer = (string?)choice?["message"]?["content"];
            usage = ParseUsage(root["usage"]);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            // InvalidOperationException covers a node of the wrong kind for its cast, such as a
            // content value that is not a string.
            throw BadResponse(text);
        }
        // A missing finish_reason is accepted. Any other value, such as "length", fails even when
        // content arrived, because a partial JSON answer cannot be used.
        if (finish is not null and not "stop") throw Truncated(finish, text);
        if (string.IsNullOrEmpty(answer)) throw BadResponse(text);
        return new Reply(answer, usage, sw.Elapsed);
    }

    /// <summary>
    /// A streamed text chat. On cancel it throws <see cref="DashScopeStreamCanceledException"/> with
    /// what had arrived; a failure after output arrived carries the stream, since that output is billed.
    /// </summary>
    public async Task<Reply> ChatStreamAsync(string model, string prompt, TimeSpan timeout, CancellationToken ct)
    {
        var body = Body(model, new JsonArray { new JsonObject { ["type"] = "text", ["text"] = prompt } });
        body["stream"] = true;
        // include_usage makes the server send a final chunk with token counts and no choices.
        body["stream_options"] = new JsonObject { ["include_usage"] = true };
        using var req = Request(body);
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        var sw = Stopwatch.StartNew();
        var sb = new StringBuilder();
        int chunks = 0;
        TimeSpan? first = null;
        string? finish = null, requestId = null;
        var usage = new Usage(0, 0, 0);
        // Snapshots what has arrived so far. Every failure path attaches it, so output that was
        // already billed is not lost.
        DashScopeStreamInfo Info() => new(sb.ToString(), sb.Length > 0, chunks, sw.Elapsed, first, finish, requestId);
        try
        {
            // ResponseHeadersRead returns once headers arrive, so chunks are read as they stream
            // instead of after the whole body is buffered.
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, linked.Token);
            if (resp.StatusCode != HttpStatusCode.OK)
                throw Classify(resp.StatusCode, await resp.Content.ReadAsStringAsync(linked.Token));
            using var reader = new StreamReader(await resp.Content.ReadAsStreamAsync(linked.Token), Encoding.UTF8);
            while (await reader.ReadLineAsync(linked.Token) is { } line)
            {
                // Server-sent events: blank separators and non-data lines are skipped. "data:" is
                // five characters, and Trim drops the optional space after it.
                if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                var data = line[5..].Trim();
                // A stream that closes without "[DONE]" also ends the loop, when ReadLineAsync
                // returns null.
                if (data == "[DONE]") break;
                JsonNode chunk;
                try { chunk = JsonNode.Parse(data)!; }
                catch (JsonException) { throw WithStream(BadResponse(data), Info()); }
                // An error object can arrive inside a 200 stream, so it is classified with status
                // OK.
                if (chunk["error"] is JsonObject) throw WithStream(Classify(HttpStatusCode.OK, data), Info());
                chunks++;
                requestId ??= (string?)chunk["id"];
                if (chunk["usage"] is JsonObject u) usage = ParseUsage(u);
                var choice = FirstChoice(chunk); // the closing usage chunk has none
                // Keeps the last non-null finish_reason, because the closing usage chunk carries
                // none.
                finish = (string?)choice?["finish_reason"] ?? finish;
                if ((string?)choice?["delta"]?["content"] is { Length: > 0 } piece)
                {
                    first ??= sw.Elapsed;
                    sb.Append(piece);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancel is told apart by the caller's token. This catch must stay before the
            // general one below, which reports every other cancellation as a timeout.
            throw new DashScopeStreamCanceledException(Info(), ct);
        }
        catch (OperationCanceledException)
        {
            throw WithStream(TimeoutError(timeout), Info());
        }
        catch (Exception e) when (e is HttpRequestException or IOException)
        {
            // IOException covers a connection dropped in the middle of reading the body.
            throw WithStream(NetworkError(e), Info());
        }
        var info = Info();
        Diag.Info("dashscope", $"{model} {info.Describe()} usage prompt={usage.PromptTokens} completion={usage.CompletionTokens}");
        if (finish is not null and not "stop") throw WithStream(Truncated(finish, info.Content), info);
        // Even a clean "stop" with no text counts as a bad response.
        if (sb.Length == 0) throw WithStream(BadResponse(""), info);
        return new Reply(info.Content, usage, sw.Elapsed, info);
    }

    /// <summary>
    /// The JSON in a model's text: a fenced block, or the outermost object or array with prose around
    /// it. Throws <see cref="JsonException"/> when there is none.
    /// </summary>
    public static JsonNode ExtractJson(string text)
    {
        // "Here:\n```json\n{\"a\":1}\n```" gives {"a":1}. The fence's language tag is skipped
        // because the body starts after the first newline. Without a closing fence the whole text
        // is searched. The span runs from the first '{' or '[' to the last matching closer, so a
        // stray brace in trailing prose makes Parse throw JsonException.
        var s = text.Trim();
        var fence = s.IndexOf("```", StringComparison.Ordinal);
        if (fence >= 0)
        {
            var bodyStart = s.IndexOf('\n', fence);
            var close = bodyStart < 0 ? -1 : s.IndexOf("```", bodyStart, StringComparison.Ordinal);
            if (close > bodyStart) s = s[(bodyStart + 1)..close].Trim();
        }
        var start = s.IndexOfAny(['{', '[']);
        if (start < 0) throw new JsonException("no JSON in the model's answer");
        var end = s.LastIndexOf(s[start] == '{' ? '}' : ']');
        if (end < start) throw new JsonException("unterminated JSON in the model's answer");
        return JsonNode.Parse(s[start..(end + 1)]) ?? throw new JsonException("null JSON in the model's answer");
    }

    private static JsonObject Body(string model, JsonArray content) => new()
    {
        ["model"] = model,
        ["messages"] = new JsonArray { new JsonObject { ["role"] = "user", ["content"] = content } },
    };

    private HttpRequestMessage Request(JsonObject body)
    {
        // The key is read and trimmed on every request. An empty key throws before anything is
        // sent.
        var key = keyProvider().Trim();
        if (key.Length == 0)
            throw new DashScopeException(DashScopeErrorKind.MissingKey,
                Loc.L("还没有填写阿里云百炼 API Key，请到「设置 → API Key」填写。"));
        var req = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        return req;
    }

    private static JsonNode? FirstChoice(JsonNode node) =>
        node["choices"] is JsonArray { Count: > 0 } choices ? choices[0] : null;

    private static DashScopeException WithStream(DashScopeException e, DashScopeStreamInfo stream) =>
        new(e.Kind, e.Message, e.Detail) { Stream = stream };

    private static Usage ParseUsage(JsonNode? u) =>
        new((int?)u?["prompt_tokens"] ?? 0, (int?)u?["completion_tokens"] ?? 0,
            (int?)u?["prompt_tokens_details"]?["video_tokens"] ?? 0);

    private static DashScopeException TimeoutError(TimeSpan timeout) => new(DashScopeErrorKind.Timeout,
        Loc.Lf("阿里云百炼 {0} 秒内没有回应，请稍后重试。", (int)timeout.TotalSeconds));

    private static DashScopeException NetworkError(Exception e) => new(DashScopeErrorKind.Network,
        Loc.L("连不上阿里云百炼，请检查网络。"), e.Message);

    private static DashScopeException BadResponse(string text) => new(DashScopeErrorKind.BadResponse,
        Loc.L("阿里云百炼返回的内容无法识别，请重试。"), Truncate(text));

    private static DashScopeException Truncated(string finish, string text) => new(DashScopeErrorKind.Truncated,
        Loc.Lf("模型没有写完就结束了（结束原因：{0}），这次的结果不能用。", finish), Truncate(text));

    /// <summary>An error answer (OpenAI shape, DashScope's codes) as a typed exception.</summary>
    internal static DashScopeException Classify(HttpStatusCode status, string body)
    {
        string code = "", apiMessage = "";
        try
        {
            // The body may not be JSON at all; then code and message stay empty and the status
            // alone decides.
            var error = JsonNode.Parse(body)?["error"];
            code = (string?)error?["code"] ?? "";
            apiMessage = (string?)error?["message"] ?? "";
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { }
        // The detailed reason is logged and kept as Detail, apart from the localized user message.
        var reason = $"HTTP {(int)status} {code}: {Truncate(apiMessage.Length > 0 ? apiMessage : body)}";
        Diag.Error("dashscope", reason);
        // Order matters: key, then billing, then rate limits, then content inspection. Each test
        // accepts either the status code or DashScope's error code.
        if (code is "invalid_api_key" or "InvalidApiKey" || status == HttpStatusCode.Unauthorized)
            return new(DashScopeErrorKind.InvalidKey, Loc.L("阿里云百炼 API Key 无效，请到「设置 → API Key」检查。"), reason);
        if (code is "Arrearage" or "AllocationQuota.FreeTierOnly" || status == HttpStatusCode.PaymentRequired)
            return new(DashScopeErrorKind.Arrearage,
                Loc.L("阿里云账号欠费或免费额度已用完，请到阿里云控制台充值后再试。"), reason);
        if (status == HttpStatusCode.TooManyRequests || code.StartsWith("Throttling", StringComparison.Ordinal)
            || code == "limit_requests")
            return new(DashScopeErrorKind.RateLimited, Loc.L("阿里云百炼请求太频繁，请稍后再试。"), reason);
        if (code == "data_inspection_failed" || code == "DataInspectionFailed")
            return new(DashScopeErrorKind.Other, Loc.L("内容没有通过阿里云的内容审核。"), reason);
        // User-facing text is capped at 120 characters; Detail keeps up to 600.
        return new(DashScopeErrorKind.Other,
            Loc.Lf("阿里云百炼请求失败（HTTP {0}）：{1}", (int)status, Truncate(apiMessage.Length > 0 ? apiMessage : code, 120)), reason);
    }

    /// <summary>
    /// Adds an ellipsis only when cut: 601 characters become 600 plus "…".
    /// </summary>
    private static string Truncate(string s, int max = 600) => s.Length <= max ? s : s[..max] + "…";
}
