using System.Diagnostics;
using System.Reflection;
using System.Windows;
using AutoVoiceover.Core.About;
using AutoVoiceover.Core.Localization;
using AutoVoiceover.Core.Update;
using Microsoft.Win32;

namespace AutoVoiceover.App.Services;

/// <summary>
/// Update checks and installs. The feed URL and its public key come from the build (MSBuild properties
/// UpdateFeedUrl and UpdatePublicKey, carried as assembly metadata); without them no check starts.
/// </summary>
public static class UpdateService
{
    private static (string Installer, string Log)? scheduled;
    private static bool exitHooked;

    /// <summary>
    /// An attribute with an empty value counts as absent, so an unset MSBuild property reads as
    /// null.
    /// </summary>
    private static string? Metadata(string key) => typeof(UpdateService).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value is { Length: > 0 } v ? v : null;

    /// <summary>
    /// Read once. It is null when the informational version does not parse, and
    /// ConfigurationProblem then blocks checks.
    /// </summary>
    public static AppVersion? CurrentVersion { get; } = AppVersion.Parse(AppVersionText.FromInformational(
        typeof(UpdateService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion));

    public static string? FeedUrl => Metadata("UpdateFeedUrl");

    private static byte[]? PublicKey => UpdateSignature.DecodeBase64(Metadata("UpdatePublicKey"), UpdateSignature.PublicKeyLength);

    /// <summary>What keeps this build from checking, or null when it can.</summary>
    public static string? ConfigurationProblem =>
        !Uri.TryCreate(FeedUrl, UriKind.Absolute, out _) ? Loc.L("这个版本没有配置更新源，不能检查更新。")
        : PublicKey is null ? Loc.L("这个版本没有配置更新签名公钥，不能检查更新。")
        : CurrentVersion is null ? Loc.L("这个版本的版本号不是 x.y.z 格式，不能检查更新。")
        : null;

    /// <summary>Whether this copy runs from the folder the installer registered.</summary>
    public static bool IsInstalledCopy { get; } = ReadInstallLocation() is { } location
                                                  && InstalledCopy.IsSameDirectory(location, AppContext.BaseDirectory);

    /// <summary>
    /// Any registry failure counts as not installed, so the IsInstalledCopy initialiser never
    /// throws.
    /// </summary>
    private static string? ReadInstallLocation()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(InstalledCopy.UninstallKey);
            return key?.GetValue("InstallLocation") as string;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    public static string UpdatesDir => AppPaths.UpdatesDir;

    public static UpdateClient CreateClient()
    {
        var http = AppHttp.Create();
        http.Timeout = Timeout.InfiniteTimeSpan; // the client times its own feed and download stalls
        // Call only when ConfigurationProblem is null. A null feed URL makes new Uri throw.
        return new UpdateClient(http, new Uri(FeedUrl!), PublicKey!);
    }

    /// <summary>Saves the pending-update record and starts the installer once the app exits; the
    /// installer waits for this process to end before it replaces the files.</summary>
    public static void ScheduleInstall(string installerPath, AppVersion target)
    {
        var log = Path.Combine(UpdatesDir, $"install-{target}.log");
        // CurrentVersion! relies on checks having been allowed, which needs a parsed version. The
        // record is saved before the exit hook, so the next launch can report how the install
        // went.
        new PendingUpdate(target, CurrentVersion!.Value, installerPath, log, DateTimeOffset.UtcNow).Save(AppPaths.PendingUpdateFile);
        scheduled = (installerPath, log);
        AppLog.Write("update", $"install v{target} scheduled: {installerPath}");
        // The Exit handler is added only once. Scheduling again only replaces the tuple it reads,
        // so only the latest installer starts.
        if (exitHooked) return;
        exitHooked = true;
        Application.Current.Exit += (_, _) =>
        {
            // After CancelScheduledInstall nothing starts.
            if (scheduled is not { } s) return;
            var args = UpdateInstallerCommand.Arguments(Environment.ProcessId, Environment.ProcessPath ?? "", s.Log);
            AppLog.Write("update", "starting installer " + s.Installer + " " + args);
            // Shell execute starts the installer as a double-click would, including any elevation
            // prompt it asks for.
            Process.Start(new ProcessStartInfo(s.Installer, args) { UseShellExecute = true });
        };
    }

    public static void CancelScheduledInstall()
    {
        scheduled = null;
        // File.Delete does not throw for a missing file. Only I/O and access failures are
        // swallowed.
        try { File.Delete(AppPaths.PendingUpdateFile); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        AppLog.Write("update", "scheduled install withdrawn");
    }

    /// <summary>How the install scheduled before the last exit went; null when none was scheduled.</summary>
    public static (PendingUpdate Update, PendingUpdateOutcome Outcome)? TakePendingResult()
    {
        // With no parsed current version there is nothing to compare against, so null is returned
        // too.
        if (PendingUpdate.LoadAndDelete(AppPaths.PendingUpdateFile, DateTimeOffset.UtcNow) is not { } pending
            || CurrentVersion is not { } current) return null;
        var outcome = pending.Evaluate(current);
        AppLog.Write("update", $"pending v{pending.Target} from v{pending.From}: {outcome}");
        // Installers are removed only after a success. After a failure they stay alongside their
        // logs.
        if (outcome == PendingUpdateOutcome.Succeeded) CleanUpdatesDir();
        return (pending, outcome);
    }

    /// <summary>Removes downloaded installers; installer logs stay for a failed install's message.</summary>
    public static void CleanUpdatesDir()
    {
        if (!Directory.Exists(UpdatesDir)) return;
        // Only top-level files are removed. Files ending in .log, in any letter case, stay.
        foreach (var file in Directory.EnumerateFiles(UpdatesDir).Where(f => !f.EndsWith(".log", StringComparison.OrdinalIgnoreCase)))
        {
            // Each file is deleted on its own, so one locked installer does not stop the rest.
            try { File.Delete(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { AppLog.Warn("update", "clean: " + e.Message); }
        }
    }
}
