/*
 * Presents license and activation state to the UI by reading everything from a shared
 * LicenseManager and the local activation service. Whenever either source raises Changed, Refresh
 * runs on the UI dispatcher. It re-notifies every computed property and raises AccessChanged only
 * when Pro access actually flips. Commands let the user activate a code, deactivate this device
 * after confirmation, copy the offline request code, and open settings through a host-supplied
 * callback. Deactivation messages are also kept as LocText so they can be re-shown after a
 * language switch.
 */
using System.Windows;
using System.Windows.Threading;
using AutoVoiceover.App.Localization;
using AutoVoiceover.App.Services;
using AutoVoiceover.App.Views;
using AutoVoiceover.Core.Licensing;
using AutoVoiceover.Core.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AutoVoiceover.App.ViewModels;

public partial class LicenseViewModel : LocalizedObservable
{
    private readonly Dispatcher dispatcher;
    /// <summary>
    /// Last HasProAccess value seen by Refresh. It is seeded in the constructor so the first
    /// refresh does not report a toggle that never happened.
    /// </summary>
    private bool lastAccess;

    public LicenseViewModel(LicenseManager manager)
    {
        Manager = manager;
        // Falls back to the current thread's dispatcher when no WPF Application exists.
        dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        lastAccess = manager.HasProAccess;
        // BeginInvoke queues Refresh on the UI thread, so change events raised on background
        // threads can safely touch bound properties.
        manager.Changed += () => dispatcher.BeginInvoke(Refresh);
        LicenseService.Local.Changed += () => dispatcher.BeginInvoke(Refresh);
    }

    public LicenseManager Manager { get; }

    /// <summary>
    /// Raised (on the UI thread) only when access actually toggles.
    /// </summary>
    public event Action<bool>? AccessChanged;

    public Action? OpenSettings { get; set; }

    public bool IsPro => Manager.IsPro;

    public bool IsTrialActive => Manager.IsTrialActive;

    public bool HasProAccess => Manager.HasProAccess;

    public string PillLabel => LicenseText.PillLabel(
        Manager.IsPro, Manager.IsTrialActive, Manager.TrialDaysRemaining);

    /// <summary>
    /// Accent styling marks the free state: neither a paid license nor a running trial.
    /// </summary>
    public bool PillIsAccent => !Manager.IsPro && !Manager.IsTrialActive;

    public string? StatusLine => LicenseText.StatusLine(
        Manager.IsPro, Manager.StatusText, Manager.DaysRemaining,
        Manager.IsTrialActive, Manager.TrialDaysRemaining,
        Manager.IsLifetime, Manager.ExpiresAt, Manager.IsMembershipExpired);

    public string StatusToken => LicenseText.StatusToken(Manager.IsPro, Manager.IsTrialActive);

    private static bool LocalIsActive => LicenseService.Local.Status.State == LocalActivationState.Active;

    /// <summary>
    /// Local activation takes precedence. Otherwise a running trial shows its remaining days, and
    /// anything else prompts for a code.
    /// </summary>
    private string LocalPillLabel()
    {
        if (LocalIsActive) return Loc.L("已激活");
        return Manager.IsTrialPeriodActive
            ? LicenseText.PillLabel(false, true, Manager.TrialDaysRemaining)
            : Loc.L("输入激活码");
    }

    private string LocalStatusLine()
    {
        var status = LicenseService.Local.Status;
        if (status.State == LocalActivationState.Active)
        {
            // Relies on ExpiresAt being set whenever the state is Active, and converts it to local
            // time before formatting the date.
            return Loc.Lf("本机激活码有效期至 {0:yyyy-MM-dd}。", status.ExpiresAt!.Value.ToLocalTime());
        }

        if (Manager.IsTrialPeriodActive)
            return LicenseText.StatusLine(false, null, null, true, Manager.TrialDaysRemaining, false, null, false);

        // Only the Expired state names an expiry date; every other inactive state without a trial
        // gets the trial-ended prompt.
        return status.State == LocalActivationState.Expired
            ? Loc.Lf("本机激活码已于 {0:yyyy-MM-dd} 到期，请输入新的激活码。", status.ExpiresAt!.Value.ToLocalTime())
            : Loc.L("免费试用已结束，请输入本机激活码。");
    }

    public bool IsBusy => Manager.Phase.IsLoading;

    /// <summary>
    /// An idle phase yields null so no message line is shown.
    /// </summary>
    public string? PhaseMessage => Manager.Phase.Kind == ActivationPhaseKind.Idle ? null : Manager.Phase.Message;

    public bool PhaseIsError => Manager.Phase.IsError;

    /// <summary>
    /// The connection status is exposed only while an activation call is loading.
    /// </summary>
    public string? ConnectionStatus => IsBusy ? Manager.ConnectionStatus : null;

    public bool ShowRedeem => !Manager.IsPro;

    public bool ShowDeactivate => Manager.IsPro;

    public bool ShowOfflineHint => Manager.CanRequestOfflineActivation;

    [ObservableProperty] private string codeInput = "";
    [ObservableProperty] private bool isDeactivating;
    [ObservableProperty] private string? deactivateError;
    /// <summary>
    /// The LocText fields hold the message itself so OnLanguageChanged can reassign it to the
    /// string properties in the new language.
    /// </summary>
    private LocText? deactivateErrorText;
    [ObservableProperty] private string? deactivateNotice;
    private LocText? deactivateNoticeText;
    [ObservableProperty] private bool copiedMachineCode;

    partial void OnCodeInputChanged(string value) => ActivateCommand.NotifyCanExecuteChanged();

    protected override void OnLanguageChanged()
    {
        DeactivateError = deactivateErrorText;
        DeactivateNotice = deactivateNoticeText;
    }

    /// <summary>
    /// Recompute every label from the shared manager and notify; raise AccessChanged
    /// (and log the switch) only when the gating flips.
    /// </summary>
    private void Refresh()
    {
        // An empty property name tells bindings that every property changed, since all of them are
        // computed from the manager.
        OnPropertyChanged(string.Empty);
        ActivateCommand.NotifyCanExecuteChanged();

        var access = Manager.HasProAccess;
        // Example: lastAccess is false and a trial starts, so access becomes true and the change
        // is logged and raised; a later refresh that still reads true returns here.
        if (access == lastAccess) return;
        lastAccess = access;
        AppLog.Write("license", $"access changed -> {access} (activated={Manager.IsActivated}, trialActive={Manager.IsTrialActive})");
        AccessChanged?.Invoke(access);
    }

    /// <summary>
    /// Disabled while a request is loading or when the code is empty or whitespace only.
    /// </summary>
    private bool CanActivate() => !Manager.Phase.IsLoading && CodeInput.Trim().Length > 0;

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private async Task Activate()
    {
        deactivateNoticeText = null;
        DeactivateNotice = null;
        await Manager.ActivateAsync(CodeInput).ConfigureAwait(true);
        // The typed code is cleared only when activation produced a Pro license, so a failed
        // attempt keeps it for correction.
        if (Manager.IsPro) CodeInput = "";
        Refresh();
    }


    [RelayCommand]
    private async Task Deactivate()
    {
        // Cancelling the confirmation leaves the current messages and state untouched.
        if (!ThemedDialog.Confirm(LicenseText.DeactivateMessage, LicenseText.DeactivateTitle)) return;

        deactivateErrorText = null;
        DeactivateError = null;
        deactivateNoticeText = null;
        DeactivateNotice = null;
        IsDeactivating = true;
        try
        {
            // A null result leaves no notice displayed.
            deactivateNoticeText = await Manager.DeactivateCurrentDeviceAsync().ConfigureAwait(true);
            DeactivateNotice = deactivateNoticeText;
            if (deactivateNoticeText is not null)
            {
                AppLog.Write("license", "deactivate synced to free: " + deactivateNoticeText);
            }
        }
        catch (LicenseException ex)
        {
            // Only LicenseException is turned into a displayed error; other exceptions propagate
            // out of the command.
            deactivateErrorText = ex.Reason;
            DeactivateError = deactivateErrorText;
            AppLog.Write("license", $"deactivate failed: code={ex.Code} {ex.Message}");
        }
        finally
        {
            IsDeactivating = false;
        }

        Refresh();
    }

    [RelayCommand]
    private async Task CopyMachineCode()
    {
        try
        {
            Clipboard.SetText(Manager.OfflineActivationRequestCodeText());
        }
        catch (Exception ex)
        {
            // Surface failure instead of a silent false "copied".
            AppLog.Write("license", $"copy machine code failed: {ex.Message}");
            return;
        }

        CopiedMachineCode = true;
        // Resuming on the UI thread lets the copied flag be reset three seconds later from the
        // bound context.
        await Task.Delay(3000).ConfigureAwait(true);
        CopiedMachineCode = false;
    }

    [RelayCommand]
    private void ShowLicenseSettings() => OpenSettings?.Invoke();

}
