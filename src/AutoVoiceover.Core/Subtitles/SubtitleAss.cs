using System.Globalization;
using System.Text;

namespace AutoVoiceover.Core.Subtitles;

/// <summary>One burned-in subtitle. Times are seconds.</summary>
public sealed record AssCue(double Start, double End, string Text);

/// <summary>Builds the .ass file the export burns in, laid out with the chosen font's own metrics.</summary>
public static class SubtitleAssBuilder
{
    public static string Build(IReadOnlyList<AssCue> cues, int playResX, int playResY, SubtitleStyle style, FontFile font)
    {
        var inv = CultureInfo.InvariantCulture;
        style = style.Normalized();
        var emPx = SubtitleFontMetrics.RenderedFontSize(style.FontSize, playResY);
        var size = font.AssFontSizeForEm(emPx);
        var boxWidth = SubtitleStyle.BoxWidthFraction * playResX;
        // Equal left and right margins centre a box of width boxWidth.
        var side = (int)Math.Round((playResX - boxWidth) / 2);
        SubtitleStyle.TryParseColor(style.Color, out var r, out var g, out var b);
        var outline = style.Outline ? Math.Max(1, emPx * 0.08) : 0;
        var shadow = style.Shadow ? Math.Max(1, emPx * 0.05) : 0;

        var sb = new StringBuilder();
        // ASS colours are &HAABBGGRR, so blue is written first; alpha 00 is opaque and 80 is
        // half-transparent. Alignment 2 is bottom-centre.
        sb.Append("[Script Info]\nScriptType: v4.00+\n")
          .Append(inv, $"PlayResX: {playResX}\nPlayResY: {playResY}\n")
          // The lines are wrapped here, with the font's own widths; libass must not re-wrap them.
          .Append("WrapStyle: 2\nScaledBorderAndShadow: yes\n\n")
          .Append("[V4+ Styles]\nFormat: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding\n")
          .Append(inv, $"Style: Default,{font.FamilyName},{size:0.##},&H00{b:X2}{g:X2}{r:X2},&H000000FF,&H00000000,&H80000000,0,0,0,0,100,100,0,0,1,{outline:0.##},{shadow:0.##},2,{side},{side},{(int)Math.Round(style.VerticalPosition * playResY)},1\n\n")
          .Append("[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n");
        foreach (var cue in cues)
        {
            // Lines are measured at the same size written into the style, so the wrap matches the
            // rendered widths.
            var lines = SubtitleLineBreaker.WrapAll(cue.Text, boxWidth, s => font.MeasurePx(s, size));
            // "\N" is the ASS hard line break between the pre-wrapped lines.
            sb.Append(inv, $"Dialogue: 0,{Time(cue.Start)},{Time(cue.End)},Default,,0,0,0,,")
              .Append(string.Join("\\N", lines.Select(Escape))).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>H:MM:SS.cc, the centisecond clock ASS uses.</summary>
    private static string Time(double seconds)
    {
        // For example, 3725.456 s rounds to 372546 cs and prints as 1:02:05.46, with hours
        // unpadded.
        var cs = (long)Math.Round(Math.Max(0, seconds) * 100);
        return string.Create(CultureInfo.InvariantCulture, $"{cs / 360000}:{cs / 6000 % 60:00}:{cs / 100 % 60:00}.{cs % 100:00}");
    }

    /// <summary>Braces would open an override block and a backslash an escape such as \N: shown as text instead.</summary>
    private static string Escape(string text) =>
        text.Replace("\\", "\\\u2060").Replace("{", "\\{").Replace("}", "\\}");
}
