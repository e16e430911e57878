/*
 * Checks generated narration lines against their scene blocks and a style, and returns a list of
 * issues tied to each window's Id. Most are hard failures; only a missing info point is soft. Per
 * line, it checks length, foreign characters, banned phrases, invented smells and spoilers. When
 * the style forbids visible text, it also checks sign reading and sign-as-subject, then the
 * opening shared with the previous line. A final pass over all lines limits each cliché to one
 * line.
 */
using System.Text.RegularExpressions;

namespace AutoVoiceover.Core.Narration;

/// <summary>解说后处理检查：字数、数字/英文/日语、画面词、气味、剧透、念画面字、信息点、重复开头与套话。</summary>
public static partial class NarrationChecker
{
    /// <summary>
    /// Matches ASCII and full-width digits and Latin letters, plus the hiragana-through-katakana
    /// range.
    /// </summary>
    [GeneratedRegex(@"[0-9A-Za-z０-９Ａ-Ｚａ-ｚ\u3040-ヿ]")]
    private static partial Regex ForeignChars();

    [GeneratedRegex(@"[，。！？；、,.!?;…]")]
    private static partial Regex ClauseSplit();

    private static readonly string[] AlwaysBanned = ["画面", "可以看到", "镜头", "画面转入"];
    private static readonly string[] VisibleBanned = ["写着", "指着", "排成", "一排排"];
    private static readonly string[] ReadbackWords =
        ["写着", "指着", "标着", "印着", "挂着", "挂在", "亮着", "牌子", "招牌", "路牌", "上面", "显示", "大字"];
    private static readonly string[] SignNouns =
        ["路牌", "指示牌", "招牌", "牌子", "站牌", "站名", "标牌", "门牌", "告示", "木匾", "匾额", "灯笼"];
    private static readonly string[] SmellWords = ["闻到", "闻起来", "香气", "香味", "飘香", "扑鼻"];
    /// <summary>
    /// Two-character determiners come before the single characters they start with, so "这块" is
    /// stripped whole rather than leaving "块".
    /// </summary>
    private static readonly string[] Determiners = ["这块", "那块", "这个", "那个", "这些", "那些", "一块", "一排", "这", "那"];
    private static readonly string[] Cliches = ["忍不住", "愣了一下", "心一下静", "不由得", "瞬间"];

    public static IReadOnlyList<Issue> Check(
        IReadOnlyList<(NarrationWindow Window, string? Text)> lines,
        IReadOnlyList<SceneBlock> blocks,
        NarrationStyle style)
    {
        var issues = new List<Issue>();

        // 每个实体第一次出现在哪个块。
        var firstBlock = FirstAppearance(blocks);

        for (int li = 0; li < lines.Count; li++)
        {
            var (w, text) = lines[li];
            int id = w.Id;

            // An empty line gets a single issue and skips every other check, including the
            // repeated-opening test for the next line.
            if (string.IsNullOrWhiteSpace(text))
            {
                issues.Add(new Issue(id, "没有写这一句", Hard: true));
                continue;
            }

            var chars = NarrationSpeech.CountChars(text);
            if (chars > w.MaxChars)
                issues.Add(new Issue(id, $"超字数 {chars}>{w.MaxChars}", Hard: true));

            if (ForeignChars().IsMatch(text))
                issues.Add(new Issue(id, "含阿拉伯数字、英文或日文假名", Hard: true));

            foreach (var a in AlwaysBanned.Where(text.Contains))
                issues.Add(new Issue(id, $"含报幕套话「{a}」", Hard: true));

            // 编造画面证明不了的气味。
            foreach (var s in SmellWords.Where(text.Contains))
                issues.Add(new Issue(id, $"编造了画面证明不了的气味「{s}」", Hard: true));

            // 剧透：实体在后面的块才第一次出现，且本块没有提到它。
            foreach (var (ent, idx) in firstBlock)
            {
                // Only entities first registered in a later block count. For example, an entity
                // first seen in block 3 and used in a block 1 line is flagged, unless block 1's
                // scene, background or visible text already mentions it.
                if (idx <= w.BlockIndex) continue;
                if (text.Contains(ent) && !BlockMentions(blocks[w.BlockIndex], ent))
                    issues.Add(new Issue(id, $"剧透：「{ent}」后面才出现", Hard: true));
            }

            if (style.ForbidVisibleText)
            {
                foreach (var t in VisibleBanned.Where(text.Contains))
                    issues.Add(new Issue(id, $"含一眼可见的描述「{t}」", Hard: true));

                if (ReadsVisibleText(text, w.Block) is { } read)
                    issues.Add(new Issue(id, $"念画面上的字「{read}」", Hard: true));

                if (SignAsSubject(text) is { } sub)
                    issues.Add(new Issue(id, $"把画面上的「{sub}」当主语", Hard: true));
            }

            // 软要求：有信息点。
            if (style.RequireInfoPoint && !HasInfoPoint(text, w.Block))
                issues.Add(new Issue(id, "只描述了外观，没有信息点", Hard: false));

            // This compares the first two raw characters, bracket tags included, and only with the
            // immediately preceding line.
            if (li > 0 && text.Length >= 2 && lines[li - 1].Text is { Length: >= 2 } prev
                && text[..2] == prev[..2])
                issues.Add(new Issue(id, $"与上一句同词开头「{text[..2]}」", Hard: true));
        }

        foreach (var c in Cliches)
        {
            // This counts lines, not occurrences, so a cliché used twice in one line passes. The
            // issue is attached to the last line that uses it.
            var hits = lines.Where(l => l.Text?.Contains(c) == true).ToList();
            if (hits.Count > 1)
                issues.Add(new Issue(hits[^1].Window.Id,
                    $"「{c}」全片出现 {hits.Count} 次（最多 1 次）", Hard: true));
        }

        return issues;
    }

    /// 子句里有读屏词，且含块里某段可见文字的双字片段，就算在念画面上的字。
    internal static string? ReadsVisibleText(string text, SceneBlock block)
    {
        foreach (var clause in ClauseSplit().Split(text))
        {
            // For example, with visible text "西湖景区", the clause "牌子上写着西湖" has "写着" and the bigram
            // "西湖", so "西湖景区" is returned.
            if (!ReadbackWords.Any(clause.Contains)) continue;
            foreach (var v in block.VisibleText)
                if (Bigrams(v).Any(clause.Contains)) return v;
        }
        return null;
    }

    /// 子句以【量词 名词】或直接以牌子类名词开头，就算拿画面上的东西当主语。
    internal static string? SignAsSubject(string text)
    {
        foreach (var clause in ClauseSplit().Split(text))
        {
            var c = clause.Trim();
            // At most one determiner is stripped. For example, "这块招牌很旧" becomes "招牌很旧", which
            // starts with "招牌".
            var d = Determiners.FirstOrDefault(c.StartsWith);
            if (d is not null)
                c = c[d.Length..];
            if (SignNouns.FirstOrDefault(c.StartsWith) is { } noun)
                return noun;
        }
        return null;
    }

    /// <summary>含块里登记的实体、一个 ≥2 字的可见文字片段，或价格相关的词。</summary>
    internal static bool HasInfoPoint(string text, SceneBlock block) =>
        block.Entities.Any(e => e.Length >= 2 && text.Contains(e))
        || block.VisibleText.Any(v => Bigrams(v).Any(text.Contains))
        || text.Contains('元') || text.Contains("门票") || text.Contains("价");

    private static List<(string Entity, int Block)> FirstAppearance(IReadOnlyList<SceneBlock> blocks)
    {
        var first = new Dictionary<string, int>();
        for (int b = 0; b < blocks.Count; b++)
            foreach (var ent in blocks[b].Entities.Where(e => e.Length >= 2))
                first.TryAdd(ent, b);
        return first.Select(kv => (kv.Key, kv.Value)).ToList();
    }

    private static bool BlockMentions(SceneBlock b, string entity) =>
        b.Scene.Contains(entity) || b.Background.Contains(entity)
        || b.VisibleText.Any(v => v.Contains(entity));

    private static IEnumerable<string> Bigrams(string s)
    {
        // Only adjacent pairs of Han characters are produced, so visible text made of digits or
        // Latin letters never yields a bigram.
        for (int i = 0; i + 1 < s.Length; i++)
            if (IsHan(s[i]) && IsHan(s[i + 1]))
                yield return s.Substring(i, 2);
    }

    /// <summary>
    /// Covers the CJK Unified Ideographs block and Extension A.
    /// </summary>
    private static bool IsHan(char c) => c is >= '一' and <= '鿿' or >= '㐀' and <= '䶿';

    /// <summary>
    /// Hard marks a failure. The only soft issue produced is the missing info point.
    /// </summary>
    public sealed record Issue(int Id, string Message, bool Hard);
}
