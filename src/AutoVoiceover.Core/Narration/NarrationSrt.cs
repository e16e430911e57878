/*
 * Turns narration lines into SRT subtitle text, numbering only lines that have text and formatting
 * times as hours:minutes:seconds,milliseconds with CRLF line ends.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace AutoVoiceover.Core.Narration;

/// <summary>字幕（经典 SRT）。和音轨段的语义不一样：空句不写段号——
/// 留白表示那段屏幕是空的，写进去会让制作者填一句多余的话。</summary>
public static class NarrationSrt
{
    public static string Write(IReadOnlyList<NarrationLine> lines)
    {
        var sb = new StringBuilder();
        int n = 1;
        foreach (var l in lines.Where(l => l.Text.Length > 0))
        {
            // Each cue lasts at least half a second: Start 3.0 with End 3.2 ends at 3.5.
            sb.Append(n++).Append("\r\n")
              .Append(Ts(l.Start)).Append(" --> ").Append(Ts(Math.Max(l.End, l.Start + 0.5))).Append("\r\n")
              .Append(l.Text).Append("\r\n\r\n");
        }
        return sb.ToString();
    }

    public static string Ts(double seconds)
    {
        // Negative times clamp to zero.
        long ms = (long)Math.Round(Math.Max(0, seconds) * 1000);
        return string.Create(CultureInfo.InvariantCulture, $"{ms / 3600000:00}:{ms / 60000 % 60:00}:{ms / 1000 % 60:00},{ms % 1000:000}");
    }
}
