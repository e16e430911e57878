using System.Linq;
using System.Reflection;

namespace AutoVoiceover.Core.Appearance;

/// <summary>
/// Scheme-specific value for every color role. Colors are 0xRRGGBB -- the same
/// convention Win32 COLORREFs use.
///
/// Clients read named slots (Palette.WindowBackground, Palette.Accent, ...). Tokens is the
/// self-describing form, enumerated by reflection over every uint property.
/// </summary>
public sealed record ThemePalette
{
    // ------------------------------------------------------------------
    // Containers (back-to-front)
    // ------------------------------------------------------------------

    /// Window/app background the cards sit on.
    public required uint WindowBackground { get; init; }
    /// Titlebar strip.
    public required uint Chrome { get; init; }
    /// Sidebar surface.
    public required uint Sidebar { get; init; }
    /// Popover backplane (destructive confirm card).
    public required uint Popover { get; init; }
    /// Card/group panels.
    public required uint Panel { get; init; }
    /// Editable fields.
    public required uint Field { get; init; }

    // ------------------------------------------------------------------
    // Controls and borders
    // ------------------------------------------------------------------

    public required uint Control { get; init; }
    /// <summary>
    /// Hover sits between the rest and pressed shades.
    /// </summary>
    public required uint ControlHover { get; init; }
    /// <summary>
    /// Each palette steps Control, then ControlHover, then ControlPressed further from the
    /// background. Keep that order when changing any one of the three.
    /// </summary>
    public required uint ControlPressed { get; init; }
    /// Drop-zone/empty-state surface. Distinct slot so future chips can't inherit it.
    public required uint Placeholder { get; init; }
    /// <summary>
    /// Border and Hairline are separate slots, so dividers can be tuned without moving control
    /// outlines.
    /// </summary>
    public required uint Border { get; init; }
    /// Chrome divider lines only.
    public required uint Hairline { get; init; }
    /// <summary>
    /// In every palette this is a separate value from Border.
    /// </summary>
    public required uint ScrollThumb { get; init; }

    // ------------------------------------------------------------------
    // Selection state (one channel per visual attribute)
    // ------------------------------------------------------------------

    public required uint Selection { get; init; }
    /// <summary>
    /// Selection, SelectionBorder and SelectionHover are tuned together per palette. Changing one
    /// alone can make the border or hover vanish against the fill.
    /// </summary>
    public required uint SelectionBorder { get; init; }
    /// <summary>
    /// This is the hover shade of Selection, not of Control.
    /// </summary>
    public required uint SelectionHover { get; init; }

    // ------------------------------------------------------------------
    // Accent
    // ------------------------------------------------------------------

    public required uint Accent { get; init; }
    /// <summary>
    /// In Light this is darker than Accent, while Dark and SoftGray use a lighter shade. A hover is
    /// therefore not a fixed direction of change.
    /// </summary>
    public required uint AccentHover { get; init; }
    /// Foreground on filled accent. Dark uses near-black text, not white.
    public required uint OnAccent { get; init; }
    /// Accent-colored text (light uses Accent as-is).
    public required uint AccentText { get; init; }

    // ------------------------------------------------------------------
    // Semantic status
    // ------------------------------------------------------------------

    public required uint Success { get; init; }
    /// <summary>
    /// WarningBg, WarningBorder and WarningBadgeBg are the matching surfaces for this color.
    /// </summary>
    public required uint Warning { get; init; }
    /// <summary>
    /// Pair it with DangerBg as its fill.
    /// </summary>
    public required uint Danger { get; init; }
    /// <summary>
    /// The fill behind Danger content. Pick new values with ContrastRatio against Danger and the
    /// text colors.
    /// </summary>
    public required uint DangerBg { get; init; }
    /// Inline warning MESSAGE container band only (never footer chrome).
    public required uint WarningBg { get; init; }
    /// <summary>
    /// Used together with WarningBg for the message band.
    /// </summary>
    public required uint WarningBorder { get; init; }
    /// Amber count chips/badges.
    public required uint WarningBadgeBg { get; init; }
    /// Neutral count chips/badges.
    public required uint NeutralBadgeBg { get; init; }
    /// <summary>
    /// All three palettes set this to the same red, so switching theme never changes it.
    /// </summary>
    public required uint CountBadge { get; init; }
    /// Caption Close hover red (same in all themes).
    public required uint CaptionCloseHover { get; init; }

    // ------------------------------------------------------------------
    // Text
    // ------------------------------------------------------------------

    public required uint TextPrimary { get; init; }
    /// <summary>
    /// Text tiers descend in emphasis from TextPrimary to TextQuaternary.
    /// </summary>
    public required uint TextSecondary { get; init; }
    /// <summary>
    /// Keep this between TextSecondary and TextQuaternary in brightness.
    /// </summary>
    public required uint TextTertiary { get; init; }
    /// <summary>
    /// This is the lowest text tier in every palette. Check its contrast against the surfaces it
    /// sits on before darkening it in Dark or lightening it in Light.
    /// </summary>
    public required uint TextQuaternary { get; init; }

    // ------------------------------------------------------------------
    // Video indicator: black background with light text in every theme.
    // ------------------------------------------------------------------
    public required uint VideoBackground { get; init; }
    /// <summary>
    /// Paired with VideoBackground, this is identical in every palette, so the video indicator
    /// looks the same whatever theme is chosen.
    /// </summary>
    public required uint VideoText { get; init; }

    // ------------------------------------------------------------------
    // Enumeration of every color role.
    // ------------------------------------------------------------------

    /// Every (propertyName, value) pair. Property declaration order is transcription
    /// order.
    public IReadOnlyList<(string Name, uint Value)> Tokens =>
        [.. TokenProperties.Select(p => (p.Name, (uint)p.GetValue(this)!))];

    /// <summary>
    /// Built once, when the type is first used. It does not depend on any palette instance, so it
    /// also covers roles whose value is zero (black).
    /// </summary>
    public static IReadOnlyList<string> TokenNames { get; } =
        [.. TokenProperties.Select(p => p.Name)];

    /// <summary>
    /// Tokens and TokenNames both enumerate this same filter, so their positions line up. Every
    /// public instance uint property counts as a color role. Adding any such property adds a token
    /// to every palette, and a property of another type never shows up.
    /// </summary>
    private static IEnumerable<PropertyInfo> TokenProperties =>
        typeof(ThemePalette).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.PropertyType == typeof(uint));

    /// <summary>
    /// Any value other than Light or Dark falls through to SoftGray, including a ThemeKind cast
    /// from an undefined number. This lookup never throws and never returns null.
    /// </summary>
    public static ThemePalette For(ThemeKind kind) => kind switch
    {
        ThemeKind.Light => Light,
        ThemeKind.Dark => Dark,
        _ => SoftGray,
    };

    // ------------------------------------------------------------------
    // Light
    // ------------------------------------------------------------------
    public static ThemePalette Light { get; } = new()
    {
        WindowBackground = 0xF5F6F8, // hex: f5f6f8 surface/base
        Chrome = 0xE9EBEF, // hex: e9ebef titlebar
        Sidebar = 0xEEF0F3, // hex: eef0f3 surface/sidebar
        Popover = 0xF9FAFB, // hex: f9fafb popover
        Panel = 0xFFFFFF, // hex: ffffff card
        Field = 0xFFFFFF, // hex: ffffff field (== panel in light)
        Control = 0xE4E7EC, // hex: e4e7ec control
        ControlHover = 0xD8DCE3, // hex: d8dce3 control-hover
        ControlPressed = 0xCBD0D8, // hex: cbd0d8 control-pressed
        Placeholder = 0xD1D5DB, // hex: d1d5db (page drop zone)
        Border = 0xC9CDD4, // hex: c9cdd4 border
        Hairline = 0xDDE0E6, // hex: dde0e6 hairline divider
        ScrollThumb = 0xC2C7CF, // hex: c2c7cf scroll-thumb
        Selection = 0xE3F6EE, // hex: e3f6ee surface/success
        SelectionBorder = 0xA7E3C9, // hex: a7e3c9 surface/successBorder
        SelectionHover = 0xD0EFE1, // hex: d0efe1 control-hover tint
        Accent = 0x047857, // hex: 047857 accent
        AccentHover = 0x065F46, // hex: 065f46 accent-control-hover
        OnAccent = 0xFFFFFF, // hex: ffffff on-accent
        AccentText = 0x047857, // hex: 047857 accent-text == accent in light
        Success = 0x047857, // hex: 047857 reuses accent in light
        Warning = 0xB45309, // hex: b45309 warning
        Danger = 0xB91C1C, // hex: b91c1c risk
        DangerBg = 0xFEE2E2, // hex: fee2e2 surface/risk
        WarningBg = 0xFFFBEB, // hex: fffbeb surface/warning
        WarningBorder = 0xFCD34D, // hex: fcd34d border-warning
        WarningBadgeBg = 0xFEF3C7, // hex: fef3c7 surface/warning-badge
        NeutralBadgeBg = 0xE5E7EB, // hex: e5e7eb surface/count-badge
        CountBadge = 0xDC2626, // hex: dc2626 count-badge
        CaptionCloseHover = 0xC42B1C, // hex: c42b1c frozen
        TextPrimary = 0x111827, // hex: 111827 textPrimary
        TextSecondary = 0x374151, // hex: 374151 textSecondary
        TextTertiary = 0x5F6673, // hex: 5f6673 textTertiary
        TextQuaternary = 0x7D8491, // hex: 7d8491 textQuaternary
        VideoBackground = 0x000000, // hex: 000000 video indicator background
        VideoText = 0xE5E7EB, // hex: e5e7eb video indicator text
    };

    // ------------------------------------------------------------------
    // Dark
    // ------------------------------------------------------------------
    public static ThemePalette Dark { get; } = new()
    {
        WindowBackground = 0x0B1014, // hex: 0b1014 surface/base
        Chrome = 0x0E151B, // hex: 0e151b titlebar
        Sidebar = 0x0D1318, // hex: 0d1318 surface/sidebar
        Popover = 0x111A21, // hex: 111a21 surface/canvas-alt
        Panel = 0x121A21, // hex: 121a21 card
        Field = 0x0F161C, // hex: 0f161c field
        Control = 0x18222B, // hex: 18222b control
        ControlHover = 0x1F2B35, // hex: 1f2b35 control-hover
        ControlPressed = 0x283641, // hex: 283641 control-pressed
        Placeholder = 0x1F2B35, // hex: 1f2b35 (page drop zone) alias of control-hover
        Border = 0x2A3742, // hex: 2a3742 border
        Hairline = 0x1A242C, // hex: 1a242c hairline divider
        ScrollThumb = 0x2E3C47, // hex: 2e3c47 scroll-thumb
        Selection = 0x123A2C, // hex: 123a2c surface/success
        SelectionBorder = 0x1F6B4E, // hex: 1f6b4e surface/successBorder
        SelectionHover = 0x17493A, // hex: 17493a control-hover tint
        Accent = 0x2EE59D, // hex: 2ee59d accent
        AccentHover = 0x5BEDB3, // hex: 5bedb3 accent-control-hover
        OnAccent = 0x04160F, // hex: 04160f on-accent
        AccentText = 0x4CEFAE, // hex: 4cefae accent-text
        Success = 0x32D74B, // hex: 32d74b success, distinct from accent in dark
        Warning = 0xFEBC2E, // hex: febc2e warning
        Danger = 0xFF6961, // hex: ff6961 risk
        DangerBg = 0x3A1A1E, // hex: 3a1a1e surface/risk
        WarningBg = 0x2C2412, // hex: 2c2412 surface/warning
        WarningBorder = 0x6B5420, // hex: 6b5420 border-warning
        WarningBadgeBg = 0x3A3016, // hex: 3a3016 surface/warning-badge
        NeutralBadgeBg = 0x1F2B35, // hex: 1f2b35 surface/count-badge
        CountBadge = 0xDC2626, // hex: dc2626 count-badge
        CaptionCloseHover = 0xC42B1C, // hex: c42b1c frozen
        TextPrimary = 0xF2F5F7, // hex: f2f5f7 textPrimary
        TextSecondary = 0xC3CCD3, // hex: c3ccd3 textSecondary
        TextTertiary = 0x8E9AA4, // hex: 8e9aa4 textTertiary
        TextQuaternary = 0x7E8B96, // hex: 7e8b96 textQuaternary
        VideoBackground = 0x000000, // hex: 000000 video indicator background
        VideoText = 0xE5E7EB, // hex: e5e7eb video indicator text
    };

    // ------------------------------------------------------------------
    // SoftGray  --  FROZEN legacy parity only
    // ------------------------------------------------------------------
    public static ThemePalette SoftGray { get; } = new()
    {
        WindowBackground = 0x3A3A3C, // hex: 3a3a3c window background
        Chrome = 0x424244, // hex: 424244 titlebar
        Sidebar = 0x3E3E40, // hex: 3e3e40 sidebar
        Popover = 0x424244, // hex: 424244 popover backplane
        Panel = 0x4A4A4C, // hex: 4a4a4c cards
        Field = 0x444446, // hex: 444446 fields
        Control = 0x545456, // hex: 545456 control rest
        ControlHover = 0x5E5E60, // hex: 5e5e60 control hover
        ControlPressed = 0x6E6E70, // hex: 6e6e70 control pressed
        Placeholder = 0x545456, // hex: 545456 aliases control rest
        Border = 0x5E5E62, // hex: 5e5e62 borders
        Hairline = 0x505054, // hex: 505054 hairline divider
        ScrollThumb = 0x6A6A6E, // hex: 6a6a6e scroll-thumb
        Selection = 0x2F5546, // hex: 2f5546 selection fill
        SelectionBorder = 0x3F7A62, // hex: 3f7a62 selection border
        SelectionHover = 0x386651, // hex: 386651 selection hover
        Accent = 0x2EE59D, // hex: 2ee59d accent
        AccentHover = 0x5BEDB3, // hex: 5bedb3 accent hover
        OnAccent = 0x04160F, // hex: 04160f on-accent
        AccentText = 0x7DF3C3, // hex: 7df3c3 accent text
        Success = 0x5EE07A, // hex: 5ee07a status success
        Warning = 0xFFC94D, // hex: ffc94d warning value
        Danger = 0xFFA39C, // hex: ffa39c danger value
        DangerBg = 0x4E3434, // hex: 4e3434 danger fill
        WarningBg = 0x4A4230, // hex: 4a4230 warning band
        WarningBorder = 0x7A6630, // hex: 7a6630 border-warning
        WarningBadgeBg = 0x524628, // hex: 524628 warning-badge-bg
        NeutralBadgeBg = 0x56565A, // hex: 56565a neutral count chip
        CountBadge = 0xDC2626, // hex: dc2626 count-badge (shared)
        CaptionCloseHover = 0xC42B1C, // hex: c42b1c caption close hover (frozen across themes)
        TextPrimary = 0xF2F2F4, // hex: f2f2f4 primary text
        TextSecondary = 0xD4D4D8, // hex: d4d4d8 secondary
        TextTertiary = 0xC0C0C4, // hex: c0c0c4 tertiary
        TextQuaternary = 0xA8A8AD, // hex: a8a8ad quaternary
        VideoBackground = 0x000000, // hex: 000000 video indicator background
        VideoText = 0xE5E7EB, // hex: e5e7eb video indicator text
    };

    /// WCAG contrast ratio (sRGB) between two 0xRRGGBB colors, for AA checks.
    public static double ContrastRatio(uint a, uint b)
    {
        // The argument order does not matter, because the brighter luminance always goes on top.
        // The result runs from 1 (identical luminance) to 21. For example, black against white
        // gives (1 + 0.05) / (0 + 0.05) = 21.
        var la = Luminance(a);
        var lb = Luminance(b);
        var (hi, lo) = la >= lb ? (la, lb) : (lb, la);
        // The 0.05 offsets keep pure black from dividing by zero. Mid-gray 0x808080 (luminance
        // about 0.216) against white gives 1.05 / 0.266, about 3.95.
        return (hi + 0.05) / (lo + 0.05);
    }

    /// <summary>
    /// Returns relative luminance in 0..1, since the three weights sum to 1. Bits above the low 24
    /// are masked off, so any alpha or high byte has no effect.
    /// </summary>
    private static double Luminance(uint rgb)
    {
        static double Channel(uint c)
        {
            // Each channel byte is scaled to 0..1 before linearizing.
            var v = c / 255.0;
            // Small values use the linear segment. For example, 0x0A gives v of about 0.0392,
            // which is at most 0.03928, so the channel is about 0.00303. Larger values use the 2.4
            // power curve, so 0x80 (v about 0.502) linearizes to about 0.216.
            return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }
        // Red is bits 16-23, green 8-15 and blue 0-7, matching the 0xRRGGBB layout. Green carries
        // the most weight, so equal byte changes shift luminance most in green.
        return 0.2126 * Channel((rgb >> 16) & 0xFF) +
               0.7152 * Channel((rgb >> 8) & 0xFF) +
               0.0722 * Channel(rgb & 0xFF);
    }
}
