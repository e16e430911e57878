/*
 * Derives each per-user file and folder path the app uses from one AutoVoiceover folder in local
 * app data.
 */
namespace AutoVoiceover.App.Services;

/// <summary>Where the app keeps its files: everything under the user's local app data.</summary>
public static class AppPaths
{
    /// <summary>
    /// Computed once at type initialisation. The other paths are rebuilt on each access from this
    /// value, so they stay the same for the whole run.
    /// </summary>
    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AutoVoiceover");

    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string CredentialsFile => Path.Combine(DataDir, "credentials.json");
    public static string CustomStylesFile => Path.Combine(DataDir, "custom-styles.json");
    public static string SubtitleStyleFile => Path.Combine(DataDir, "subtitle-style.json");
    public static string ProjectsDir => Path.Combine(DataDir, "projects");
    public static string LogFile => Path.Combine(DataDir, "logs", "app.log");
    public static string LicenseDir => Path.Combine(DataDir, "license");
    public static string UpdatesDir => Path.Combine(DataDir, "updates");
    public static string PendingUpdateFile => Path.Combine(DataDir, "pending-update.json");
}
