/*
 * Builds the plain-text diagnostic report: one header line each for version, system, settings,
 * licence, update, ffmpeg and model state, then the log's last 500 lines. Licence data is read on
 * the calling thread, and the rest is built inside Task.Run.
 */
using System.Runtime.InteropServices;
using System.Text;
using AutoVoiceover.App.ViewModels;
using AutoVoiceover.Core.About;
using AutoVoiceover.Core.Appearance;
using AutoVoiceover.Core.Ffmpeg;
using AutoVoiceover.Core.Localization;
using AutoVoiceover.Core.LocalAI;

namespace AutoVoiceover.App.Services;

/// <summary>The text "export logs" saves: version, system, settings, licence and update state, and the log's tail.</summary>
public static class DiagnosticReportService
{
    public static Task<string> BuildAsync(MainViewModel? main)
    {
        // Read on the UI thread what belongs to it; the file work runs in the background.
        var license = main?.License.Manager;
        // Formatted before the task starts, so licence properties are read on the caller's thread.
        // A null main yields a placeholder line instead.
        var licenseLine = license is null ? "(no main window)"
            : $"pro={license.IsPro} trial={license.IsTrialActive} trialDays={license.TrialDaysRemaining} status={license.StatusText} expires={license.ExpiresAt:u}";
        // Captured for use inside the task; it is null until ThemeService.Init runs, and then the
        // settings fields below come out empty.
        var settings = ThemeService.Settings;
        return Task.Run(() =>
        {
            var sb = new StringBuilder();
            sb.AppendLine("AutoVoiceover diagnostic report " + DateTimeOffset.Now.ToString("u"));
            sb.AppendLine("version: " + AppHttp.Version);
            sb.AppendLine($"system: {RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}, .NET {Environment.Version}");
            sb.AppendLine("base: " + AppContext.BaseDirectory);
            sb.AppendLine($"settings: theme={ThemeService.Current} language={AppLanguages.Key(LanguageService.Selected)} ui={Loc.Code} autoCheckUpdates={settings?.AutoCheckUpdates} lastCheck={settings?.LastUpdateCheckUtc:u} error={settings?.LastError}");
            sb.AppendLine("license: " + licenseLine);
            sb.AppendLine($"update: installedCopy={UpdateService.IsInstalledCopy} current={UpdateService.CurrentVersion} feed={UpdateService.FeedUrl ?? "-"} problem={UpdateService.ConfigurationProblem ?? "-"}");
            // Locate is run again without the fallback path App uses, so a missing ffmpeg reports
            // "missing" instead of an assumed location.
            sb.AppendLine($"ffmpeg: {(FfmpegPaths.Locate(AppContext.BaseDirectory) is { } f ? f.FfmpegExe : "missing")}");
            sb.AppendLine("models: " + (LocalModelStore.MissingFiles() is { Count: > 0 } missing ? "missing " + string.Join(", ", missing) : "ok"));
            sb.AppendLine().AppendLine("---- log ----");
            // Tail takes the log lock, so this waits for any write in progress.
            foreach (var line in AppLog.Tail(500)) sb.AppendLine(line);
            return sb.ToString();
        });
    }
}
