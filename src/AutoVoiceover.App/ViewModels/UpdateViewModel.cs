using System.Threading;
using AutoVoiceover.App.Localization;
using AutoVoiceover.App.Services;
using AutoVoiceover.App.Views;
using AutoVoiceover.Core.Localization;
using AutoVoiceover.Core.Update;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AutoVoiceover.App.ViewModels;

/// <summary>
/// The "Check for updates" section in Settings.
///
/// Two machines underneath this, and the distinction matters:
/// - Checking is available to anyone - a feed URL, some HTTP, comparing two version numbers.
/// - Installing needs to be running out of the folder the installer put AutoVoiceover in.
///
/// So a portable copy can still hear about a new version, and is shown a hint rather
/// than given a button that cannot work.
/// </summary>
public partial class UpdateViewModel : LocalizedObservable
{
    /// <summary>
    /// Asked just before installing: true means a job is running and the install has to wait.
    /// </summary>
    private readonly Func<bool> workInProgress;
    private CancellationTokenSource? downloadCts;
    private string? installerPath;

    /// <summary>
    /// The most recently created instance.
    /// </summary>
    public static UpdateViewModel? Instance { get; private set; }

    public UpdateViewModel(Func<bool> workInProgress)
    {
        this.workInProgress = workInProgress;
        // Each construction replaces Instance, so SettingsWindow.Update reads whichever view model
        // was made last.
        Instance = this;
    }

    /// <summary>
    /// Both busy flags feed CanCheck and ShowInstall, so the check and install buttons are off
    /// while either runs.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCheck), nameof(ShowInstall))]
    private bool isChecking;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCheck), nameof(ShowInstall))]
    private bool isDownloading;

    [ObservableProperty]
    private double downloadPercent;

    [ObservableProperty]
    private string? statusText;

    [ObservableProperty]
    private bool statusIsError;

    /// <summary>
    /// Every property that reads Available is listed here. A property left off this list would keep
    /// showing the old update after a check.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdate), nameof(ShowInstall), nameof(ShowNotInstalledHint),
        nameof(NotesText), nameof(HasNotes), nameof(AvailableTitle), nameof(SettingsTooltip), nameof(InstallButtonText))]
    private UpdateFeed? available;

    // StatusText is derived; remember where it came from so it can be rebuilt in the new language.
    private LocText? statusSource;

    public bool IsInstalledCopy { get; } = UpdateService.IsInstalledCopy;

    public string CurrentVersionText => Loc.Lf("当前版本：{0}", UpdateService.CurrentVersion is { } version ? "v" + version : "--");

    public string FeedText => Loc.Lf("更新源：{0}", UpdateService.FeedUrl) ?? "";

    public bool ShowFeedText => false;

    public string? ConfigurationProblem => UpdateService.ConfigurationProblem;

    /// <summary>
    /// A configuration problem disables checking for good, not just for one attempt.
    /// </summary>
    public bool CanCheck => ConfigurationProblem is null && !IsChecking && !IsDownloading;

    public bool HasUpdate => Available is not null;

    public bool ShowNotInstalledHint => HasUpdate && !IsInstalledCopy;

    public bool ShowInstall => HasUpdate && IsInstalledCopy && !IsDownloading && !IsChecking;

    public string AvailableTitle => Available is { } feed
        ? Loc.Lf("新版本 v{0}", feed.Version) + (string.IsNullOrEmpty(feed.Published) ? "" : " · " + feed.Published)
        : "";

    public string NotesText => Available?.Notes ?? "";

    public bool HasNotes => NotesText.Length > 0;

    public string InstallButtonText => installerPath is null ? Loc.L("下载并安装") : Loc.L("立即安装");

    public string SettingsTooltip => Available is { } feed
        ? Loc.Lf("设置（Ctrl+,）· 有新版本 v{0}", feed.Version)
        : Loc.L("设置（Ctrl+,）");

    public bool AutoCheck
    {
        // Reads as on when settings have not loaded, but the setter then does nothing.
        get => ThemeService.Settings?.AutoCheckUpdates ?? true;
        set
        {
            var settings = ThemeService.Settings;
            // An unchanged value returns early, with no log line and no change notification.
            if (settings is null || settings.AutoCheckUpdates == value) return;
            settings.SetAutoCheckUpdates(value);
            AppLog.Write("update", $"autoCheckUpdates -> {value}");
            OnPropertyChanged();
        }
    }

    public string LastCheckText => ThemeService.Settings?.LastUpdateCheckUtc is { } value
        ? Loc.Lf("上次检查：{0}", value.ToLocalTime().ToString("yyyy-MM-dd HH:mm"))
        : Loc.L("还没有检查过。");

    [RelayCommand]
    private Task CheckAsync() => RunCheckAsync(manual: true);

    /// <summary>
    /// On launch, quietly - only when the schedule says a check is due. Waits a few seconds
    /// first so the app has finished opening before it reaches for the network.
    /// </summary>
    public async Task AutoCheckOnLaunchAsync()
    {
        if (!AutoCheck || ConfigurationProblem is not null) return;
        if (!UpdateSchedule.IsDue(ThemeService.Settings?.LastUpdateCheckUtc, DateTimeOffset.UtcNow)) return;

        await Task.Delay(TimeSpan.FromSeconds(8));
        // Rechecked after the wait because during those 8 seconds the user may have turned
        // auto-check off or started a check.
        if (!AutoCheck || IsChecking || IsDownloading) return;

        await RunCheckAsync(manual: false);
    }

    private async Task RunCheckAsync(bool manual)
    {
        // Both the command and the launch path pass through this guard, so a second call made
        // during a check returns here.
        if (!CanCheck) return;

        IsChecking = true;
        if (manual) SetStatus(LocText.L("正在检查更新…"), isError: false);

        UpdateCheckResult result;
        try
        {
            result = await UpdateService.CreateClient().CheckAsync(UpdateService.CurrentVersion!.Value);
        }
        finally
        {
            // Cleared even if CheckAsync throws. In that case the last-check time is not recorded.
            IsChecking = false;
        }

        // Recorded after every completed check, whatever its kind; the launch schedule reads this
        // time.
        ThemeService.Settings?.SetLastUpdateCheckUtc(DateTimeOffset.UtcNow);
        OnPropertyChanged(nameof(LastCheckText));

        AppLog.Write("update", $"{(manual ? "manual" : "auto")} check {UpdateService.FeedUrl}: {result.Kind}" +
            (result.Feed is null ? "" : $" feed=v{result.Feed.Version}") +
            (result.LogDetail is null ? "" : $" ({result.LogDetail})"));

        switch (result.Kind)
        {
            case UpdateCheckKind.Available:
                // A different version makes any downloaded installer useless. The same version
                // keeps it, so installing can skip the download.
                if (Available?.Version != result.Feed!.Version) DiscardDownload();
                Available = result.Feed;
                SetStatus(result.Message, isError: false);
                break;

            case var _ when !manual:
                // A background check only speaks up when there is something new.
                break;

            default:
                // Only UpToDate withdraws the offer. A failed manual check keeps an update found
                // earlier.
                if (result.Kind is UpdateCheckKind.UpToDate)
                {
                    DiscardDownload();
                    Available = null;
                }
                SetStatus(result.Message, isError: result.Kind is UpdateCheckKind.Failed);
                break;
        }
    }

    [RelayCommand]
    private async Task InstallAsync()
    {
        var feed = Available;
        if (feed is null || !IsInstalledCopy) return;

        // The downloaded path is kept between clicks. After the prompt is declined, the next click
        // goes straight to confirming.
        if (installerPath is null)
        {
            // Downloading does not close anything, and is the long part - a slow connection is
            // several tens of megabytes - so it gets its own progress line and its own way out.
            downloadCts = new CancellationTokenSource();
            IsDownloading = true;
            DownloadPercent = 0;
            SetStatus(LocText.Lf("正在下载 v{0}…", feed.Version), isError: false);

            // Progress<T> raises its callback on the context it was created on, here the UI
            // thread, so properties are set directly.
            var progress = new Progress<(long Done, long Total)>(p =>
            {
                // An unknown total (0) shows 0% instead of dividing by zero. Dividing by 1,048,576
                // gives MB: 31,457,280 of 62,914,560 bytes shows 50%, 30.0 / 60.0 MB.
                DownloadPercent = p.Total > 0 ? 100.0 * p.Done / p.Total : 0;
                SetStatus(LocText.Lf("正在下载 v{0}：{1:0}%（{2:0.0} / {3:0.0} MB）",
                    feed.Version, DownloadPercent, p.Done / 1_048_576.0, p.Total / 1_048_576.0), isError: false);
            });

            UpdateDownloadResult result;
            try
            {
                result = await UpdateService.CreateClient().DownloadAsync(feed, UpdateService.UpdatesDir, progress, downloadCts.Token);
            }
            catch (OperationCanceledException)
            {
                AppLog.Write("update", "download cancelled by user");
                SetStatus(LocText.L("已取消下载。"), isError: false);
                // Returns before installerPath is set, so the next click downloads again.
                return;
            }
            finally
            {
                IsDownloading = false;
                downloadCts.Dispose();
                // Nulled so that CancelDownload, once the download has ended, has nothing to
                // cancel.
                downloadCts = null;
            }

            AppLog.Write("update", $"download v{feed.Version} from {feed.Url}: {(result.Succeeded ? "ok " + result.InstallerPath : "failed (" + result.LogDetail + ")")}");
            SetStatus(result.Message, isError: !result.Succeeded);
            if (!result.Succeeded) return;

            installerPath = result.InstallerPath;
            OnPropertyChanged(nameof(InstallButtonText));
        }

        // Checked after the download because a job may have started while it ran.
        if (workInProgress())
        {
            SetStatus(LocText.L("还有任务在处理，完成或停止后再点「立即安装」。"), isError: true);
            return;
        }

        if (!ThemedDialog.Confirm(
                Loc.Lf("AutoVoiceover 会先关闭，安装 v{0} 后自动重新打开，大约需要半分钟。\n\n现在安装吗？", feed.Version),
                Loc.L("安装更新")))
        {
            // Declining keeps the installer; the button now offers to install at once.
            SetStatus(LocText.Lf("v{0} 已下载，随时可以点「立即安装」。", feed.Version), isError: false);
            return;
        }

        // Scheduled before the window closes, because the installer must run after this process
        // has exited.
        UpdateService.ScheduleInstall(installerPath, feed.Version);

        var window = System.Windows.Application.Current.MainWindow;
        window?.Close();

        if (window is not null && window.IsLoaded && window.IsVisible)
        {
            // The app refused to close (MainWindow's Closing cancels while a job is running,
            // and the check above is against a snapshot), so running the installer would
            // replace files the running process still has open. The task queued for the
            // same has to come back out.
            UpdateService.CancelScheduledInstall();
            SetStatus(LocText.L("没有关闭 AutoVoiceover，更新没有安装。"), isError: true);
        }
    }

    /// <summary>
    /// Reports how the last scheduled install went, if there is a result waiting.
    /// </summary>
    public void ReportPendingResult()
    {
        // The pattern fails when there is no pending result, and the method returns.
        if (UpdateService.TakePendingResult() is not var (log, outcome)) return;

        if (outcome == PendingUpdateOutcome.Succeeded)
        {
            SetStatus(LocText.Lf("已更新到 v{0}。", UpdateService.CurrentVersion!), isError: false);
            return;
        }

        var message = LocText.Lf(
            "更新没有装上，现在仍是 v{0}。\n安装日志：{1}\n可以在「设置 ▸ 软件更新」里重试。",
            UpdateService.CurrentVersion!, log.LogPath);
        SetStatus(message, isError: true);
        // A failed install is shown in the status line and also as a dialog, since the settings
        // window may not be open.
        ThemedDialog.Warn(message.ToString(), Loc.L("软件更新"));
    }

    private void DiscardDownload()
    {
        // The path is cleared with the files it pointed to, and the button text goes back to
        // downloading.
        installerPath = null;
        UpdateService.CleanUpdatesDir();
        OnPropertyChanged(nameof(InstallButtonText));
    }

    [RelayCommand]
    private void CancelDownload() => downloadCts?.Cancel();

    protected override void OnLanguageChanged()
    {
        // StatusText holds only rendered text. Rebuilding it from the LocText lets the message
        // follow the new language.
        if (statusSource is not null) StatusText = statusSource;
    }

    private void SetStatus(LocText text, bool isError)
    {
        // Every status change goes through here, so statusSource and StatusText always match.
        statusSource = text;
        StatusText = text;
        StatusIsError = isError;
    }
}
