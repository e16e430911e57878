using System.Globalization;
using System.Text;

namespace AutoVoiceover.Core.Subtitles;

/// <summary>
/// Pixel-width line wrap for burned subtitles: measured widths, words kept whole, CJK-line
/// punctuation no-break rule.
/// </summary>
public static class SubtitleLineBreaker
{
    /// <summary>CJK/fullwidth punctuation that must not start a line.</summary>
    private const string NoBreakBefore =
        "。，、；：？！」』）】〉》’”…～·,.;:?!)]}>%’”";

    /// <summary>Opening brackets that must not end a line.</summary>
    private const string NoBreakAfter = "（「『【〈《‘“([{<‘“";

    /// <summary>Wrap each \n-separated paragraph independently (explicit breaks survive).</summary>
    public static IReadOnlyList<string> WrapAll(string text, double maxWidth, Func<string, double> measure)
    {
        // CRLF is normalised first so no '\r' gets measured. An empty paragraph still yields one
        // "" line, so blank lines survive.
        var lines = new List<string>();
        foreach (var paragraph in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            lines.AddRange(Wrap(paragraph, maxWidth, measure));
        }

        return lines;
    }

    public static IReadOnlyList<string> Wrap(string paragraph, double maxWidth, Func<string, double> measure)
    {
        var lines = new List<string>();
        var line = new List<Token>();
        // Runs of spaces collapse into this flag. The space is added only when a following token
        // joins, so a line never ends in a space.
        var pendingSpace = false;

        void Flush()
        {
            if (line.Count > 0)
            {
                lines.Add(Text(line));
            }

            line.Clear();
            pendingSpace = false;
        }

        void TrimTrailingSpaces()
        {
            while (line.Count > 0 && line[^1].IsSpace)
            {
                line.RemoveAt(line.Count - 1);
            }
        }

        static string Text(IEnumerable<Token> ts) => string.Concat(ts.Select(static t => t.Text));

        foreach (var tok in Tokenize(paragraph))
        {
            if (tok.IsSpace)
            {
                // Only between words: leading spaces don't belong to a line.
                if (line.Count > 0)
                {
                    pendingSpace = true;
                }

                continue;
            }

            var candidate = new List<Token>(line);
            if (pendingSpace)
            {
                candidate.Add(new Token(" ", IsSpace: true));
            }

            candidate.Add(tok);
            // The first token of a line is always taken; one too wide is hard-split just below.
            if (line.Count == 0 || measure(Text(candidate)) <= maxWidth)
            {
                // CJK tokens are single graphemes, so they cannot be split further.
                if (line.Count == 0 && !tok.IsCjk && measure(tok.Text) > maxWidth)
                {
                    // Single token wider than the box: hard-split by grapheme rather than
                    // letting it overflow.
                    var pieces = HardSplit(tok.Text, maxWidth, measure).ToList();
                    // Every piece but the last becomes a finished line. The last stays open so
                    // following tokens can join it.
                    for (var i = 0; i < pieces.Count - 1; i++)
                    {
                        lines.Add(pieces[i]);
                    }

                    line.Add(new Token(pieces[^1]));
                    pendingSpace = false;
                }
                else
                {
                    line = candidate;
                    pendingSpace = false;
                }

                continue;
            }

            // For example, if "京都站到" fills the line and "。" does not fit, the lines become "京都站"
            // and "到。". breakAt > 0 ensures the first line keeps at least one token.
            if (tok.NoBreakBefore)
            {
                // With at least two words on the line, carry the last word down together with
                // the punctuation rather than over-filling this line.
                var breakAt = line.FindLastIndex(t => !t.IsSpace);
                var words = line.Count(t => !t.IsSpace);
                // A lone word keeps its punctuation on this line even when it overflows.
                if (breakAt > 0 && words >= 2)
                {
                    var lastWord = line[breakAt];
                    line.RemoveRange(breakAt, line.Count - breakAt);
                    TrimTrailingSpaces();
                    Flush();
                    line.Add(lastWord);
                    line.Add(tok);
                }
                else
                {
                    // Keep the closing punct on this line (it may overflow).
                    line.Add(tok);
                }

                pendingSpace = false;
                continue;
            }

            // An opening bracket must not end a line.
            Token? moved = null;
            var last = line.Count > 0 ? line[^1] : default;
            // Count > 1 keeps a bracket that is alone on the line from being carried, which would
            // leave an empty line.
            if (line.Count > 1 && !last.IsSpace && NoBreakAfter.Contains(last.Text, StringComparison.Ordinal))
            {
                moved = last;
                line.RemoveAt(line.Count - 1);
                TrimTrailingSpaces();
            }

            Flush();
            if (moved is { } m)
            {
                line.Add(m);
            }

            // Only an empty line hard-splits. A word following a carried bracket is added whole.
            if (line.Count == 0 && !tok.IsCjk && measure(tok.Text) > maxWidth)
            {
                // On its fresh line the word is still wider than the box: hard-split it too.
                var pieces = HardSplit(tok.Text, maxWidth, measure).ToList();
                lines.AddRange(pieces.SkipLast(1));
                line.Add(new Token(pieces[^1]));
            }
            else
            {
                line.Add(tok);
            }
        }

        Flush();

        // Never emit zero lines.
        return lines.Count > 0 ? lines : [""];
    }

    /// <summary>
    /// Never yields an empty piece. A single grapheme wider than the box still becomes a piece of
    /// its own.
    /// </summary>
    private static IEnumerable<string> HardSplit(string word, double maxWidth, Func<string, double> measure)
    {
        var piece = new System.Text.StringBuilder();
        foreach (var g in CueText.Elements(word))
        {
            if (piece.Length > 0 && measure(piece + g) > maxWidth)
            {
                yield return piece.ToString();
                piece.Clear();
            }

            piece.Append(g);
        }

        if (piece.Length > 0)
        {
            yield return piece.ToString();
        }
    }

    /// <summary>
    /// Latin/digit runs stay whole; every CJK/fullwidth character is its own breakable token.
    /// <c>NoBreakBefore</c> marks punctuation that must not start a line.
    /// </summary>
    private static List<Token> Tokenize(string paragraph)
    {
        var tokens = new List<Token>();
        var word = new System.Text.StringBuilder();

        void FlushWord()
        {
            if (word.Length == 0)
            {
                return;
            }

            var w = word.ToString();
            tokens.Add(new Token(
                w,
                IsSpace: false,
                IsCjk: false,
                NoBreakBefore: NoBreakBefore.Contains(CueText.Elements(w)[0], StringComparison.Ordinal)));
            word.Clear();
        }

        // Grapheme clusters, so an emoji / ZWJ family stays one undivided unit and no
        // surrogate is ever split.
        var e = StringInfo.GetTextElementEnumerator(paragraph ?? "");
        while (e.MoveNext())
        {
            var c = e.GetTextElement();
            // The first rune decides the whole cluster's class. An emoji cluster is non-CJK and
            // joins the Latin word.
            var rune = Rune.GetRuneAt(c, 0);
            // Tested before IsCjk, whose range includes U+3000, so the ideographic space is
            // treated as a space.
            if (Rune.IsWhiteSpace(rune) || rune.Value == 0x3000)
            {
                FlushWord();
                tokens.Add(new Token(" ", IsSpace: true));
            }
            else if (IsCjk(rune.Value))
            {
                FlushWord();
                tokens.Add(new Token(c, IsSpace: false, IsCjk: true,
                    NoBreakBefore: NoBreakBefore.Contains(c, StringComparison.Ordinal)));
            }
            else
            {
                // Latin punctuation stays inside the word, so "word," wraps as one unit.
                word.Append(c);
            }
        }

        FlushWord();
        return tokens;
    }

    /// <summary>CJK radicals, symbols/punct, kana, CJK Unified Ideographs (+ extensions), Hangul,
    /// CJK compat, fullwidth forms.</summary>
    public static bool IsCjk(int v)
        => (v >= 0x2E80 && v <= 0x2FDF) || (v >= 0x2FF0 && v <= 0x4DBF) ||
           (v >= 0x4E00 && v <= 0x9FFF) || (v >= 0xA960 && v <= 0xA97F) ||
           (v >= 0xAC00 && v <= 0xD7FF) || (v >= 0xF900 && v <= 0xFAFF) ||
           (v >= 0xFE30 && v <= 0xFE4F) || (v >= 0xFF00 && v <= 0xFFEF) ||
           (v >= 0x20000 && v <= 0x3134F);

    private readonly record struct Token(string Text, bool IsSpace = false, bool IsCjk = false,
        bool NoBreakBefore = false);
}
