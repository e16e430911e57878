/*
 * Reads SRT text into cues sorted by start time, and writes cues back out as SRT. Parse normalises
 * the BOM and line endings, splits the text into blank-line-separated blocks, finds the time line
 * in the first or second line of each block, and parses it through ParseTimeRange and
 * ParseTimestamp. Blocks with no usable time line are listed in the error detail. Blocks with a
 * time line but no text are dropped silently. Serialize renumbers cues from 1 and formats times
 * with Timestamp.
 */
using System.Globalization;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Subtitles;

/// <summary>一句字幕。时间单位是秒。</summary>
public readonly record struct SrtCue(double Start, double End, string Text);

/// <summary>字幕文件读不出可用内容。<see cref="Reason"/> 可以直接拿去显示。</summary>
public sealed class SrtParseException : Exception
{
    public SrtParseException(Func<string> reason, string detail)
    {
        Reason = LocText.Of(reason);
        Detail = detail;
    }

    /// <summary>
    /// The message comes from Reason, not from the base constructor.
    /// </summary>
    public override string Message => Reason.ToString();

    public LocText Reason { get; }
    public string Detail { get; }
}

/// <summary>
/// SRT 读写。
///
/// 每块字幕：序号行、「开始 --> 结束」时间行、若干文字行，块之间空行分开。
/// 时间是 <c>HH:MM:SS,mmm</c>，结束时间后面可以跟坐标这类选项，忽略即可。
/// 格式对行尾、BOM 和不连续的序号都宽容。
/// </summary>
public static class SrtParser
{
    public static string EmptyMessage => Loc.L("文件里没有可用的字幕内容");

    public static IReadOnlyList<SrtCue> Parse(string text)
    {
        // CRLF is replaced before lone CR so that one Windows line break does not become two
        // newlines. Trim stops trailing blank lines from adding an empty block.
        string trimmed = (text ?? "").TrimStart('\uFEFF')
                                     .Replace("\r\n", "\n")
                                     .Replace('\r', '\n')
                                     .Trim();
        if (trimmed.Length == 0)
            throw new SrtParseException(() => EmptyMessage, Loc.L("文件是空的，或者只有空白字符。"));

        // Three newlines leave a block starting with an empty line; the index-line skip below
        // consumes it. Four or more newlines yield empty blocks, which are skipped.
        var blocks = trimmed.Split("\n\n");
        var cues = new List<SrtCue>();
        var skipped = new List<string>();
        for (int i = 0; i < blocks.Length; i++)
        {
            var block = blocks[i];
            if (block.Trim().Length == 0) continue;

            var lines = block.Split('\n');
            int line = 0;
            // 序号行可以省略，时间行必须出现在块的前两行
            if (line < lines.Length && !lines[line].Contains("-->")) line++;

            (double Start, double End) range;
            if (line >= lines.Length || ParseTimeRange(lines[line]) is not { } parsed)
            {
                // The block number is 1-based, and the preview is cut to 60 characters.
                skipped.Add(Loc.Lf("第 {0} 块：{1}", i + 1, Preview(block)));
                continue;
            }
            range = parsed;
            line++;

            // Blank lines inside the body are removed; the remaining lines are joined with \n.
            string body = string.Join('\n', lines.Skip(line).Where(l => l.Trim().Length > 0));
            if (body.Length == 0) continue;

            cues.Add(new SrtCue(range.Start, range.End, body));
        }

        // The detail lists at most five skipped blocks.
        if (cues.Count == 0)
            throw new SrtParseException(() => EmptyMessage,
                Loc.L("没有找到形如「00:00:01,000 --> 00:00:02,000」的时间行，或时间行下面没有文字。")
                + (skipped.Count > 0 ? "\n" + string.Join('\n', skipped.Take(5)) : ""));

        // OrderBy is stable, so cues with equal start times keep their file order.
        return cues.OrderBy(c => c.Start).ToList();
    }

    static string Preview(string block)
    {
        var flat = block.Replace('\n', ' ').Trim();
        return flat.Length <= 60 ? flat : flat[..60] + "…";
    }

    static (double Start, double End)? ParseTimeRange(string line)
    {
        // The line must contain exactly one "-->".
        var parts = line.Split("-->");
        if (parts.Length != 2) return null;
        // 结束时间行里可能带 X1:0 Y1:0 这种坐标选项，只取前面那个时间戳
        if (ParseTimestamp(parts[0]) is not double start) return null;
        if (ParseTimestamp(FirstToken(parts[1])) is not double end) return null;
        return (start, end);
    }

    static string FirstToken(string raw)
    {
        var trimmed = raw.Trim();
        int space = trimmed.IndexOfAny([' ', '\t']);
        return space < 0 ? trimmed : trimmed[..space];
    }

    static double? ParseTimestamp(string raw)
    {
        // The comma becomes a dot so that the seconds field parses as a fraction. Example:
        // "01:02:03,250" gives 3600 + 120 + 3.25 = 3723.25. The fields are not range-checked, and
        // a sign is accepted.
        var fields = raw.Trim().Replace(',', '.').Split(':');
        if (fields.Length != 3) return null;
        if (!double.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double h)
            || !double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double m)
            || !double.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double s))
            return null;
        double result = h * 3600 + m * 60 + s;
        // Inputs so large that the result overflows to infinity are rejected.
        return double.IsFinite(result) ? result : null;
    }

    /// <summary>
    /// 导出 SRT：序号从 1 开始连续编号，<paramref name="markedIndices"/> 里的字幕
    /// 在序号末尾补两个零。
    /// </summary>
    public static string Serialize(IEnumerable<SrtCue> cues, IReadOnlySet<int>? markedIndices = null)
    {
        var sb = new System.Text.StringBuilder();
        int index = 0;
        // Cues are separated by one blank line. index is 0-based, so when index 2 is marked the
        // third cue is numbered "300".
        foreach (var cue in cues)
        {
            if (index > 0) sb.Append('\n');
            string number = markedIndices != null && markedIndices.Contains(index)
                ? $"{index + 1}00" : $"{index + 1}";
            sb.Append(number).Append('\n')
              .Append(Timestamp(cue.Start)).Append(" --> ").Append(Timestamp(cue.End)).Append('\n')
              .Append(cue.Text).Append('\n');
            index++;
        }
        return sb.ToString();
    }

    /// <summary>格式化成 SRT 时间戳，先按毫秒四舍五入；负数和非有限值按 0 算。</summary>
    public static string Timestamp(double seconds)
    {
        // Example: 3723.25 becomes 3723250 ms, which formats as "01:02:03,250". Hours are not
        // wrapped, so 100 hours or more print with three digits.
        long millis = (long)Math.Round(
            (double.IsFinite(seconds) ? Math.Max(0, seconds) : 0) * 1000.0,
            MidpointRounding.AwayFromZero);
        long ms = millis % 1000;
        long totalSeconds = millis / 1000;
        long s = totalSeconds % 60;
        long m = (totalSeconds / 60) % 60;
        long h = totalSeconds / 3600;
        return $"{h:00}:{m:00}:{s:00},{ms:000}";
    }
}
