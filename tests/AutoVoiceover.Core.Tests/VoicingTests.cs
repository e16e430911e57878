/*
 * Tests narration voicing and planning. NarrationVoicer sends each line that has text to a TTS
 * provider, saves and measures the returned MP3 with ffmpeg, and sets a tempo so the audio fits
 * its window. Lines that can't fit even at the top tempo are flagged, and the clips are cached so
 * a repeat run sends nothing new. Other tests cover the ElevenLabs voice search and the paging of
 * the user's own voices. They also check how TTS errors are sorted and that a refused line stops
 * the run and reports how far it got. PlannerTests checks how NarrationPlanner chooses windows
 * from a scene sheet around speech that is kept or dropped, and how density changes the number of
 * windows.
 */
using System.Net;
using System.Text.Json.Nodes;
using AutoVoiceover.Core.Narration;
using AutoVoiceover.Core.Narration.Tts;

namespace AutoVoiceover.Core.Tests;

public class VoicingTests
{
    /// <summary>
    /// Lazy makes ffmpeg run at most once per length, and only in tests that use that length.
    /// </summary>
    private static readonly Lazy<byte[]> OneSecond = new(() => TestKit.MakeMp3(1.0));
    private static readonly Lazy<byte[]> FourSeconds = new(() => TestKit.MakeMp3(4.0));

    /// <summary>
    /// Reads the top-level text field that the ElevenLabs request body carries.
    /// </summary>
    private static string Text(string body) => (string)JsonNode.Parse(body)!["text"]!;

    private static NarrationLine[] Lines() =>
    [
        new() { Id = 1, Start = 1, Limit = 4, Text = "这里是京都站", Tone = NarrationTone.Calm },
        new() { Id = 2, Start = 5, Limit = 7, Text = "列车进站了，赶紧上车吧", Tone = NarrationTone.Excited },
        new() { Id = 3, Start = 8, Limit = 9, Text = "" },
    ];

    [Fact]
    public async Task ElevenLabs_voices_lines_into_timed_clips_and_a_second_run_reuses_them()
    {
        var dir = TestKit.TempDir();
        // The line containing "赶紧" gets four seconds of audio; every other line gets one second.
        var handler = new FakeHandler((req, body) => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(Text(body).Contains("赶紧") ? FourSeconds.Value : OneSecond.Value),
        });
        var voicer = new NarrationVoicer(new ElevenLabsTts(() => "xi-key", handler), TestKit.Ffmpeg);

        var result = await voicer.VoiceAsync(Lines(), "voice-1", toneAuto: true, dir, null, CancellationToken.None);

        // The empty third line is never sent.
        Assert.Equal(2, handler.Requests.Count);
        // With auto tone, ElevenLabs gets the tone as a bracketed prefix followed by a space.
        Assert.Contains(handler.Requests, r => JsonNode.Parse(r.Body)!["text"]!.ToString() == "[excited] 列车进站了，赶紧上车吧");
        Assert.Equal("xi-key", handler.Requests[0].Request.Headers.GetValues("xi-api-key").Single());
        var (first, second) = (result.Lines[0], result.Lines[1]);
        // One second of audio in a three-second window needs no speed-up.
        Assert.Equal(1.0, first.Tempo);
        Assert.InRange(first.AudioSeconds, 0.8, 1.1);
        // Four seconds into a two-second window: sped up only to the cap, and flagged.
        Assert.Equal(NarrationVoicer.MaxTempo, second.Tempo);
        Assert.Contains(NarrationVoicer.TooLongProblem, result.UpdatedLines[1].Problems);
        // The line's end becomes its start plus the measured audio: 1 + 1 ≈ 2 s.
        Assert.InRange(result.UpdatedLines[0].End, 1.8, 2.1);
        // An empty line gets no problems.
        Assert.Empty(result.UpdatedLines[2].Problems);

        var again = await voicer.VoiceAsync(Lines(), "voice-1", toneAuto: true, dir, null, CancellationToken.None);
        Assert.Equal(2, handler.Requests.Count);
        // The repeat run sent no request and returned the same cached files.
        Assert.Equal(result.Lines.Select(l => l.AudioPath), again.Lines.Select(l => l.AudioPath));

        // Without auto tone the lines are other requests.
        await voicer.VoiceAsync(Lines(), "voice-1", toneAuto: false, dir, null, CancellationToken.None);
        // Turning auto tone off changes the text sent, so both lines are new requests.
        Assert.Equal(4, handler.Requests.Count);
    }

    [Fact]
    public async Task Voice_picker_searches_the_library_by_page_and_lists_my_voices_across_pages()
    {
        // The shared library answers with one page. The user's own voices come in two pages linked
        // by next_page_token.
        var handler = new FakeHandler((req, _) => TestKit.Json(req.RequestUri!.AbsolutePath == "/v1/shared-voices"
            ? """{"voices":[{"voice_id":"lib-1","name":"Lin","language":"zh","gender":"female","use_case":"narrative_story","accent":"taiwanese","preview_url":"https://p.test/1.mp3"}],"has_more":true}"""
            : req.RequestUri.Query.Contains("next_page_token=t2")
                ? """{"voices":[{"voice_id":"mine-2","name":"Two","labels":{"gender":"male"}}],"has_more":false}"""
                : """{"voices":[{"voice_id":"mine-1","name":"One"}],"has_more":true,"next_page_token":"t2"}"""));
        var tts = new ElevenLabsTts(() => "xi-key", handler);

        var page = await tts.SearchLibraryAsync(new ElevenLabsTts.LibraryQuery("旁白", Language: "zh", Gender: "female"), 2, CancellationToken.None);
        var mine = await tts.MyVoicesAsync(CancellationToken.None);

        Assert.True(page.HasMore);
        // Use case and accent are joined with " · ", and library voices are marked "library".
        Assert.Equal(new TtsVoice("lib-1", "Lin", "zh", "female", "narrative_story · taiwanese", "https://p.test/1.mp3", "library"), page.Voices.Single());
        // Page 2 of 30 voices, sorted by trending, with the search term URL-encoded and the
        // filters added.
        Assert.Equal("?page_size=30&page=2&sort=trending&search=%E6%97%81%E7%99%BD&language=zh&gender=female", handler.Requests[0].Request.RequestUri!.Query);
        // The gender comes from labels; a voice without labels gets an empty string.
        Assert.Equal([("mine-1", ""), ("mine-2", "male")], mine.Select(v => (v.Id, v.Gender)));
        // One search request plus two requests for the pages of the user's own voices.
        Assert.Equal(3, handler.Requests.Count);
    }

    [Fact]
    public async Task Aliyun_voices_through_the_returned_audio_url_with_tone_instructions()
    {
        var dir = TestKit.TempDir();
        // A POST returns a JSON link to the audio; a GET downloads the MP3 from that link.
        var handler = new FakeHandler((req, body) => req.Method == HttpMethod.Post
            ? TestKit.Json("""{"output":{"audio":{"url":"http://oss.test/a.mp3?sig=1"}}}""")
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(OneSecond.Value) });
        var voicer = new NarrationVoicer(new AliyunTts(() => "ds-key", handler), TestKit.Ffmpeg);

        var result = await voicer.VoiceAsync(Lines(), AliyunTts.DefaultVoiceId, toneAuto: true, dir, null, CancellationToken.None);

        Assert.Equal([1, 2], result.Lines.Select(l => l.Id));
        var posts = handler.Requests.Where(r => r.Request.Method == HttpMethod.Post).Select(r => JsonNode.Parse(r.Body)!["input"]!).ToList();
        // Aliyun gets the tone prefix without a following space.
        Assert.Contains(posts, p => (string)p["text"]! == "[excited]列车进站了，赶紧上车吧");
        var post = handler.Requests.First(r => r.Request.Method == HttpMethod.Post && r.Body.Contains("instruction"));
        // The Calm line is sent with a spoken-style instruction instead of a text prefix.
        Assert.Equal("用舒缓、平静的语气说", (string)JsonNode.Parse(post.Body)!["input"]!["instruction"]!);
        var get = handler.Requests.First(r => r.Request.Method == HttpMethod.Get).Request;
        // The http link from the reply is fetched over https.
        Assert.Equal("https://oss.test/a.mp3?sig=1", get.RequestUri!.ToString());
        // The API key is not sent with the audio download.
        Assert.Null(get.Headers.Authorization);

        await voicer.VoiceAsync(Lines(), AliyunTts.DefaultVoiceId, toneAuto: true, dir, null, CancellationToken.None);
        Assert.Equal(4, handler.Requests.Count); // the second run is served from the cache
    }

    [Fact]
    public async Task A_refused_line_stops_the_run_with_what_was_finished()
    {
        // The line containing "京都" succeeds; every other line gets a 401 carrying quota_exceeded.
        var handler = new FakeHandler((_, body) => Text(body).Contains("京都")
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(OneSecond.Value) }
            : TestKit.Json("""{"detail":{"status":"quota_exceeded","message":"no credits"}}""", HttpStatusCode.Unauthorized));
        var voicer = new NarrationVoicer(new ElevenLabsTts(() => "k", handler), TestKit.Ffmpeg);

        var ex = await Assert.ThrowsAsync<NarrationPartialException>(() =>
            voicer.VoiceAsync(Lines(), "v", true, TestKit.TempDir(), null, CancellationToken.None));

        // One of the two lines with text was finished; the empty line is not counted.
        Assert.Equal((1, 2), (ex.Done, ex.Total));
        // The body's quota status decides the kind, even though the HTTP status is 401.
        Assert.Equal(TtsErrorKind.QuotaExceeded, Assert.IsType<TtsException>(ex.InnerException).Kind);
    }

    [Fact]
    public async Task Tts_errors_are_classified()
    {
        // Synthesizes one short text and returns the kind of the TtsException it must throw.
        async Task<TtsErrorKind> Kind(ITtsProvider tts) => (await Assert.ThrowsAsync<TtsException>(() =>
            tts.SynthesizeAsync(new TtsRequest("你好"), "v", Path.Combine(TestKit.TempDir(), "a.mp3"), CancellationToken.None))).Kind;
        FakeHandler Answer(HttpStatusCode s, string body) => new((_, _) => TestKit.Json(body, s));

        Assert.Equal(TtsErrorKind.MissingKey, await Kind(new ElevenLabsTts(() => "", Answer(HttpStatusCode.OK, ""))));
        // A 402 whose message asks to subscribe for library voices means the voice can't be used.
        Assert.Equal(TtsErrorKind.VoiceUnavailable, await Kind(new ElevenLabsTts(() => "k",
            Answer(HttpStatusCode.PaymentRequired, """{"detail":{"message":"You should subscribe to access library voices"}}"""))));
        Assert.Equal(TtsErrorKind.InvalidKey, await Kind(new ElevenLabsTts(() => "k", Answer(HttpStatusCode.Unauthorized, "{}"))));
        // For Aliyun, the Arrearage code is reported as QuotaExceeded.
        Assert.Equal(TtsErrorKind.QuotaExceeded, await Kind(new AliyunTts(() => "k",
            Answer(HttpStatusCode.BadRequest, """{"code":"Arrearage","message":"owed"}"""))));
        Assert.Equal(TtsErrorKind.RateLimited, await Kind(new AliyunTts(() => "k", Answer(HttpStatusCode.TooManyRequests, "{}"))));
    }
}

public class PlannerTests
{
    /// <summary>
    /// Gives each block a scene name made from its start, so blocks can be told apart.
    /// </summary>
    private static SceneBlock Block(double start, double end, int importance, NarrationTone tone = NarrationTone.Neutral) =>
        new() { Start = start, End = end, Scene = "s" + start, Importance = importance, Tone = tone };

    [Fact]
    public void Windows_steer_around_kept_speech_and_talk_over_dropped_speech()
    {
        // A 30 s sheet with three blocks, speech to keep at 4–6 s and dropped speech at 12–15 s.
        var sheet = new SceneSheet
        {
            DurationSeconds = 30,
            Blocks = [Block(0, 10, 90), Block(10, 20, 80), Block(20, 30, 20)],
            Speech = [new SpeechSegment(4, 6, "保留的原声"), new SpeechSegment(12, 15, "杂音") { Keep = false }],
        };

        var windows = NarrationPlanner.Plan(sheet, NarrationDensity.Higher);

        // Block 0's window stops short of the kept speech at 4 s; block 1's ignores the dropped one.
        Assert.Equal([(0.3, 3.8), (10.3, 20.1)], windows.Select(w => (w.Start, w.Limit)).Take(2));
        // No window may overlap the kept speech.
        Assert.All(windows, w => Assert.DoesNotContain(sheet.Speech.Take(1), s => s.Start < w.Limit && s.End > w.Start));
        // Window ids count from 1 in time order.
        Assert.Equal([1, 2], windows.Take(2).Select(w => w.Id));
        // Window 0 lasts 3.8 − 0.3 = 3.5 s, and 3.5 × 3.6 = 12.6, which floors to 12 characters.
        Assert.Equal((int)Math.Floor(3.5 * 3.6), windows[0].MaxChars);
    }

    [Fact]
    public void Lower_density_picks_fewer_windows_by_importance()
    {
        // Six 10 s blocks with importance 40 + i, except block 4, which has 99.
        var sheet = new SceneSheet
        {
            DurationSeconds = 60,
            Blocks = Enumerable.Range(0, 6).Select(i => Block(i * 10, i * 10 + 10, i == 4 ? 99 : 40 + i)).ToList(),
        };

        var lowest = NarrationPlanner.Plan(sheet, NarrationDensity.Lowest);
        var higher = NarrationPlanner.Plan(sheet, NarrationDensity.Higher);

        // Even the lowest density keeps the most important block.
        Assert.Equal(4, lowest.MaxBy(w => w.Block.Importance)!.BlockIndex);
        Assert.True(higher.Count > lowest.Count);
        // Windows come back sorted by start time.
        Assert.Equal(higher.OrderBy(w => w.Start), higher);
    }
}
