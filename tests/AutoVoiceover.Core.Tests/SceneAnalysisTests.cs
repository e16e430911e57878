/*
 * Tests scene analysis. SceneAnalyzer sends a generated clip and its transcribed speech to a
 * vision model and turns the model's JSON reply into a scene sheet. The model is reached through
 * DashScope, DeepSeek (as timed frames) or Gemini (as inline video), and every HTTP call goes to a
 * FakeHandler that records requests and returns canned replies. The tests check how overlapping
 * blocks, unknown tones and kept speech are normalised. They also check how chunk answers and
 * sheets are cached under the work directory and reused, and how a malformed answer is retried
 * while an invalid key stops the run. The remaining tests check how DashScope errors are sorted by
 * HTTP status, error code and finish reason.
 */
using System.Net;
using System.Text.Json.Nodes;
using AutoVoiceover.Core.Narration;

namespace AutoVoiceover.Core.Tests;

public class SceneAnalysisTests
{
    /// <summary>
    /// The JSON sits after some prose inside a json code fence, so the parser has to find it. The
    /// two blocks overlap (1.2 to 1.5 s), the second block's tone is not a known tone, and
    /// keep_speech refers to speech segments by their zero-based number.
    /// </summary>
    private const string Sheet = """
        这是结果：
        ```json
        {"blocks":[{"start":0,"end":1.5,"scene":"车站站台","visible_text":["京都站"],"entities":["京都站"],"importance":95,"tags":["地名"],"background":"","tone":"excited"},
                   {"start":1.2,"end":3,"scene":"列车进站","visible_text":[],"entities":[],"importance":50,"tags":["过渡"],"background":"","tone":"shouting"}],
         "keep_speech":[1]}
        ```
        """;

    /// <summary>
    /// Builds a chat-completion reply. A finish reason of "length" stands for an answer that was
    /// cut off.
    /// </summary>
    private static HttpResponseMessage Completion(string content, string finish = "stop") => TestKit.Json(new JsonObject
    {
        ["choices"] = new JsonArray(new JsonObject
        {
            ["finish_reason"] = finish,
            ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content },
        }),
        ["usage"] = new JsonObject { ["prompt_tokens"] = 900, ["completion_tokens"] = 80 },
    }.ToJsonString());

    /// <summary>
    /// The third segment lies at 5–6 s, outside the 3 s clips used here.
    /// </summary>
    private static readonly SpeechSegment[] Speech =
        [new(0.2, 0.8, "哇到了"), new(1.0, 1.4, "嗯"), new(5, 6, "片外")];

    [Fact]
    public async Task Qwen_describes_the_video_into_a_scene_sheet_and_the_chunk_is_cached()
    {
        var dir = TestKit.TempDir();
        var video = TestKit.MakeVideo(dir, seconds: 3);
        // Every request gets the same sheet.
        var handler = new FakeHandler((_, _) => Completion(Sheet));
        var analyzer = new SceneAnalyzer(new DashScopeClient(() => "sk-test", handler), TestKit.Ffmpeg);
        var reports = new List<SceneAnalyzer.Progress>();

        // SyncProgress records reports during the call, so the last one can be checked as soon as
        // the call returns.
        var sheet = await analyzer.AnalyzeAsync(video, 3, "fp", Speech, dir, new SyncProgress<SceneAnalyzer.Progress>(reports.Add), CancellationToken.None);

        // The overlap is resolved by ending the first block at the second block's start: 1.5
        // becomes 1.2.
        Assert.Equal([(0.0, 1.2), (1.2, 3.0)], sheet.Blocks.Select(b => (b.Start, b.End)));
        // The unknown "shouting" falls back to Neutral.
        Assert.Equal([NarrationTone.Excited, NarrationTone.Neutral], sheet.Blocks.Select(b => b.Tone));
        // Only segment #1 is marked to keep; the segment outside the clip is not kept either.
        Assert.Equal([false, true, false], sheet.Speech.Select(s => s.Keep));
        // A 3 s clip makes a single chunk, so progress ends at 1 of 1.
        Assert.Equal(new SceneAnalyzer.Progress(1, 1), reports[^1]);

        var request = JsonNode.Parse(handler.Requests.Single().Body)!;
        Assert.Equal("Bearer sk-test", handler.Requests[0].Request.Headers.Authorization!.ToString());
        var content = request["messages"]![0]!["content"]!.AsArray();
        // The clip goes inline as a base64 data URL in the first content part.
        Assert.StartsWith("data:video/mp4;base64,", (string)content[0]!["video_url"]!["url"]!);
        // The prompt lists speech as a zero-based number followed by start and end times with one
        // decimal.
        Assert.Contains("#1 [1.0-1.4] 嗯", (string)content[1]!["text"]!);

        // A second run reads the chunk cache and the sheet cache instead of asking again.
        await analyzer.AnalyzeAsync(video, 3, "fp", Speech, dir, null, CancellationToken.None);
        // The second run sends no request, because it is served from the cache.
        Assert.Single(handler.Requests);
        // LoadCache finds the sheet by the fingerprint passed to AnalyzeAsync and returns null for
        // any other fingerprint.
        Assert.Equal(sheet.Blocks.Select(b => (b.Start, b.Scene)), analyzer.LoadCache(dir, "fp")!.Blocks.Select(b => (b.Start, b.Scene)));
        Assert.Null(analyzer.LoadCache(dir, "other-video"));

        // Another model does not reuse the first model's chunk answers.
        var other = new SceneAnalyzer(new DashScopeClient(() => "sk-test", handler), TestKit.Ffmpeg) { Model = "qwen-other" };
        await other.AnalyzeAsync(video, 3, "fp", Speech, dir, null, CancellationToken.None);
        // The analyzer with the other model sent a new request carrying that model's name.
        Assert.Equal("qwen-other", (string)JsonNode.Parse(handler.Requests[^1].Body)!["model"]!);
    }

    [Fact]
    public async Task DeepSeek_gets_timed_frames_of_the_clip()
    {
        var dir = TestKit.TempDir();
        var video = TestKit.MakeVideo(dir, seconds: 3);
        var handler = new FakeHandler((_, _) => Completion(Sheet));
        var vision = new DeepSeekVision(new DeepSeekClient(() => "ds-key", handler), TestKit.Ffmpeg);

        // This run has no speech, so the prompt lists none.
        var sheet = await new SceneAnalyzer(vision, TestKit.Ffmpeg).AnalyzeAsync(video, 3, "fp", [], dir, null, CancellationToken.None);

        Assert.Equal(2, sheet.Blocks.Count);
        var content = JsonNode.Parse(handler.Requests.Single().Body)!["messages"]![0]!["content"]!.AsArray();
        Assert.StartsWith("下面的图片是同一段视频", (string)content[0]!["text"]!);
        // The number of frames is checked as a range, not an exact count.
        Assert.InRange(content.Count(c => (string?)c!["type"] == "image_url"), 1, 3);
        // The cached sheet's file name includes the provider's name.
        Assert.True(File.Exists(Path.Combine(dir, "scenes-deepseek.json")));
    }

    [Fact]
    public async Task Gemini_describes_the_video_inline_into_a_scene_sheet()
    {
        var dir = TestKit.TempDir();
        var video = TestKit.MakeVideo(dir, seconds: 3);
        // Builds a reply in the Gemini generateContent shape, with the sheet as the text of the
        // single part.
        var handler = new FakeHandler((_, _) => TestKit.Json(new JsonObject
        {
            ["candidates"] = new JsonArray(new JsonObject
            {
                ["finishReason"] = "STOP",
                ["content"] = new JsonObject { ["role"] = "model", ["parts"] = new JsonArray(new JsonObject { ["text"] = Sheet }) },
            }),
            ["usageMetadata"] = new JsonObject { ["promptTokenCount"] = 900, ["candidatesTokenCount"] = 80 },
        }.ToJsonString()));
        var vision = new GeminiVision(new GeminiClient(() => "g-key", handler));

        var sheet = await new SceneAnalyzer(vision, TestKit.Ffmpeg).AnalyzeAsync(video, 3, "fp", Speech, dir, null, CancellationToken.None);

        Assert.Equal([(0.0, 1.2), (1.2, 3.0)], sheet.Blocks.Select(b => (b.Start, b.End)));
        var (request, body) = handler.Requests.Single();
        // Gemini takes its key in the x-goog-api-key header, not in Authorization.
        Assert.Equal("g-key", request.Headers.GetValues("x-goog-api-key").Single());
        // The model name is part of the request path.
        Assert.EndsWith("/gemini-3.8-flash:generateContent", request.RequestUri!.AbsolutePath);
        var parts = JsonNode.Parse(body)!["contents"]![0]!["parts"]!.AsArray();
        Assert.Equal("video/mp4", (string)parts[0]!["inlineData"]!["mimeType"]!);
        Assert.Contains("#1 [1.0-1.4] 嗯", (string)parts[1]!["text"]!);
        Assert.True(File.Exists(Path.Combine(dir, "scenes-gemini.json")));

        // A null key fails before any call is made, and the Gemini client reports it with the
        // DashScope exception type.
        var missing = await Assert.ThrowsAsync<DashScopeException>(() => new GeminiClient(() => null, handler)
            .ChatWithVideoAsync("m", video, 1, "p", TimeSpan.FromSeconds(5), CancellationToken.None));
        Assert.Equal(DashScopeErrorKind.MissingKey, missing.Kind);
    }

    [Fact]
    public async Task Analysis_retries_a_malformed_answer_but_stops_at_once_on_an_invalid_key()
    {
        var dir = TestKit.TempDir();
        var video = TestKit.MakeVideo(dir, seconds: 2);
        var calls = 0;
        // The first answer holds no JSON; every later answer returns the sheet.
        var flaky = new FakeHandler((_, _) => ++calls == 1 ? Completion("抱歉，没看清") : Completion(Sheet));
        var sheet = await new SceneAnalyzer(new DashScopeClient(() => "k", flaky), TestKit.Ffmpeg)
            .AnalyzeAsync(video, 2, "fp", [], dir, null, CancellationToken.None);
        // A malformed answer leads to exactly one retry.
        Assert.Equal(2, calls);
        Assert.NotEmpty(sheet.Blocks);

        // A 401 with invalid_api_key must not be retried. The new fingerprint and fresh directory
        // make sure the cache cannot answer in its place.
        var refused = new FakeHandler((_, _) => TestKit.Json("""{"error":{"code":"invalid_api_key","message":"Incorrect API key"}}""", HttpStatusCode.Unauthorized));
        var ex = await Assert.ThrowsAsync<NarrationPartialException>(() => new SceneAnalyzer(new DashScopeClient(() => "k", refused), TestKit.Ffmpeg)
            .AnalyzeAsync(video, 2, "fp2", [], TestKit.TempDir(), null, CancellationToken.None));
        // The partial exception reports that 0 of 1 chunks were finished and wraps the client's
        // error.
        Assert.Equal((0, 1), (ex.Done, ex.Total));
        Assert.Equal(DashScopeErrorKind.InvalidKey, Assert.IsType<DashScopeException>(ex.InnerException).Kind);
        Assert.Single(refused.Requests);
    }

    [Theory]
    [InlineData(HttpStatusCode.BadRequest, """{"error":{"code":"Arrearage","message":"Access denied"}}""", DashScopeErrorKind.Arrearage)]
    [InlineData(HttpStatusCode.TooManyRequests, "{}", DashScopeErrorKind.RateLimited)]
    [InlineData(HttpStatusCode.InternalServerError, "<html>", DashScopeErrorKind.Other)]
    public async Task DashScope_errors_are_classified_by_status_and_code(HttpStatusCode status, string body, DashScopeErrorKind kind)
    {
        var clip = Path.Combine(TestKit.TempDir(), "c.mp4");
        // Three arbitrary bytes are enough as the clip, because the error comes from the faked
        // HTTP reply.
        File.WriteAllBytes(clip, [0, 1, 2]);
        var client = new DashScopeClient(() => "k", new FakeHandler((_, _) => TestKit.Json(body, status)));
        var ex = await Assert.ThrowsAsync<DashScopeException>(() =>
            client.ChatWithVideoAsync("m", clip, 1, "p", TimeSpan.FromSeconds(5), CancellationToken.None));
        Assert.Equal(kind, ex.Kind);
        // The detail names the HTTP status, even when the body is not JSON.
        Assert.Contains($"HTTP {(int)status}", ex.Detail);
    }

    [Fact]
    public async Task DashScope_refuses_a_missing_key_and_a_cut_off_answer()
    {
        var clip = Path.Combine(TestKit.TempDir(), "c.mp4");
        File.WriteAllBytes(clip, [0]);
        var handler = new FakeHandler((_, _) => Completion("{\"blocks\":[", "length"));
        // A key made only of whitespace counts as missing, and no request goes out.
        var missing = await Assert.ThrowsAsync<DashScopeException>(() => new DashScopeClient(() => " ", handler)
            .ChatWithVideoAsync("m", clip, 1, "p", TimeSpan.FromSeconds(5), CancellationToken.None));
        Assert.Equal(DashScopeErrorKind.MissingKey, missing.Kind);
        Assert.Empty(handler.Requests);

        var cut = await Assert.ThrowsAsync<DashScopeException>(() => new DashScopeClient(() => "k", handler)
            .ChatWithVideoAsync("m", clip, 1, "p", TimeSpan.FromSeconds(5), CancellationToken.None));
        // A finish reason of "length" is reported as Truncated.
        Assert.Equal(DashScopeErrorKind.Truncated, cut.Kind);
    }
}

/// <summary>Reports on the calling thread, so a test sees every report before the call returns.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Calls the action directly, where Progress&lt;T&gt; would post it to the captured
    /// synchronization context.
    /// </summary>
    public void Report(T value) => report(value);
}
