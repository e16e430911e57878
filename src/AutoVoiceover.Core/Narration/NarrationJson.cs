/*
 * Holds the narration exception types, the shared JSON serializer settings, and the
 * character-count speech-rate estimate. NarrationPartialException carries how many pieces were
 * finished before a step stopped.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AutoVoiceover.Core.Narration;

public sealed class NarrationException : Exception
{
    public NarrationException(string message, string detail = "") : base(message) => Detail = detail;
    public string Detail { get; }
}

/// <summary>A step stopped after <see cref="Done"/> of <see cref="Total"/> pieces were finished and saved;
/// the cause is the inner exception.</summary>
public sealed class NarrationPartialException : Exception
{
    public NarrationPartialException(int done, int total, Exception inner) : base(inner.Message, inner)
    {
        Done = done;
        Total = total;
    }

    public int Done { get; }
    public int Total { get; }
}

public static class NarrationJson
{
    /// <summary>
    /// Enums are written as camel-case strings, and relaxed escaping writes Chinese text as-is
    /// rather than as escape sequences.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}

/// <summary>
/// 说话速度的唯一真相源：按字数估算旁白时长。
/// </summary>
public static class NarrationSpeech
{
    /// <summary>普通话旁白语速（字/秒）。</summary>
    public const double CharsPerSecond = 3.6;

    /// <summary>旁白里计入时长的字数：去掉方括号标签、空白、标点。</summary>
    public static int CountChars(string text)
    {
        int n = 0;
        bool inTag = false;
        foreach (var ch in text)
        {
            // Everything between brackets is skipped, so "[停顿]你好，世界" counts 4.
            if (ch == '[') { inTag = true; continue; }
            if (ch == ']') { inTag = false; continue; }
            if (inTag || char.IsWhiteSpace(ch) || char.IsPunctuation(ch)) continue;
            // The two tilde forms are not Unicode punctuation, so they need this explicit skip.
            if (ch is '~' or '—' or '…' or '～') continue; // 发音标记 / 破折号
            n++;
        }
        return n;
    }

    /// <summary>
    /// For example, 18 counted characters give 18 / 3.6 = 5 seconds.
    /// </summary>
    public static double EstimateSeconds(string text) => CountChars(text) / CharsPerSecond;
}
