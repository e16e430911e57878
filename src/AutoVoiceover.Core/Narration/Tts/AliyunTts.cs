/*
 * Synthesizes speech through a cloud TTS endpoint. Prepare turns a narration tone into either a
 * bracketed tag in the text or a separate style instruction, and CacheKey hashes everything that
 * shapes the audio. SynthesizeAsync posts the request, reads a result URL from the reply,
 * downloads the MP3 and writes it through a temporary file. SendAsync adds the key, applies a
 * 90-second limit and converts transport errors, while Classify maps service error codes to
 * TtsErrorKind values with localized messages. The voice catalogue is read once from an embedded
 * JSON resource.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AutoVoiceover.Core.Diagnostics;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Narration.Tts;

/// <summary>
/// 阿里云百炼的语音合成（qwen-audio-3.1-tts-flash）。
/// </summary>
public sealed class AliyunTts : ITtsProvider
{
    public const string Api = "https://dashscope.aliyuncs.com/api/v1/services/audio/tts/SpeechSynthesizer";
    public const string Model = "qwen-audio-3.1-tts-flash";
    public const int SampleRate = 44_100;
    public const string DefaultVoiceId = "longyan_v3.1";
    public const string PreviewText = "大家好，欢迎来到我的频道，今天带你去一个特别的地方。";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(90);

    private readonly HttpClient http;
    private readonly Func<string> apiKey;

    public AliyunTts(Func<string> apiKey, HttpMessageHandler? handler = null)
    {
        this.apiKey = apiKey;
        // The client itself never times out, because SendAsync enforces its own limit through a
        // linked token. This lets a timeout be told apart from the caller cancelling.
        http = new HttpClient(handler ?? new HttpClientHandler())
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };
        BaseUrl = Api;
    }

    private sealed record VoiceRow(
        string Id, string Name, string Gender, string Language, string Desc);

    /// <summary>
    /// The resource is parsed on first access to Voices. With Lazy's default mode, a missing or
    /// empty resource exception is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<TtsVoice>> voices = new(LoadVoices);

    public static IReadOnlyList<TtsVoice> Voices => voices.Value;

    /// <summary>
    /// A new list is built on each access. First throws if any of these four ids is absent from the
    /// resource.
    /// </summary>
    public static IReadOnlyList<TtsVoice> Presets => new[]
        {
            DefaultVoiceId, "xieshurou_v3.1", "longshu_v3.1", "longze_v3.1",
        }
        .Select(id => Voices.First(v => v.Id == id))
        .ToList();

    private static IReadOnlyList<TtsVoice> LoadVoices()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
            "AutoVoiceover.Core.Narration.Tts.AliyunVoices.json")
            ?? throw new InvalidOperationException("AliyunVoices.json resource missing");
        // CamelCase naming matches keys such as id and gender, and comments in the JSON are
        // skipped. A null result only comes from a literal null document.
        var rows = JsonSerializer.Deserialize<List<VoiceRow>>(stream, new JsonSerializerOptions
                  { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, ReadCommentHandling = JsonCommentHandling.Skip })
              ?? throw new InvalidOperationException("AliyunVoices.json empty");
        // TtsVoice takes Language before Gender, so the row fields are passed in a different order
        // than VoiceRow declares them. The preview URL stays empty.
        return rows.Select(r => new TtsVoice(r.Id, r.Name, r.Language, r.Gender, r.Desc, "", "aliyun", "aliyun"))
                   .ToList();
    }

    public string Id => "aliyun";
    public string ModelId => Model;
    public string BaseUrl { get; init; }

    /// <summary>
    /// Tag tones change the text and leave the instruction empty, while Calm and Happy keep the
    /// text and supply an instruction. Any other tone passes the text through with no instruction.
    /// </summary>
    public TtsRequest Prepare(string text, NarrationTone tone) => tone switch
    {
        NarrationTone.Excited => new TtsRequest("[excited]" + text, ""),
        NarrationTone.Curious => new TtsRequest("[curious]" + text, ""),
        NarrationTone.Whisper => new TtsRequest("[whispers]" + text, ""),
        NarrationTone.Sighs => new TtsRequest("[sighing]" + text, ""),
        NarrationTone.Laughs => new TtsRequest("[laughing]" + text, ""),
        NarrationTone.Calm => new TtsRequest(text, "用舒缓、平静的语气说"),
        NarrationTone.Happy => new TtsRequest(text, "用开心、轻快的语气说"),
        _ => new TtsRequest(text, ""),
    };

    public string CacheKey(string voiceId, TtsRequest request)
    {
        // Fields are joined with newlines and hashed with SHA-256. Only the first 24 of the 64 hex
        // characters are kept, lowercased. A different tone changes either Text or Instruction, so
        // it yields a different key.
        var raw = $"{Id}\n{Model}\n{voiceId}\n{request.Text}\n{request.Instruction}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..24].ToLowerInvariant();
    }

    public async Task SynthesizeAsync(
        TtsRequest request, string voiceId, string outputPath, CancellationToken ct)
    {
        var input = new JsonObject
        {
            ["text"] = request.Text,
            ["voice"] = voiceId,
            ["format"] = "mp3",
            ["sample_rate"] = SampleRate,
        };
        // An empty instruction is left out of the request entirely, not sent as an empty string.
        if (request.Instruction.Length > 0)
            input["instruction"] = request.Instruction;
        var body = new JsonObject
        {
            ["model"] = Model,
            ["input"] = input,
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        // The POST returns only JSON pointing at the audio, so a second request below fetches the
        // file itself.
        var json = Encoding.UTF8.GetString(await SendAsync(req, withKey: true, ct));
        string? audioUrl;
        // Unparsable JSON is treated the same as a missing URL. The error keeps up to 400
        // characters of the reply as detail.
        try { audioUrl = (string?)JsonNode.Parse(json)?["output"]?["audio"]?["url"]; }
        catch (JsonException) { audioUrl = null; }
        if (string.IsNullOrEmpty(audioUrl))
            throw new TtsException(TtsErrorKind.Other,
                Loc.L("阿里云百炼返回的内容无法识别，请重试。"),
                json[..Math.Min(400, json.Length)]);
        // 结果地址是 http 时换成 https 再下载。
        if (audioUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            audioUrl = "https://" + audioUrl[7..];

        // 结果地址带签名，下载时不带 Authorization 头
        using var get = new HttpRequestMessage(HttpMethod.Get, audioUrl);
        var bytes = await SendAsync(get, withKey: false, ct);
        // Any download under 1000 bytes is rejected as empty audio rather than written out.
        if (bytes.Length < 1000)
            throw new TtsException(TtsErrorKind.Other,
                Loc.L("阿里云百炼返回的音频是空的，请重试。"), $"bytes={bytes.Length}");

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        // Writing to .tmp and then moving over the target means outputPath holds either nothing or
        // a full file. PreviewAsync relies on this, because it treats an existing file as
        // finished.
        var tmp = outputPath + ".tmp";
        await File.WriteAllBytesAsync(tmp, bytes, ct);
        File.Move(tmp, outputPath, overwrite: true);
    }

    public async Task<string> PreviewAsync(string voiceId, string dir, CancellationToken ct)
    {
        var request = new TtsRequest(PreviewText, "");
        var path = Path.Combine(dir, CacheKey(voiceId, request) + ".mp3");
        // Previews are cached by CacheKey, so each voice is synthesized once per folder.
        // SynthesizeAsync creates the folder if needed.
        if (!File.Exists(path))
            await SynthesizeAsync(request, voiceId, path, ct);
        return path;
    }

    private async Task<byte[]> SendAsync(HttpRequestMessage req, bool withKey, CancellationToken ct)
    {
        if (withKey)
        {
            // The key delegate is read on every keyed request, so a changed setting applies
            // without a new instance. A blank key fails before any network call.
            var key = apiKey().Trim();
            if (key.Length == 0)
                throw new TtsException(TtsErrorKind.MissingKey,
                    Loc.L("还没有填写阿里云百炼 API Key，请到「设置 → API Key」填写。"), "");
            req.Headers.Add("Authorization", "Bearer " + key);
        }
        // The 90-second limit covers both the response and the body read.
        using var timeoutCts = new CancellationTokenSource(Timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        try
        {
            using var resp = await http.SendAsync(req, linked.Token);
            var bytes = await resp.Content.ReadAsByteArrayAsync(linked.Token);
            if (resp.StatusCode == HttpStatusCode.OK) return bytes;
            // Download failures get a generic message, since their body is not service JSON. Only
            // keyed requests go through Classify.
            if (!withKey)
                throw new TtsException(TtsErrorKind.Other,
                    Loc.Lf("下载阿里云百炼的配音失败（HTTP {0}），请重试。", (int)resp.StatusCode),
                    $"download HTTP {(int)resp.StatusCode}");
            throw Classify(resp.StatusCode, Encoding.UTF8.GetString(bytes));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter only turns cancellation that came from the internal timer into a timeout.
            // A caller's cancellation propagates unchanged, and TtsExceptions thrown above pass
            // through both catches.
            throw new TtsException(TtsErrorKind.Timeout,
                Loc.L("阿里云百炼语音合成长时间没有回应，请稍后重试。"), "");
        }
        catch (HttpRequestException ex)
        {
            throw new TtsException(TtsErrorKind.Network,
                Loc.L("连不上阿里云百炼，请检查网络。"), ex.Message);
        }
    }

    /// <summary>
    /// The code and message are read from the JSON body. An empty or unparsable body leaves both
    /// empty, so only the status checks can match. Code checks come first: a 401 whose code is
    /// Arrearage becomes QuotaExceeded, not InvalidKey. Every call logs the detail.
    /// </summary>
    internal static TtsException Classify(HttpStatusCode status, string body)
    {
        string code = "", message = "";
        try
        {
            var node = JsonNode.Parse(body);
            code = (string?)node?["code"] ?? "";
            message = (string?)node?["message"] ?? "";
        }
        catch (JsonException) { }
        var detail = $"HTTP {(int)status} {code}: {(message.Length > 0 ? message : body[..Math.Min(400, body.Length)])}";
        Diag.Error("aliyun-tts", detail);
        if (code == "Arrearage" || code == "isv.OUT_OF_SERVICE")
            return new TtsException(TtsErrorKind.QuotaExceeded,
                Loc.L("阿里云账号欠费，配音暂时不能用。请到阿里云控制台「费用」页面结清欠费或充值后再试。"), detail);
        if (code == "AllocationQuota.FreeTierOnly")
            return new TtsException(TtsErrorKind.QuotaExceeded,
                Loc.L("这个模型的阿里云百炼免费额度用完了（账号开着「免费额度用完即停」）。请到百炼控制台关掉这个开关、确认账户有余额后再试。"), detail);
        if (code == "InvalidApiKey" || status == HttpStatusCode.Unauthorized)
            return new TtsException(TtsErrorKind.InvalidKey,
                Loc.L("阿里云百炼 API Key 无效，请到「设置 → API Key」检查。"), detail);
        if (status == HttpStatusCode.Forbidden)
            return new TtsException(TtsErrorKind.InvalidKey,
                Loc.L("这个阿里云百炼 API Key 没有语音合成的权限，请到百炼控制台检查。"), detail);
        // Any code starting with Throttling counts as rate limiting, whatever the HTTP status.
        if (status == HttpStatusCode.TooManyRequests || code.StartsWith("Throttling", StringComparison.Ordinal))
            return new TtsException(TtsErrorKind.RateLimited,
                Loc.L("阿里云百炼请求太频繁，请稍后再试。"), detail);
        if (code == "DataInspectionFailed")
            return new TtsException(TtsErrorKind.Other,
                Loc.L("这句话没通过阿里云的内容审核，请改一下文字再配。"), detail);
        // The fallback shows the service message, or the code when no message was parsed.
        return new TtsException(TtsErrorKind.Other,
            Loc.Lf("阿里云百炼语音合成失败（HTTP {0}）：{1}", (int)status, message.Length > 0 ? message : code), detail);
    }
}
