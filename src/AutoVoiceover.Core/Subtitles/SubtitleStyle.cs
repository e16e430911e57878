using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using AutoVoiceover.Core.Localization;
using AutoVoiceover.Core.Narration;

using static AutoVoiceover.Core.Localization.Loc;

namespace AutoVoiceover.Core.Subtitles;

/// <summary>
/// Font size convention shared by every subtitle surface (picker thumbnail, style-panel
/// preview, compose preview, burn-in): the slider value is <b>expressed at this reference
/// height</b> and scales to the surface's own height.
/// </summary>
public static class SubtitleFontMetrics
{
    /// <summary>
    /// Slider values are expressed at this height. For example, a slider value of 26 on a 1080-high
    /// frame renders at 26 × 1080 / 397.142… ≈ 70.7.
    /// </summary>
    public const double ReferenceFrameHeight = 397.14285714285717;

    /// <summary>Rendered glyph size for a slider value on a surface <paramref name="frameHeight"/> tall.</summary>
    public static double RenderedFontSize(double sliderValue, double frameHeight)
        => Math.Max(1, sliderValue * frameHeight / ReferenceFrameHeight);
}

public sealed record SubtitleStyle
{
    public const double FontSizeMin = 12, FontSizeMax = 60, FontSizeDefault = 26;

    /// <summary>Fraction of frame height from the bottom edge to the subtitle box's bottom
    /// edge. 2%..50%: the floor keeps it clear of the bottom ~2%; 50% is where it
    /// meets the top half.</summary>
    public const double PositionMin = 0.02, PositionMax = 0.50, PositionDefault = 0.06;

    /// <summary>
    /// Width of the wrap/centre box as a fraction of frame width: 2 × 5% margins, both sides.
    /// </summary>
    public const double BoxWidthFraction = 0.9;

    /// <summary>
    /// This is also the first Palette entry.
    /// </summary>
    public const string DefaultColor = "#FFFFFF";
    public static IReadOnlyList<string> Palette { get; } =
    [
        "#FFFFFF", // white
        "#FFED73", // yellow — gilt
        "#FFB000", // amber
        "#3DDC97", // green
        "#5AC8FA", // cyan
        "#FF8FB1", // pink — dawn
        "#FF5A5A", // red
        "#111111", // near-black
    ];
    public bool Enabled { get; init; } = true;
    public string FontKey { get; init; } = "msyh";
    public double FontSize { get; init; } = FontSizeDefault;
    public string Color { get; init; } = DefaultColor;
    public bool Outline { get; init; } = true;
    public bool Shadow { get; init; } = true;
    public double VerticalPosition { get; init; } = PositionDefault;

    /// <summary>Export frame size — middle area in the panel.</summary>
    public ExportResolution Resolution { get; init; } = ExportResolution.P1080;

    /// <summary>Export quality — rightmost area in the panel; same options as narration.</summary>
    public ExportQuality Quality { get; init; } = ExportQuality.Normal;

    /// <summary>
    /// Math.Clamp would pass NaN through, so non-finite input resets to the default instead.
    /// </summary>
    public static double ClampFontSize(double v) => double.IsFinite(v) ? Math.Clamp(v, FontSizeMin, FontSizeMax) : FontSizeDefault;

    public static double ClampPosition(double v) => double.IsFinite(v) ? Math.Clamp(v, PositionMin, PositionMax) : PositionDefault;

    /// <returns>False for anything that isn't a #RRGGBB.</returns>
    public static bool TryParseColor(string? hex, out byte r, out byte g, out byte b)
    {
        // Out parameters must be assigned even on the failure path.
        r = g = b = 0;
        // The length of 7 plus the leading '#' leaves six hex digits, so n fits in 24 bits.
        if (hex is not { Length: 7 } || hex[0] != '#' ||
            !uint.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n))
        {
            return false;
        }

        // Each byte cast keeps only the low 8 bits of the shifted value. For example, #FFB000
        // gives r=0xFF, g=0xB0, b=0x00.
        r = (byte)(n >> 16);
        g = (byte)(n >> 8);
        b = (byte)n;
        return true;
    }

    /// <summary>Rec. 601 luma; used by the swatch grid to decide which swatches to hairline.</summary>
    public static bool IsDark(string hex)
        => TryParseColor(hex, out var r, out var g, out var b) &&
           0.299 * r + 0.587 * g + 0.114 * b < 96;

    /// <summary>
    /// Uppercasing makes a valid colour compare equal to the uppercase Palette entries.
    /// Enum.IsDefined catches integers cast to the enum that have no named member.
    /// </summary>
    public SubtitleStyle Normalized() => this with
    {
        FontSize = ClampFontSize(FontSize),
        VerticalPosition = ClampPosition(VerticalPosition),
        Color = TryParseColor(Color, out _, out _, out _) ? Color.ToUpperInvariant() : DefaultColor,
        // An empty key falls back to the default face.
        FontKey = string.IsNullOrEmpty(FontKey) ? "msyh" : FontKey,
        Resolution = Enum.IsDefined(Resolution) ? Resolution : ExportResolution.P1080,
        Quality = Enum.IsDefined(Quality) ? Quality : ExportQuality.Normal,
    };
}
