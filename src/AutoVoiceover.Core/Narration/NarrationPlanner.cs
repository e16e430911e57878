namespace AutoVoiceover.Core.Narration;

/// <summary>
/// Deterministic plan: pick enough non-overlapping windows, then size each request to its window.
/// </summary>
public static class NarrationPlanner
{
    public const double NearSeconds = 15;
    public const int NearPenalty = 12;

    public const double FillRatio = 0.6;

    /// <summary>
    /// Typical natural length of one spoken line; <see cref="EstimatedSpeech"/> never credits a
    /// window with more than this.
    /// </summary>
    public const double TypicalLineSeconds = 4.0;

    public const double LeadIn = 0.3;
    public const double TailOver = 0.3;

    public const double GapBeforeNext = 0.2;
    public const double SpeechMargin = 0.2;
    public const double MinWindowSeconds = 2.5;
    public const double MinSpeechToAvoid = 0.6;

    /// <summary>How long we budget for the spoken line inside a window.</summary>
    public static double EstimatedSpeech(double windowSeconds) => Math.Min(windowSeconds * FillRatio, TypicalLineSeconds);

    /// <summary>How much of the video the user asked us to write narration for.</summary>
    public static double TargetRatio(NarrationDensity d) => d switch
    {
        NarrationDensity.Higher => 0.55,
        NarrationDensity.Medium => 0.40,
        NarrationDensity.Lower => 0.25,
        _ => 0.12,
    };

    public static string DisplayName(NarrationDensity d) => d switch
    {
        NarrationDensity.Higher => Localization.Loc.L("较高"),
        NarrationDensity.Medium => Localization.Loc.L("适中"),
        NarrationDensity.Lower => Localization.Loc.L("偏低"),
        _ => Localization.Loc.L("最低"),
    };

    private static readonly HashSet<string> InfoTags = new() { "地名", "价格", "动作转折" };

    public static IReadOnlyList<NarrationWindow> Plan(SceneSheet sheet, NarrationDensity density)
    {
        var blocks = sheet.Blocks;
        var avoid = sheet.Speech
            .Where(s => s.Keep && s.Duration >= MinSpeechToAvoid)
            .OrderBy(s => s.Start)
            .ToList();

        // Each window starts LeadIn after its block and runs TailOver past the block's end, capped
        // at the video's end, then is moved clear of speech.
        var solo = blocks.Select((b, i) => Window(b.Start + LeadIn, Math.Min(b.End + TailOver, sheet.DurationSeconds), avoid)).ToList();

        // Rank by importance, then by place, price and action-turn tags; nearby blocks pay a penalty.
        var order = new List<int>();
        // Windows shorter than MinWindowSeconds never enter the ranking.
        var eligible = Enumerable.Range(0, blocks.Count)
            .Where(i => solo[i] is { } w && w.end - w.start >= MinWindowSeconds)
            .ToList();
        while (eligible.Count > 0)
        {
            // The key is recomputed each round, since the nearby penalty depends on the blocks
            // already ranked. Tuples compare importance first, then info tags, then the earlier
            // start.
            int best = eligible.MaxBy(i => RankKey(blocks, i, order));
            order.Add(best);
            eligible.Remove(best);
        }

        var target = TargetRatio(density) * sheet.DurationSeconds;
        var chosen = new List<int>();
        double coverage = 0;
        foreach (int candidate in order)
        {
            if (coverage >= target) break;                  // fill-when-safe: stop once we have enough
            // For example, a 5 s window is credited min(3, 4) = 3 s, and a 10 s window is credited
            // 4 s.
            double want = EstimatedSpeech(solo[candidate]!.Value.end - solo[candidate]!.Value.start);
            // Never step systematically *past* the target: keep whichever side of it lands closer.
            if (chosen.Count > 0 && Math.Abs(coverage + want - target) > Math.Abs(coverage - target)) break;
            chosen.Add(candidate);
            coverage += want;
        }
        // A target smaller than any block still has to pick something to write.
        if (chosen.Count == 0 && order.Count > 0) chosen.Add(order[0]);
        // Back into block index order for neighbour trimming.
        chosen.Sort();

        // Neighbours: the next *chosen* block's start must not overlap this window's tail.
        var windows = new List<NarrationWindow>();
        for (int n = 0; n < chosen.Count; n++)
        {
            int idx = chosen[n];
            var (start, baseEnd) = solo[idx]!.Value;
            double end = baseEnd;
            if (n + 1 < chosen.Count) end = Math.Min(end, solo[chosen[n + 1]]!.Value.start - GapBeforeNext);
            // A window trimmed below MinWindowSeconds is dropped, and numbering stays consecutive
            // over the kept windows.
            if (end - start < MinWindowSeconds) continue;
            // Character budget is length × 3.6, at least 6. For example, a 4 s window gives 14.
            int max = Math.Max(6, (int)Math.Floor((end - start) * NarrationSpeech.CharsPerSecond));
            windows.Add(new NarrationWindow(windows.Count + 1, idx, Math.Round(start, 2), Math.Round(end, 2), max, blocks[idx]));
        }
        return windows;
    }

    private static (int importance, int infoTags, double earlier) RankKey(
        IReadOnlyList<SceneBlock> blocks, int i, List<int> chosen)
    {
        var b = blocks[i];
        // Each already ranked block starting within 15 s costs 12 importance.
        int near = chosen.Count(c => Math.Abs(blocks[c].Start - b.Start) < NearSeconds);
        return (b.Importance - NearPenalty * near, b.Tags.Count(InfoTags.Contains), -b.Start);
    }

    /// <summary>
    /// The span from <paramref name="start"/> to <paramref name="limit"/>, pulled around any speech
    /// that would sit inside it. Null when no time is left.
    /// </summary>
    internal static (double start, double end)? Window(double start, double limit, IReadOnlyList<SpeechSegment> avoid)
    {
        // avoid must be sorted by Start, because the break relies on it.
        foreach (var s in avoid)
        {
            if (s.End + SpeechMargin <= start) continue;            // finished far enough before the block
            if (s.Start - SpeechMargin >= limit) break;             // and everything after starts later
            // Speech overlapping the start pushes the start past its end plus the margin. Later
            // speech inside the span ends the window before it.
            if (s.Start - SpeechMargin <= start) start = s.End + SpeechMargin; else { limit = s.Start - SpeechMargin; break; }
        }
        return limit - start > 0 ? (start, limit) : null;
    }
}
