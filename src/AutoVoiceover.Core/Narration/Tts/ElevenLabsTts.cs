using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using AutoVoiceover.Core.Diagnostics;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Narration.Tts;

/// <summary>
/// ElevenLabs Text to Speech with the model in <see cref="ModelId"/>.
///
/// Two things make this different from every other provider here:
///
/// 1. Emotion markers are inline: <c>[crying] ... [laughing] ...</c>. The text has to be rebuilt with them
///    before it is sent (see <see cref="NarrationTones.ElevenLabsTag"/>). There is no style parameter.
///
/// 2. The voice catalogue is split in two and the split decides what can be used: voices in <c>/v2/voices</c>
///    belong to this account and work; voices from <c>/v1/shared-voices</c> (the public library) come back
///    402 payment_required on the free tier even though they show up in search results.
/// </summary>
public sealed class ElevenLabsTts : ITtsProvider
{
    public const string Api = "https://api.elevenlabs.io";

    public const string ModelId = "eleven_v4";
    public const string OutputFormat = "mp3_44100_128";

    public const string DefaultVoiceId = "1AKkSX7KMPHIWuz76m0n";   // Tiffy - narration style, speaks Chinese

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(90);

    private readonly HttpClient http;
    private readonly Func<string> apiKey;

    public ElevenLabsTts(Func<string> apiKey, HttpMessageHandler? handler = null)
    {
        this.apiKey = apiKey;
        http = new HttpClient(handler ?? new HttpClientHandler())
        {
            // Per-attempt cap rather than an overall cap: each request gets its own timeout in SendAsync.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };
        BaseUrl = Api;
    }

    public string Id => "elevenlabs";
    string ITtsProvider.ModelId => ModelId;

    public string BaseUrl { get; init; }

    // -- synthesis --------------------------------------------------------------------------------

    public TtsRequest Prepare(string text, NarrationTone tone)
    {
        string tag = NarrationTones.ElevenLabsTag(tone);
        // Tones with an empty tag send the text unchanged, so they share cache entries with plain
        // text.
        string spoken = tag.Length > 0 ? tag + " " + text : text;
        return new TtsRequest(Text: spoken, Instruction: "");
    }

    public Task SynthesizeAsync(TtsRequest request, string voiceId, string outputPath,
        CancellationToken ct)
    {
        return SynthesizeAsync(request.Text, voiceId, outputPath, ct);
    }

    string ITtsProvider.CacheKey(string voiceId, TtsRequest request)
        => CacheKey(voiceId, request.Text);

    public async Task SynthesizeAsync(string text, string voiceId, string outputPath, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["text"] = text,
            ["model_id"] = ModelId,
            ["voice_settings"] = new JsonObject
            {
                ["stability"] = 0.50,
                ["similarity_boost"] = 0.75,
                ["style"] = 0.0,
                ["use_speaker_boost"] = true,
            },
        };

        using var req = new HttpRequestMessage(
            HttpMethod.Post, $"{BaseUrl}/v1/text-to-speech/{Uri.EscapeDataString(voiceId)}?output_format={OutputFormat}");
        req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        byte[] audio = await SendAsync(req, ct).ConfigureAwait(false);
        // Bodies under 1000 bytes with status 200 are treated as empty audio, not written out.
        if (audio.Length < 1000)
        {
            throw new TtsException(TtsErrorKind.Other, Loc.L("ElevenLabs 返回的音频是空的，请重试。"),
                $"bytes={audio.Length}");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        // A temp file and then a move, so an interrupted write never leaves a partial MP3 under
        // outputPath.
        string tmp = outputPath + ".tmp";
        await File.WriteAllBytesAsync(tmp, audio, ct).ConfigureAwait(false);
        File.Move(tmp, outputPath, overwrite: true);
    }

    // -- voices ------------------------------------------------------------------------------------

    /// <summary>Voices that belong to this account. These are the only ones that work over the API.</summary>
    public async Task<IReadOnlyList<TtsVoice>> MyVoicesAsync(CancellationToken ct)
    {
        var result = new List<TtsVoice>();
        string? next = null;
        // At most 20 pages of 100, so 2000 voices. Paging also stops when has_more is not true or
        // the token is missing.
        for (int page = 0; page < 20; page++)
        {
            string url = BaseUrl + "/v2/voices?page_size=100" + (next is null ? "" : "&next_page_token=" + Uri.EscapeDataString(next));
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            JsonNode root = JsonNode.Parse(await SendAsync(req, ct).ConfigureAwait(false))!;
            var voices = (root["voices"] as JsonArray) ?? [];
            result.AddRange(voices.OfType<JsonObject>().Select(v => ToVoice(v, source: "mine")));
            next = (string?)root["next_page_token"];
            if ((bool?)root["has_more"] != true || next is null) break;
        }
        return result;
    }

    /// <summary>
    /// Searching the whole shared library. Whether a voice here works depends on the account's subscription,
    /// so the rows are the same shape as <see cref="MyVoicesAsync"/> but the failure happens at synthesis time -
    /// we filter what we can and report the permission error precisely when it happens.
    /// </summary>
    public async Task<LibraryPage> SearchLibraryAsync(LibraryQuery f, int page, CancellationToken ct)
    {
        // An empty Sort falls back to "trending". The filters below are added only when non-empty,
        // with values URL-escaped.
        var parts = new List<string>
        {
            "page_size=30",
            "page=" + page,
            "sort=" + Uri.EscapeDataString(f.Sort.Length > 0 ? f.Sort : "trending"),
        };
        Add("search", f.Search);
        Add("language", f.Language);
        Add("accent", f.Accent);
        Add("gender", f.Gender);
        Add("age", f.Age);
        Add("use_cases", f.UseCase);
        Add("descriptives", f.Descriptive);
        Add("category", f.Category);

        using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/v1/shared-voices?" + string.Join("&", parts));
        JsonNode root = JsonNode.Parse(await SendAsync(req, ct).ConfigureAwait(false))!;
        var voices = ((root["voices"] as JsonArray) ?? []).OfType<JsonObject>().Select(v => ToVoice(v, "library"));
        return new LibraryPage(voices.ToList(), (bool?)root["has_more"] == true);

        void Add(string name, string value)
        {
            if (value.Length > 0) parts.Add(name + "=" + Uri.EscapeDataString(value));
        }
    }

    /// <summary>The preset voices (Tiffy / Nkate), hard-coded.</summary>
    public static IReadOnlyList<TtsVoice> Presets { get; } =
    [
        new TtsVoice(
            "1AKkSX7KMPHIWuz76m0n", "Tiffy", "zh", "female",
            "台湾双语旁白，自信",
            "https://storage.googleapis.com/eleven-public-prod/database/workspace/d3e5c2466cec4438b7e6883f83cd1e67/voices/1AKkSX7KMPHIWuz76m0n/fidyWYIInrx9ciWWNXJg.mp3",
            "preset", "elevenlabs"),
        new TtsVoice(
            "gbp2mNTPHGYHGc4diGyL", "Nkate", "zh", "female",
            "中文女声",
            "https://storage.googleapis.com/eleven-public-prod/database/workspace/9f9f6d34fca64effa979323d7df335e8/voices/gbp2mNTPHGYHGc4diGyL/303e6813-c2a8-411c-ac7d-67e9a1bac295.mp3",
            "preset", "elevenlabs"),
    ];

    public sealed record LibraryQuery(
        string Search = "", string Language = "", string Accent = "", string Gender = "", string Age = "",
        string UseCase = "", string Descriptive = "", string Category = "", string Sort = "trending");

    public sealed record LibraryPage(IReadOnlyList<TtsVoice> Voices, bool HasMore);

    private static TtsVoice ToVoice(JsonObject v, string source)
    {
        var labels = v["labels"] as JsonObject;
        // The voice's own field wins over the same key in labels. A key missing from both gives
        // "".
        string Get(string k) => (string?)v[k] ?? (string?)labels?[k] ?? "";
        string tags = string.Join(" · ",
            new[] { Get("use_case"), Get("descriptive"), Get("accent") }.Where(s => s.Length > 0));
        return new TtsVoice(
            Id: (string?)v["voice_id"] ?? "",
            Name: Get("name"),
            Language: Get("language"),
            Gender: Get("gender"),
            Description: tags,
            PreviewUrl: (string?)v["preview_url"] ?? "",
            Source: source,
            Provider: "elevenlabs");
    }

    // -- HTTP --------------------------------------------------------------------------------------

    private async Task<byte[]> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // The key is read on every request, so a key changed in settings applies at once. It is
        // rejected as missing before any network call.
        string key = apiKey().Trim();
        if (key.Length == 0)
        {
            throw new TtsException(TtsErrorKind.MissingKey,
                Loc.L("还没有填写 ElevenLabs API Key，请到「设置 → API Key」填写。"), "");
        }
        // Headers go on this request message, which is sent only once.
        req.Headers.Add("xi-api-key", key);   // not the bearer scheme

        // The 90 s covers both sending and reading the whole body.
        using var timeoutCts = new CancellationTokenSource(Timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        try
        {
            using HttpResponseMessage resp = await http.SendAsync(req, linked.Token).ConfigureAwait(false);
            // The body is read before the status check so error bodies reach Classify.
            byte[] bytes = await resp.Content.ReadAsByteArrayAsync(linked.Token).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.OK)
            {
                return bytes;
            }
            throw Classify(resp.StatusCode, Encoding.UTF8.GetString(bytes));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TtsException(TtsErrorKind.Timeout,
                Loc.L("ElevenLabs 长时间没有回应，请稍后重试。"), "");
        }
        catch (HttpRequestException e)
        {
            throw new TtsException(TtsErrorKind.Network,
                Loc.L("连不上 ElevenLabs，请检查网络。"), e.Message);
        }
    }

    /// <summary>
    /// Turns an error body into a typed <see cref="TtsException"/>.
    ///
    /// <c>402 You should subscribe to access library voices.</c>: a library voice that is blocked over the API
    /// on the free tier, even when it is listed as free.
    /// </summary>
    internal static TtsException Classify(HttpStatusCode status, string body)
    {
        string code = "", msg = "";
        try
        {
            // detail may be an object carrying status or code and message, or a plain string.
            JsonNode? detail = JsonNode.Parse(body)?["detail"];
            if (detail is JsonObject o)
            {
                code = (string?)o["status"] ?? (string?)o["code"] ?? "";
                msg = (string?)o["message"] ?? "";
            }
            else if (detail is JsonValue v && v.TryGetValue<string>(out string? s))
            {
                msg = s;
            }
        }
        catch (System.Text.Json.JsonException) { /* not every error body is JSON (proxy pages, gateway errors) */ }

        // With no message, the first 400 characters of the raw body stand in for it.
        string technical = $"HTTP {(int)status} {code}: {(msg.Length > 0 ? msg : body[..Math.Min(400, body.Length)])}";
        // A failed batch needs the transport/permission reason in the log.
        Diag.Error("elevenlabs", technical);

        // This must come before the general 402 test below, or a library-voice refusal would be
        // reported as lack of credits.
        if (status == HttpStatusCode.PaymentRequired
            && msg.Contains("library voice", StringComparison.OrdinalIgnoreCase))
        {
            return new TtsException(TtsErrorKind.VoiceUnavailable,
                Loc.L("ElevenLabs 免费账号不能通过 API 使用音色库里的声音。请升级 ElevenLabs 付费套餐，或换成「我的音色」里的声音，或把配音服务换成阿里百炼。"),
                technical);
        }
        if (code is "quota_exceeded" or "insufficient_credits" || status == HttpStatusCode.PaymentRequired)
        {
            return new TtsException(TtsErrorKind.QuotaExceeded,
                Loc.L("ElevenLabs 额度不足，请到 ElevenLabs 后台充值或升级套餐后再试。"), technical);
        }
        // The code is checked before the status, so invalid_api_key is caught under any status.
        if (code is "invalid_api_key" || status == HttpStatusCode.Unauthorized)
        {
            return new TtsException(TtsErrorKind.InvalidKey,
                Loc.L("ElevenLabs API Key 无效，请到「设置 → API Key」检查。"), technical);
        }
        if (code is "voice_not_found" or "voice_access_denied"
            || status is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            return new TtsException(TtsErrorKind.VoiceUnavailable,
                Loc.L("这个声音用不了（可能需要付费套餐，或已被作者下架），请换一个声音。"), technical);
        }
        if (status == HttpStatusCode.TooManyRequests)
        {
            return new TtsException(TtsErrorKind.RateLimited,
                Loc.L("ElevenLabs 请求太频繁或同时合成太多，请稍后再试。"), technical);
        }
        return new TtsException(TtsErrorKind.Other,
            Loc.Lf("ElevenLabs 请求失败（HTTP {0}）：{1}", (int)status, msg.Length > 0 ? msg : code), technical);
    }

    // -- cache -------------------------------------------------------------------------------------

    /// <summary>Text + voice + model. The model is in the key so a change of model is not served stale audio.</summary>
    public static string CacheKey(string voiceId, string taggedText)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{ModelId}\n{voiceId}\n{taggedText}")))[..24]
            .ToLowerInvariant();
}
