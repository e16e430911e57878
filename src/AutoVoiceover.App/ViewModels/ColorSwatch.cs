/*
 * Pairs a hex color string with a ready-made WPF brush.
 */
using System.Windows.Media;
using AutoVoiceover.Core.Subtitles;

namespace AutoVoiceover.App.ViewModels;

public sealed record ColorSwatch(string Hex)
{
    /// <summary>
    /// Unparseable hex yields a transparent brush instead of throwing.
    /// </summary>
    public Brush Brush { get; } = SubtitleStyle.TryParseColor(Hex, out byte r, out byte g, out byte b)
        ? new SolidColorBrush(Color.FromRgb(r, g, b))
        : System.Windows.Media.Brushes.Transparent;
    public override string ToString() => Hex;
}
