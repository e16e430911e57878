/*
 * Turns a scene sheet into a narration script by planning speaking windows, composing one prompt
 * from them, getting a first draft from the chat model, then rechecking and asking for rewrites of
 * only the ids with hard issues. The draft's state is the prompt, the count of revisions done and
 * the texts by id. It is saved after each round and reloaded only when its stored prompt equals
 * the new one, so a resume needs the same sheet, density, style and hook. ShortenAsync builds the
 * same kind of prompt for a single window.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AutoVoiceover.Core.Diagnostics;

namespace AutoVoiceover.Core.Narration;

/// <summary>
/// Writes the narration script with the DashScope LLM: one line per planned window, checked by
/// <see cref="NarrationChecker"/>, with rewrite rounds for the lines that break a hard rule. The draft
/// is saved after every round so that a stopped run resumes where it stopped.
/// </summary>
public sealed class NarrationWriter(DashScopeClient client)
{
    public const string Model = "qwen3.8-plus";

    /// <summary>Rewrite rounds after the first draft; what still breaks a rule after them stays flagged.</summary>
    public const int MaxRevisions = 3;

    private static readonly TimeSpan CallTimeout = TimeSpan.FromMinutes(5);

    /// <summary>Where the draft is kept between rounds; null keeps none.</summary>
    public string? DraftPath { get; init; }

    /// <summary>Round 1 is the first draft; round n is revision n-1, with the count of problems it fixes.</summary>
    public sealed record Progress(int Round, int Problems);

    public async Task<NarrationScript> WriteAsync(SceneSheet sheet, NarrationDensity density, NarrationStyle style,
        CustomStyle? custom, bool openingHook, IProgress<Progress>? progress, CancellationToken ct)
    {
        var windows = NarrationPlanner.Plan(sheet, density);
        var prompt = NarrationStyles.ComposePrompt(style, custom?.Prompt ?? "", openingHook, windows, sheet.DurationSeconds);
        var script = new NarrationScript
        {
            StyleId = style.Id,
            CustomStyleName = custom?.Name,
            Density = density,
            OpeningHook = openingHook,
            Model = Model,
            Prompt = prompt,
        };
        // This returns before any draft is loaded or saved and before any model call.
        if (windows.Count == 0) return script; // no scene leaves room to speak: nothing to ask for

        // A draft saved for a different prompt comes back null, so changing the density, style,
        // custom prompt or hook starts a fresh first draft.
        var draft = LoadDraft(prompt);
        if (draft is null)
        {
            progress?.Report(new Progress(1, 0));
            var first = await client.ChatStreamAsync(Model, prompt, CallTimeout, ct);
            draft = new Draft(prompt, 0, ParseLines(first.Content));
            SaveDraft(draft);
        }
        else
        {
            Diag.Info("writer", $"resuming the draft after revision {draft.Revisions}");
        }

        // Issues are recomputed here even for a resumed draft, since only the texts and the
        // revision count are stored.
        var issues = Check(windows, draft.Texts, sheet.Blocks, style);
        // The loop makes at most MaxRevisions calls in total across resumes: a resumed draft whose
        // Revisions is already 3 skips it and keeps its problems.
        while (issues.Any(i => i.Hard) && draft.Revisions < MaxRevisions)
        {
            var round = draft.Revisions + 1;
            var flagged = issues.Where(i => i.Hard).Select(i => i.Id).ToHashSet();
            // The first revision reports Round 2, as Progress defines. Problems counts every issue
            // on a flagged id, soft ones included.
            progress?.Report(new Progress(round + 1, issues.Count(i => flagged.Contains(i.Id))));
            Dictionary<int, string> rewritten;
            try
            {
                var reply = await client.ChatStreamAsync(Model, RevisionPrompt(prompt, windows, draft.Texts, issues, flagged), CallTimeout, ct);
                rewritten = ParseLines(reply.Content);
            }
            catch (Exception ex) when (ex is DashScopeException or JsonException)
            {
                Diag.Warn("writer", $"revision {round} failed, draft kept: {ex.Message}");
                throw new NarrationPartialException(round, MaxRevisions, ex);
            }
            // The texts are copied so the previous Draft is not changed. Only flagged ids are
            // taken from the reply: other ids the model rewrote are ignored, and flagged ids it
            // left out keep their old text.
            var texts = new Dictionary<int, string>(draft.Texts);
            foreach (var (id, text) in rewritten.Where(r => flagged.Contains(r.Key))) texts[id] = text;
            draft = new Draft(prompt, round, texts);
            SaveDraft(draft);
            issues = Check(windows, draft.Texts, sheet.Blocks, style);
        }

        Diag.Info("writer", $"{windows.Count} lines after {draft.Revisions} revisions, {issues.Count} problems left");
        var lines = windows.Select(w =>
        {
            // A window with no text in the draft becomes an empty line, still carrying its
            // problems.
            var text = draft.Texts.GetValueOrDefault(w.Id, "");
            // End is Start plus the estimated speaking time, capped at Limit. For example, Start
            // 10, an estimate of 4.2 s and Limit 13 give End 13.
            return new NarrationLine
            {
                Id = w.Id,
                Start = w.Start,
                Limit = w.Limit,
                End = Math.Round(Math.Min(w.Start + NarrationSpeech.EstimateSeconds(text), w.Limit), 2),
                Text = text,
                Tone = style.MapTone(w.Block.Tone),
                MaxChars = w.MaxChars,
                BlockIndex = w.BlockIndex,
                Problems = issues.Where(i => i.Id == w.Id).Select(i => i.Message).ToList(),
            };
        }).ToList();
        return script with { Lines = lines };
    }

    /// <summary>
    /// <paramref name="line"/> rewritten to at most <paramref name="maxChars"/> under the same style
    /// rules; "" when nothing usable came back.
    /// </summary>
    public async Task<string> ShortenAsync(NarrationLine line, SceneBlock? canvas, NarrationStyle style,
        string? customPrompt, bool openingHook, int maxChars, CancellationToken ct)
    {
        var block = canvas ?? new SceneBlock { Start = line.Start, End = line.Limit, Tone = line.Tone };
        var window = new NarrationWindow(line.Id, line.BlockIndex, line.Start, line.Limit, maxChars, block);
        var prompt = NarrationStyles.ComposePrompt(style, customPrompt ?? "", openingHook && line.Id == 1, [window], line.Limit)
                     + $"\n【改短】这一句原来写的是「{line.Text}」，读出来太长，放不进时间窗。请改写成不超过 {maxChars} 字，保留它的信息点。";
        // Errors from this call are not caught here and reach the caller; only an unparsable
        // answer becomes "".
        var reply = await client.ChatStreamAsync(Model, prompt, CallTimeout, ct);
        try
        {
            var text = ParseLines(reply.Content).GetValueOrDefault(line.Id, "").Trim();
            // An answer still over maxChars is rejected whole rather than cut.
            return NarrationSpeech.CountChars(text) <= maxChars ? text : "";
        }
        catch (JsonException ex)
        {
            Diag.Warn("writer", $"shorten line {line.Id}: unusable answer: {ex.Message}");
            return "";
        }
    }

    public void DeleteDraft()
    {
        if (DraftPath is not null && File.Exists(DraftPath)) File.Delete(DraftPath);
    }

    private static IReadOnlyList<NarrationChecker.Issue> Check(IReadOnlyList<NarrationWindow> windows,
        IReadOnlyDictionary<int, string> texts, IReadOnlyList<SceneBlock> blocks, NarrationStyle style) =>
        NarrationChecker.Check(windows.Select(w => (w, texts.GetValueOrDefault(w.Id))).ToList(), blocks, style);

    private static string RevisionPrompt(string prompt, IReadOnlyList<NarrationWindow> windows,
        IReadOnlyDictionary<int, string> texts, IReadOnlyList<NarrationChecker.Issue> issues, HashSet<int> flagged)
    {
        var sb = new StringBuilder(prompt).AppendLine().AppendLine("【上一稿】");
        foreach (var w in windows)
            sb.AppendLine(CultureInfo.InvariantCulture, $"id{w.Id}：{texts.GetValueOrDefault(w.Id, "")}");
        sb.AppendLine().AppendLine("【需要修改的句子】");
        foreach (var id in flagged.Order())
            sb.AppendLine(CultureInfo.InvariantCulture, $"id{id}：{string.Join("；", issues.Where(i => i.Id == id).Select(i => i.Message))}");
        sb.AppendLine().Append("只重写上面列出的句子，其他句子不要动。只输出 JSON 数组，每项 {\"id\":序号,\"text\":\"……\"}，不要其他文字。");
        return sb.ToString();
    }

    /// <summary>The model's {"id","text"} items by id. Throws <see cref="JsonException"/> when there are none.</summary>
    private static Dictionary<int, string> ParseLines(string content)
    {
        var node = DashScopeClient.ExtractJson(content);
        // The model may answer with a bare array or with an object; in the latter case the first
        // array-valued property is used.
        var items = node as JsonArray ?? (node as JsonObject)?.Select(p => p.Value).OfType<JsonArray>().FirstOrDefault()
                    ?? throw new JsonException("no line array in the answer");
        var lines = new Dictionary<int, string>();
        foreach (var item in items.OfType<JsonObject>())
        {
            // Items without an integer id or a string text are skipped. A repeated id keeps its
            // last text.
            if (item["id"] is JsonValue id && id.TryGetValue<int>(out var n) && item["text"] is JsonValue t && t.TryGetValue<string>(out var text))
                lines[n] = text.Trim();
        }
        return lines.Count > 0 ? lines : throw new JsonException("no {id, text} item in the answer");
    }

    private sealed record Draft(string Prompt, int Revisions, Dictionary<int, string> Texts);

    /// <summary>The saved draft when it was written for this very prompt (same scenes, plan and style).</summary>
    private Draft? LoadDraft(string prompt)
    {
        try
        {
            if (DraftPath is null || !File.Exists(DraftPath)) return null;
            var draft = JsonSerializer.Deserialize<Draft>(File.ReadAllText(DraftPath), NarrationJson.Options);
            // The whole prompt is compared as text, so any change in the scenes, the plan or the
            // style wording makes the draft unusable.
            return draft?.Prompt == prompt ? draft : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Diag.Warn("writer", "draft unreadable: " + ex.Message);
            return null;
        }
    }

    private void SaveDraft(Draft draft)
    {
        if (DraftPath is null) return;
        // Writing to a temporary file and then moving it means an interrupted write leaves the
        // earlier draft in place.
        var tmp = DraftPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(draft, NarrationJson.Options));
        File.Move(tmp, DraftPath, overwrite: true);
    }
}
