using System.Globalization;
using System.Text;

namespace AutoVoiceover.Core.Subtitles;

/// <summary>One subtitle with its optional translation. Times are seconds.</summary>
public sealed record SubtitleCue(double Start, double End, string Text, string? TranslatedText = null)
{
    /// <summary>
    /// An empty string still counts as a translation here. DisplayLines drops it later.
    /// </summary>
    public bool HasTranslation => TranslatedText is not null;
}

/// <summary>How punctuation shows in exported subtitle text.</summary>
public enum PunctuationDisplay
{
    /// <summary>As written.</summary>
    Show,

    /// <summary>Inner punctuation becomes a space and the trailing one is dropped, the usual
    /// on-screen style for Chinese subtitles.</summary>
    SpacesInstead,

    /// <summary>Every punctuation mark removed, the translation included.</summary>
    HideAll,
}

public static class SubtitlePunctuation
{
    /// <summary>
    /// Show, and any undefined value, return the text unchanged.
    /// </summary>
    public static string Apply(string text, PunctuationDisplay display) => display switch
    {
        PunctuationDisplay.SpacesInstead => SpacesInstead(text),
        PunctuationDisplay.HideAll => StripAll(text),
        _ => text,
    };

    /// <summary>
    /// Null yields an empty string.
    /// </summary>
    public static string StripAll(string? text) =>
        string.Concat(CueText.Elements(text ?? "").Where(e => !IsPunctuation(e)));

    /// <summary>
    /// A run of punctuation becomes one space, and leading punctuation adds none. For example,
    /// "你好，，世界。" becomes "你好 世界".
    /// </summary>
    private static string SpacesInstead(string text)
    {
        var sb = new StringBuilder();
        foreach (var e in CueText.Elements(text))
        {
            if (!IsPunctuation(e)) sb.Append(e);
            else if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Only the first character of a cluster is tested. Symbols such as "+" or "～" are not
    /// punctuation and stay.
    /// </summary>
    private static bool IsPunctuation(string element) =>
        element.Length > 0 && char.IsPunctuation(element, 0);
}

public static class CueText
{
    /// <summary>The text's grapheme clusters, so an emoji or a combining sequence is never split.</summary>
    public static IReadOnlyList<string> Elements(string text)
    {
        var list = new List<string>();
        var e = StringInfo.GetTextElementEnumerator(text);
        while (e.MoveNext()) list.Add(e.GetTextElement());
        return list;
    }
}
