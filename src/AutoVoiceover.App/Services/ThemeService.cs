using System.Windows;
using System.Windows.Media;
using AutoVoiceover.Core.Appearance;

namespace AutoVoiceover.App.Services;

/// <summary>
/// The theme: every ThemePalette token is an application resource brush under its own name, so views
/// use {DynamicResource TextPrimary} and a switch repaints every open window at once.
/// </summary>
public static class ThemeService
{
    /// <summary>The one settings store of the app (theme, language, update preferences).</summary>
    public static AppSettingsStore? Settings { get; private set; }

    public static ThemeKind Current { get; private set; } = ThemeKinds.Fallback;

    public static void Init(AppSettingsStore store)
    {
        Settings = store;
        Paint(store.Theme);
    }

    public static void Apply(ThemeKind kind)
    {
        // For the same theme nothing is saved, repainted or logged.
        if (kind == Current) return;
        Settings?.SetTheme(kind);
        Paint(kind);
        AppLog.Write("settings", "theme -> " + ThemeKinds.Key(kind));
    }

    /// <summary>Gives a window the theme's background and text colour.</summary>
    public static void Attach(Window window)
    {
        window.SetResourceReference(Window.BackgroundProperty, "WindowBackground");
        window.SetResourceReference(Window.ForegroundProperty, "TextPrimary");
    }

    private static void Paint(ThemeKind kind)
    {
        Current = kind;
        // Needs a running Application; App calls Init from OnStartup.
        var resources = Application.Current.Resources;
        foreach (var (name, value) in ThemePalette.For(kind).Tokens)
        {
            // Each token is a 0xRRGGBB integer. For 0x336699, red is 0x33, green 0x66 and blue
            // 0x99; the byte casts drop the higher bits.
            var brush = new SolidColorBrush(Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value));
            // A frozen brush is read-only and can be shared by every window and thread.
            brush.Freeze();
            // Replacing the resource, rather than changing a brush, is what DynamicResource
            // references pick up, so open windows repaint.
            resources[name] = brush;
        }
    }
}
