/*
 * Tests the narration writer against a fake HTTP handler that replays DashScope-style server-sent
 * events, choosing each canned answer from the prompt it receives. A prompt that contains 【上一稿】
 * marks a rewrite round, so one handler can serve both the first draft and the fixes. Further
 * tests cover streams that are cut off or cancelled, resuming from a saved draft file, shortening
 * a single line, saving a project script with its SRT export, and the custom style store's file
 * handling.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using AutoVoiceover.Core.Narration;

namespace AutoVoiceover.Core.Tests;

public class WriterTests
{
    /// <summary>
    /// Three 10-second blocks fill the 30 seconds, each with a different tone; the middle block's
    /// Whisper tone is expected to come out as Calm in the finished script.
    /// </summary>
    private static readonly SceneSheet Sheet = new()
    {
        DurationSeconds = 30,
        Blocks =
        [
            new() { Start = 0, End = 10, Scene = "车站站台", Entities = ["京都站"], Importance = 90, Tone = NarrationTone.Excited },
            new() { Start = 10, End = 20, Scene = "寺院正殿", Entities = ["清水寺"], Importance = 80, Tone = NarrationTone.Whisper },
            new() { Start = 20, End = 30, Scene = "茶屋", Entities = ["抹茶"], Importance = 70, Tone = NarrationTone.Calm },
        ],
    };

    private static NarrationStyle Style => NarrationStyles.Get(NarrationStyles.DefaultStyleId);

    private const string Draft = """[{"id":1,"text":"终于到了京都站，人真不少"},{"id":2,"text":"画面里的清水寺安安静静"},{"id":3,"text":"来一杯抹茶歇歇脚"}]""";
    private const string Revision = """[{"id":2,"text":"清水寺里安安静静，说话都轻了"}]""";

    /// <summary>The answer as DashScope streams it: server-sent events of content deltas.</summary>
    private static HttpResponseMessage Stream(string content, string finish = "stop")
    {
        var sb = new StringBuilder();
        void Event(JsonNode node) => sb.Append("data: ").Append(node.ToJsonString()).Append("\n\n");
        // Splits the content into 16-character deltas; for 40 characters the chunks start at 0, 16
        // and 32 and hold 16, 16 and 8 characters, with Math.Min trimming the last one.
        for (var i = 0; i < content.Length; i += 16)
            Event(new JsonObject
            {
                ["id"] = "req-1",
                ["choices"] = new JsonArray(new JsonObject { ["delta"] = new JsonObject { ["content"] = content.Substring(i, Math.Min(16, content.Length - i)) } }),
            });
        // The finish reason travels in its own event with an empty delta; the truncation test
        // passes "length" here.
        Event(new JsonObject { ["id"] = "req-1", ["choices"] = new JsonArray(new JsonObject { ["delta"] = new JsonObject(), ["finish_reason"] = finish }) });
        // A usage-only event with an empty choices array comes after the finish event and before
        // the [DONE] terminator.
        Event(new JsonObject { ["id"] = "req-1", ["choices"] = new JsonArray(), ["usage"] = new JsonObject { ["prompt_tokens"] = 10, ["completion_tokens"] = 5 } });
        sb.Append("data: [DONE]\n\n");
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(sb.ToString(), Encoding.UTF8, "text/event-stream") };
    }

    /// <summary>
    /// Reads the text of the first content part of the first message in the request body.
    /// </summary>
    private static string Prompt(string body) =>
        (string)JsonNode.Parse(body)!["messages"]![0]!["content"]![0]!["text"]!;

    [Fact]
    public async Task Writes_a_line_per_window_then_rewrites_the_line_the_checker_flags()
    {
        // The first request gets Draft, and the rewrite request, whose prompt carries the
        // previous-draft marker, gets Revision.
        var handler = new FakeHandler((_, body) => Stream(Prompt(body).Contains("【上一稿】") ? Revision : Draft));
        // SyncProgress calls reports.Add directly, so the list is complete once the await returns.
        var reports = new List<NarrationWriter.Progress>();
        var writer = new NarrationWriter(new DashScopeClient(() => "k", handler));

        var script = await writer.WriteAsync(Sheet, NarrationDensity.Higher, Style, null, true,
            new SyncProgress<NarrationWriter.Progress>(reports.Add), CancellationToken.None);

        // The lines must match the planner's windows for the same density by id, start and limit.
        var windows = NarrationPlanner.Plan(Sheet, NarrationDensity.Higher);
        Assert.Equal(windows.Select(w => (w.Id, w.Start, w.Limit)), script.Lines.Select(l => (l.Id, l.Start, l.Limit)));
        Assert.Equal(["终于到了京都站，人真不少", "清水寺里安安静静，说话都轻了", "来一杯抹茶歇歇脚"], script.Lines.Select(l => l.Text));
        // The style maps whisper to calm.
        Assert.Equal([NarrationTone.Excited, NarrationTone.Calm, NarrationTone.Calm], script.Lines.Select(l => l.Tone));
        Assert.All(script.Lines, l => Assert.InRange(l.End, l.Start, l.Limit));
        Assert.All(script.Lines, l => Assert.Empty(l.Problems));
        // Exactly two progress reports are expected, in this order.
        Assert.Equal([new(1, 0), new NarrationWriter.Progress(2, 1)], reports);
        Assert.Equal((NarrationStyles.DefaultStyleId, NarrationWriter.Model), (script.StyleId, script.Model));

        var revision = Prompt(handler.Requests[1].Body);
        Assert.Contains("id2：含报幕套话「画面」", revision);
        Assert.DoesNotContain("id1：终于到了京都站，人真不少；", revision);
        Assert.Contains(NarrationStyles.OpeningHookRule, Prompt(handler.Requests[0].Body));
    }

    [Fact]
    public async Task A_stop_in_a_rewrite_round_keeps_the_draft_and_the_next_run_resumes_from_it()
    {
        var draftPath = Path.Combine(TestKit.TempDir(), "draft.json");
        // Draft requests succeed, but every rewrite request gets an HTTP 429 Throttling error.
        var failing = new FakeHandler((_, body) => Prompt(body).Contains("【上一稿】")
            ? TestKit.Json("""{"error":{"code":"Throttling","message":"slow down"}}""", HttpStatusCode.TooManyRequests)
            : Stream(Draft));

        var stop = await Assert.ThrowsAsync<NarrationPartialException>(() =>
            new NarrationWriter(new DashScopeClient(() => "k", failing)) { DraftPath = draftPath }
                .WriteAsync(Sheet, NarrationDensity.Higher, Style, null, false, null, CancellationToken.None));
        // One step finished out of MaxRevisions, so the draft exists even though the rewrite
        // failed.
        Assert.Equal((1, NarrationWriter.MaxRevisions), (stop.Done, stop.Total));
        Assert.Equal(DashScopeErrorKind.RateLimited, Assert.IsType<DashScopeException>(stop.InnerException).Kind);
        // The draft file survives the failure so a later run can start from it.
        Assert.True(File.Exists(draftPath));

        // This handler answers Revision to every request; the single request checked below is a
        // rewrite, which shows the draft came from the file rather than from a new draft call.
        var working = new FakeHandler((_, _) => Stream(Revision));
        var resumed = new NarrationWriter(new DashScopeClient(() => "k", working)) { DraftPath = draftPath };
        var script = await resumed.WriteAsync(Sheet, NarrationDensity.Higher, Style, null, false, null, CancellationToken.None);

        Assert.Contains("【上一稿】", Prompt(working.Requests.Single().Body));
        Assert.Equal("清水寺里安安静静，说话都轻了", script.Lines[1].Text);
        resumed.DeleteDraft();
        Assert.False(File.Exists(draftPath));
    }

    [Fact]
    public async Task A_line_still_breaking_a_rule_after_the_last_round_keeps_its_problem()
    {
        var handler = new FakeHandler((_, _) => Stream(Draft));
        var script = await new NarrationWriter(new DashScopeClient(() => "k", handler))
            .WriteAsync(Sheet, NarrationDensity.Higher, Style, new CustomStyle("我的", "用播音腔", Style.Id), false, null, CancellationToken.None);

        Assert.Equal(1 + NarrationWriter.MaxRevisions, handler.Requests.Count);
        Assert.Contains("含报幕套话「画面」", script.Lines[1].Problems);
        Assert.Equal("我的", script.CustomStyleName);
        Assert.Contains("用播音腔", Prompt(handler.Requests[0].Body));
    }

    [Fact]
    public async Task Shorten_returns_the_shorter_line_or_nothing()
    {
        var line = new NarrationLine { Id = 2, Start = 10.3, Limit = 12, Text = "清水寺里安安静静，说话都轻了", Tone = NarrationTone.Calm, BlockIndex = 1 };
        var answer = """[{"id":2,"text":"清水寺很安静"}]""";
        var handler = new FakeHandler((_, _) => Stream(answer));
        var writer = new NarrationWriter(new DashScopeClient(() => "k", handler));

        // The prompt must carry the 8-character limit and the block's scene, and must leave out
        // the opening hook rule.
        Assert.Equal("清水寺很安静", await writer.ShortenAsync(line, Sheet.Blocks[1], Style, null, true, 8, CancellationToken.None));
        var prompt = Prompt(handler.Requests[0].Body);
        Assert.Contains("不超过 8 字", prompt);
        Assert.Contains("寺院正殿", prompt);
        Assert.DoesNotContain(NarrationStyles.OpeningHookRule, prompt);

        // With a limit of 4, the six-character answer 清水寺很安静 is too long, so the result is an
        // empty string.
        Assert.Equal("", await writer.ShortenAsync(line, null, Style, null, false, 4, CancellationToken.None));
        // The handler lambda captures answer, so this reassignment changes the next response to
        // text that is not JSON, which also yields an empty string.
        answer = "改不了";
        Assert.Equal("", await writer.ShortenAsync(line, null, Style, null, false, 8, CancellationToken.None));
    }

    [Fact]
    public async Task A_cut_off_or_cancelled_stream_reports_what_had_arrived()
    {
        // Finish reason "length" produces Truncated; ReceivedOutput is true because content deltas
        // arrived, and RequestId comes from the events' id field.
        var cut = new DashScopeClient(() => "k", new FakeHandler((_, _) => Stream("[{\"id\":1,\"text\":\"终于", "length")));
        var ex = await Assert.ThrowsAsync<DashScopeException>(() => cut.ChatStreamAsync("m", "p", TimeSpan.FromSeconds(5), CancellationToken.None));
        Assert.Equal(DashScopeErrorKind.Truncated, ex.Kind);
        Assert.True(ex.Stream!.ReceivedOutput);
        Assert.Equal("req-1", ex.Stream.RequestId);

        using var cts = new CancellationTokenSource();
        // The token is cancelled before the response is returned, so the cancellation exception
        // reports that no output was received.
        var slow = new DashScopeClient(() => "k", new FakeHandler((_, _) => { cts.Cancel(); return Stream(Draft); }));
        var cancelled = await Assert.ThrowsAsync<DashScopeStreamCanceledException>(() => slow.ChatStreamAsync("m", "p", TimeSpan.FromSeconds(5), cts.Token));
        Assert.False(cancelled.Stream.ReceivedOutput);
    }

    [Fact]
    public void Edited_lines_are_saved_with_the_project_and_its_srt_leaves_out_an_emptied_line()
    {
        var video = Path.Combine(TestKit.TempDir(), "clip.mp4");
        // Three bytes are enough for a video path that exists on disk.
        File.WriteAllBytes(video, [1, 2, 3]);
        var project = NarrationProject.Open(TestKit.TempDir(), video);
        var script = new NarrationScript
        {
            StyleId = NarrationStyles.DefaultStyleId,
            Lines =
            [
                new() { Id = 1, Start = 0.5, End = 2.25, Text = "终于到了京都站" },
                new() { Id = 2, Start = 4, End = 6, Text = "画面里的清水寺" },
                new() { Id = 3, Start = 3661.2, End = 3661.4, Text = "来一杯抹茶" },
            ],
        };
        project.SaveScript(script);

        // The user empties line 2 and rewrites line 3; the grid saves the whole script again.
        project.SaveScript(script with { Lines = [script.Lines[0], script.Lines[1] with { Text = "" }, script.Lines[2] with { Text = "歇歇脚" }] });

        // Reopening from the parent of WorkDir loads the script from disk rather than from the
        // instance that saved it.
        var loaded = NarrationProject.Open(Path.GetDirectoryName(project.WorkDir)!, video).LoadScript()!;
        Assert.Equal([(1, "终于到了京都站"), (2, ""), (3, "歇歇脚")], loaded.Lines.Select(l => (l.Id, l.Text)));
        // The emptied line is left out and the remaining cues are numbered 1 and 2, with CRLF line
        // endings and a blank line after each cue; 3661.2 s becomes 01:01:01,200, while the end is
        // written as 01:01:01,700, later than the stored 3661.4.
        Assert.Equal("1\r\n00:00:00,500 --> 00:00:02,250\r\n终于到了京都站\r\n\r\n" +
                     "2\r\n01:01:01,200 --> 01:01:01,700\r\n歇歇脚\r\n\r\n", File.ReadAllText(project.SrtPath));
    }

    [Fact]
    public void Custom_styles_are_saved_replaced_by_name_and_deleted()
    {
        // The path sits inside a styles folder that does not exist yet.
        var store = new CustomStyleStore(Path.Combine(TestKit.TempDir(), "styles", "custom.json"));
        store.Save(new CustomStyle("美食", "多讲味道", "travel-companion"));
        store.Save(new CustomStyle("夜景", "慢一点", "travel-companion"));
        // Saving under an existing name replaces that entry, so only 美食 with its latest
        // instruction remains after 夜景 is deleted.
        store.Save(new CustomStyle("美食", "多讲口感", "travel-companion"));
        store.Delete("夜景");

        Assert.Equal([new CustomStyle("美食", "多讲口感", "travel-companion")], store.Load());

        // A file that can't be read is left as it is, not overwritten by the next save or delete.
        var path = Path.Combine(TestKit.TempDir(), "custom.json");
        // Truncated JSON that cannot be parsed.
        File.WriteAllText(path, "[{\"name\":\"美食\"");
        var broken = new CustomStyleStore(path);
        // Load gives an empty list, while Save and Delete throw instead of writing, and the file
        // keeps its exact contents.
        Assert.Empty(broken.Load());
        Assert.Throws<NarrationException>(() => broken.Save(new CustomStyle("夜景", "慢一点", "travel-companion")));
        Assert.Throws<NarrationException>(() => broken.Delete("美食"));
        Assert.Equal("[{\"name\":\"美食\"", File.ReadAllText(path));
    }
}
