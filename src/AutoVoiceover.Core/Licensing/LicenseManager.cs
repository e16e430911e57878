using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Licensing;

/// <summary>Where <see cref="LicenseManager"/> asks its clock, where the trial record lives, and who it reports to.</summary>
public sealed class LicenseEnvironment
{
    /// <summary>
    /// The clock — UTC, exactly as it comes back. <c>TimeProvider.GetUtcNow</c> is the natural adapter.
    /// </summary>
    public required Func<DateTimeOffset> Now { get; init; }

    /// <summary>The offline trial record.</summary>
    public required TrialStore Trial { get; init; }

    /// <summary>The cached license.</summary>
    public required LicenseCache Cache { get; init; }

    /// <summary>The hardware identity used for activation.</summary>
    public required DeviceIdentity Device { get; init; }

    /// <summary>The status / redeem / deactivate backend.</summary>
    public required ILicenseBackend Backend { get; init; }

    /// <summary>Offline activation verifier.</summary>
    public OfflineLicenseVerifier? Offline { get; init; }

    /// <summary>Diagnostic sink for operational events worth a breadcrumb. Makes no decision.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>Used for the offline activation request code.</summary>
    public string AppVersion { get; init; } = "unknown";

    /// <summary>Sent as <c>platform</c> on redeem.</summary>
    public string Platform { get; init; } = "windows";

    /// <summary>Delay before the binding phase is shown.</summary>
    public TimeSpan ValidatingDelay { get; init; } = TimeSpan.FromMilliseconds(350);

    /// <summary>How long a successful activation's result stays on screen before returning to idle.</summary>
    public TimeSpan SuccessClearDelay { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>Schedules the trial-expiry timer (off in tests so no ambient timers fire late).</summary>
    public bool ArmExpiryTimer { get; init; } = true;

    /// <summary>
    /// Longest single wait handed to the expiry timer. Longer waits are clamped to it, and the
    /// trial is re-evaluated (and the timer re-armed) when it fires.
    /// </summary>
    public TimeSpan MaxTimerChunk { get; init; } = TimeSpan.FromHours(1);
}

/// <summary>
/// One activation attempt's observable state: its kind and, for results, the text to show.
/// </summary>
public sealed record ActivationPhase(ActivationPhaseKind Kind, LocText? Text = null)
{
    /// <summary>The at-rest phase — nothing happening, the activation pane invites a code.</summary>
    public static readonly ActivationPhase Idle = new(ActivationPhaseKind.Idle);

    /// <summary>True while an activation is in flight.</summary>
    public bool IsLoading => Kind is ActivationPhaseKind.Validating or ActivationPhaseKind.Binding;

    /// <summary>True when the code was not accepted.</summary>
    public bool IsError => Kind == ActivationPhaseKind.Failed;

    /// <summary>The visible text, resolved for the CURRENT language.</summary>
    public string Message => Kind switch
    {
        ActivationPhaseKind.Idle => Loc.L("输入激活码以解锁 Pro。"),
        ActivationPhaseKind.Validating => Loc.L("正在验证授权…"),
        ActivationPhaseKind.Binding => Loc.L("正在绑定设备…"),
        _ => Text?.ToString() ?? ""
    };
}

/// <summary>
/// Orchestrator for a desktop host: offline trial, on-launch refresh, redeem, phase + status.
/// The host names the clock, the trial record and the reporting path through
/// <see cref="LicenseEnvironment"/>.
/// </summary>
public sealed class LicenseManager : IDisposable
{
    private readonly LicenseEnvironment env;

    /// <summary>A guard against touching one instance's state from two threads at once.</summary>
    private readonly object gate = new();

    private Timer? expiryTimer;

    /// <summary>
    /// The ONE current phase this manager publishes. The host reads it through <see cref="Phase"/>
    /// and reacts to <see cref="Changed"/>.
    /// </summary>
    private ActivationPhase phase = ActivationPhase.Idle;

    private bool didRefreshOnLaunch;
    private int successToken;
    private bool isActivated;
    private string statusText;
    private int? daysRemaining;
    private bool isLifetime;
    private string? expiresAt;
    private bool isExpired;
    private bool isTrialActive;
    private bool trialPeriodActive;
    private int trialDaysRemaining;
    private bool canRequestOfflineActivation;
    private string connectionStatus;
    private TimeSpan? nextTrialCheck;
    private string? offlineCode;

    public LicenseManager(LicenseEnvironment env)
    {
        this.env = env;
        // Restore the cached status on launch so the UI is usable before the first refresh lands.
        var cached = env.Cache.Load();
        isActivated = cached.IsPro;
        statusText = cached.StatusText;
        daysRemaining = cached.DaysRemaining;
        isLifetime = cached.IsLifetime;
        expiresAt = cached.ExpiresAt;
        isExpired = cached.IsExpired;
        offlineCode = cached.OfflineCode;
        RestoreOfflineLicenseIfValid();
        ReevaluateTrial();
    }

    /// <summary>Raised (on arbitrary threads) whenever <see cref="Phase"/> or this state changes.</summary>
    public event Action? Changed;

    /// <summary>Whether this device has a current activation.</summary>
    public bool IsActivated { get { lock (gate) return isActivated; } }

    /// <summary>Alias kept for consumer compatibility.</summary>
    public bool IsPro => IsActivated;

    /// <summary>Whether the offline trial is active (not activated, trial not expired).</summary>
    public bool IsTrialActive { get { lock (gate) return isTrialActive; } }

    /// <summary>Whether the offline trial window is still active.</summary>
    public bool IsTrialPeriodActive { get { lock (gate) return trialPeriodActive; } }

    /// <summary>Approximate days left in the offline trial window.</summary>
    public int TrialDaysRemaining { get { lock (gate) return trialDaysRemaining; } }

    /// <summary>Whether this device may use Pro capabilities right now. Activation wins.</summary>
    public bool HasProAccess { get { lock (gate) return isActivated || isTrialActive; } }

    /// <summary>Human-readable license status.</summary>
    public string StatusText { get { lock (gate) return statusText; } }

    /// <summary>Days remaining reported by the license.</summary>
    public int? DaysRemaining { get { lock (gate) return daysRemaining; } }

    /// <summary>Whether the license is permanent.</summary>
    public bool IsLifetime { get { lock (gate) return isLifetime; } }

    /// <summary>Current UTC membership expiry time when known.</summary>
    public DateTimeOffset? ExpiresAt
    {
        get
        {
            lock (gate)
            {
                return DateTimeOffset.TryParse(expiresAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : null;
            }
        }
    }

    /// <summary>Whether the current membership is after its expiry time.</summary>
    public bool IsMembershipExpired { get { lock (gate) return isExpired; } }

    /// <summary>Activation progress/result. Always equals the latest <see cref="Changed"/> snapshot.</summary>
    public ActivationPhase Phase { get { lock (gate) return phase; } }

    /// <summary>Whether the current online activation failure may create an offline request.</summary>
    public bool CanRequestOfflineActivation { get { lock (gate) return canRequestOfflineActivation; } }

    /// <summary>Short connection status shown while binding.</summary>
    public string ConnectionStatus { get { lock (gate) return connectionStatus; } }

    /// <summary>Suggested delay before the next trial re-check, or null if none needed.</summary>
    public TimeSpan? NextTrialCheck { get { lock (gate) return nextTrialCheck; } }

    /// <summary>This device's hardware identity string.</summary>
    public string Hwid => env.Device.Hwid;

    // ---- Trial ----

    /// <summary>
    /// Re-derives the trial state from the clock and the stored record.
    /// </summary>
    public void ReevaluateTrial()
    {
        var now = env.Now();
        lock (gate)
        {
            var existing = env.Trial.LoadMerged();
            var next = TrialPolicy.Reevaluate(existing ?? TrialPolicy.NewRecord(now), now);
            env.Trial.Save(next);
            if (existing is null)
            {
                env.Log?.Invoke($"trial started: expires {next.ExpiresAt:u}");
            }
            else if (next.Expired && !existing.Expired)
            {
                env.Log?.Invoke($"trial expired (now {now:u}, expiresAt {next.ExpiresAt:u}, lastSeen {existing.LastSeenAt:u})");
            }
            isTrialActive = !isActivated && !next.Expired;
            trialPeriodActive = !next.Expired;
            trialDaysRemaining = TrialPolicy.DaysRemaining(next, now);
            ScheduleExpiryCheck(next, now);
        }
        RaiseChanged();
    }

    /// <summary>Arms (or disarms) the one-shot timer that re-evaluates when the trial window lapses.
    /// A host that drives the check itself with <see cref="ReevaluateTrial"/> passes
    /// <see cref="LicenseEnvironment.ArmExpiryTimer"/> = <c>false</c> and uses
    /// <see cref="NextTrialCheck"/> instead.</summary>
    private void ScheduleExpiryCheck(TrialPolicy.Record record, DateTimeOffset now)
    {
        expiryTimer?.Dispose();
        expiryTimer = null;
        nextTrialCheck = null;
        if (isActivated || TrialPolicy.TimeUntilExpiry(record, now) is not { } wait) return;
        var due = wait + TimeSpan.FromSeconds(1); // just past the window's right edge

        // Clamp to the longest single wait; the re-evaluation re-arms the timer when it fires.
        if (due > env.MaxTimerChunk) due = env.MaxTimerChunk;
        nextTrialCheck = due;
        if (env.ArmExpiryTimer)
        {
            expiryTimer = new Timer(_ => ReevaluateTrial(), null, due, Timeout.InfiniteTimeSpan);
        }
    }

    // ---- Refresh / redeem ----

    /// <summary>
    /// Re-fetches the authoritative status once per launch, regardless of the trial.
    /// </summary>
    public async Task RefreshStatusOnLaunchAsync()
    {
        lock (gate)
        {
            if (didRefreshOnLaunch) return;
            didRefreshOnLaunch = true;
        }
        await RefreshStatusAsync();
    }

    private async Task RefreshStatusAsync()
    {
        if (IsOfflineActivationCached()) return; // Offline activation state does not check online.
        LicenseStatus status;
        try
        {
            status = await env.Backend.GetStatusAsync(Hwid);
        }
        catch (Exception error) when (error is LicenseException or HttpRequestException or TaskCanceledException)
        {
            // Offline / server down: keep the cached status, try again next launch.
            env.Log?.Invoke("status refresh skipped: " + error.Message);
            return;
        }
        env.Log?.Invoke($"status refreshed: isPro={status.IsPro} plan={status.PlanType} days={status.DaysRemaining} state={status.LicenseState}");
        ApplyStatus(status);
    }

    /// <summary>
    /// Activates with a key / token and reveals the success state immediately; connection feedback
    /// is attached to the pending progress banner only when redeeming takes a moment.
    /// </summary>
    public async Task ActivateAsync(string rawKey)
    {
        var key = rawKey.Trim();
        if (key.Length == 0)
        {
            SetPhase(new ActivationPhase(ActivationPhaseKind.Failed, LocText.L("请输入激活码。")));
            return;
        }
        lock (gate)
        {
            canRequestOfflineActivation = false;
            connectionStatus = null;
        }
        if (OfflineLicenseVerifier.IsOfflineCode(key))
        {
            ActivateOffline(key);
            return;
        }
        SetPhase(new ActivationPhase(ActivationPhaseKind.Validating));
        try
        {
            // Stay in the validating phase for a beat before showing the binding line.
            await Task.Delay(env.ValidatingDelay);
            SetPhase(new ActivationPhase(ActivationPhaseKind.Binding));
            var result = await env.Backend.RedeemAsync(key, Hwid, env.Platform, env.Device.InstallationId(), message =>
            {
                lock (gate) connectionStatus = message;
                RaiseChanged();
            });
            // The server is authoritative; a missing isPro counts as granted. A permanent license
            // gets its own line; otherwise the server's text wins, and the localized grant line
            // only stands in when the server sent none.
            var isPro = result.IsPro ?? true;
            LocText grantLine;
            if (result.IsLifetime == true)
            {
                grantLine = LocText.L("欢迎使用 Pro，您的授权已永久激活。");
            }
            else if (result.StatusText is { } serverText)
            {
                grantLine = LocText.Fixed(serverText);
            }
            else
            {
                grantLine = LocText.L("Pro 授权已确认，欢迎回来。");
            }
            env.Log?.Invoke($"redeem ok: isPro={result.IsPro} plan={result.PlanType} lifetime={result.IsLifetime}");
            lock (gate) connectionStatus = null;
            ApplyStatus(new LicenseStatus(isPro, result.PlanType, result.IsLifetime, result.ExpiresAt, null, result.StatusText, null));
            SetPhase(new ActivationPhase(ActivationPhaseKind.Success, grantLine));
            ClearSuccessAfterDelay();
            await RefreshStatusAsync(); // pick up the real daysRemaining
        }
        catch (LicenseException error)
        {
            env.Log?.Invoke($"redeem failed: status={error.StatusCode} code={error.Code} {error.Message}");
            lock (gate)
            {
                connectionStatus = null;
                if (error.CanUseOfflineFallback) canRequestOfflineActivation = true;
            }
            SetPhase(new ActivationPhase(ActivationPhaseKind.Failed, error.Reason));
        }
    }

    /// <summary>Clears a finished failure so the pane returns to the idle invitation; anything else is untouched.</summary>
    public void ResetFailure()
    {
        lock (gate)
        {
            if (phase.Kind != ActivationPhaseKind.Failed) return;
            phase = ActivationPhase.Idle;
            canRequestOfflineActivation = false;
        }
        RaiseChanged();
    }

    /// <summary>Offline activation request text for the current HWID.</summary>
    public string OfflineActivationRequestCodeText()
    {
        return OfflineActivationRequestCode.Make(Hwid, env.AppVersion);
    }

    /// <summary>
    /// Releases this device on the server, drops it to free at once and forgets the offline code so
    /// it is not restored at the next launch. Returns a notice when the server had already released
    /// the device; throws <see cref="LicenseException"/> when the release fails.
    /// </summary>
    public async Task<LocText?> DeactivateCurrentDeviceAsync()
    {
        var alreadyReleased = await env.Backend.DeactivateAsync(Hwid, env.Device.InstallationId());
        env.Log?.Invoke($"deactivate ok: alreadyReleased={alreadyReleased}");
        lock (gate) offlineCode = null;
        ApplyStatus(isPro: false, text: null, days: null);
        return alreadyReleased ? LocText.L("这台设备此前已经解绑，现已同步为免费版。") : null;
    }

    // ---- Status / phase ----

    private void ApplyStatus(LicenseStatus s) =>
        ApplyStatus(s.IsPro, s.StatusText, s.DaysRemaining, s.IsLifetime ?? false, s.ExpiresAt, s.IsExpired);

    private void ApplyStatus(bool isPro, string? text, int? days,
                             bool lifetime = false, string? expires = null, bool expired = false)
    {
        lock (gate)
        {
            isActivated = isPro;
            statusText = text;
            daysRemaining = days;
            isLifetime = lifetime;
            expiresAt = expires;
            isExpired = expired;
            // Keep whatever offline code is already held; the status write never drops it.
            env.Cache.Save(new LicenseCacheData(isPro, text, days, offlineCode, lifetime, expires, expired));
        }
        ReevaluateTrial(); // also raises the change event
    }

    private void ActivateOffline(string code)
    {
        SetPhase(new ActivationPhase(ActivationPhaseKind.Validating));
        try
        {
            var license = VerifyOffline(code);
            lock (gate) offlineCode = code;
            env.Log?.Invoke($"offline activation ok: type={license.LicenseType} lifetime={license.IsLifetime}");
            var grantLine = license.IsLifetime
                ? LocText.L("欢迎使用 Pro，您的离线授权已永久激活。")
                : LocText.L("Pro 离线授权已确认，欢迎回来。");
            ApplyStatus(isPro: true, text: "Offline " + license.LicenseType, days: null);
            SetPhase(new ActivationPhase(ActivationPhaseKind.Success, grantLine));
            ClearSuccessAfterDelay();
        }
        catch (OfflineLicenseException error)
        {
            env.Log?.Invoke($"offline activation failed: {error.Error}");
            SetPhase(new ActivationPhase(ActivationPhaseKind.Failed, error.Reason));
        }
    }

    private void ClearSuccessAfterDelay()
    {
        var token = Interlocked.Increment(ref successToken);
        _ = Task.Delay(env.SuccessClearDelay).ContinueWith(_ =>
        {
            lock (gate)
            {
                if (token != successToken || phase.Kind != ActivationPhaseKind.Success) return;
                phase = ActivationPhase.Idle;
            }
            RaiseChanged();
        }, TaskScheduler.Default);
    }

    private void RestoreOfflineLicenseIfValid()
    {
        if (!HasValidOfflineLicense())
        {
            // A cached offline grant whose code no longer verifies (expired) is not Pro.
            if (statusText?.StartsWith("Offline", StringComparison.Ordinal) ?? false)
                (isActivated, statusText) = (false, null);
            return;
        }
        lock (gate)
        {
            isActivated = true;
            statusText = "Offline lifetime";
            daysRemaining = null;
        }
    }

    private bool HasValidOfflineLicense()
    {
        if (offlineCode is not { } code) return false;
        try
        {
            VerifyOffline(code);
            return true;
        }
        catch (OfflineLicenseException)
        {
            return false;
        }
    }

    private bool IsOfflineActivationCached() => HasValidOfflineLicense()
                                                || (StatusText?.StartsWith("Offline", StringComparison.Ordinal) ?? false);

    private OfflineLicense VerifyOffline(string code) =>
        (env.Offline ?? throw new OfflineLicenseException(OfflineLicenseError.InvalidPublicKey)).Verify(code, Hwid);

    private void SetPhase(ActivationPhase value)
    {
        lock (gate) phase = value;
        RaiseChanged();
    }

    private void RaiseChanged()
    {
        try { Changed?.Invoke(); }
        catch (Exception error) { env.Log?.Invoke("license changed handler failed: " + error.Message); }
    }

    /// <summary>Releases the trial-expiry timer.</summary>
    public void Dispose()
    {
        lock (gate)
        {
            expiryTimer?.Dispose();
            expiryTimer = null;
        }
    }
}
