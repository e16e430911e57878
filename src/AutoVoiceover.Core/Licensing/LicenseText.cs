using System;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Licensing;

/// <summary>
/// Pure, localized copy for the license gate and status pill. Each text is READ in the current
/// language, so an open pane re-reads the right string whenever the host rebuilds it.
/// </summary>
public static class LicenseText
{
    /// <summary>Title of the gate dialog shown when a blocked action is attempted.</summary>
    public static string GateTitle => Loc.L("需要激活 Pro");

    /// <summary>
    /// Message of the gate dialog.
    /// </summary>
    public static string GateMessage =>
        Loc.L("试用已结束。请到设置（Ctrl+,）▸「会员与授权」输入激活码后继续使用。");

    /// <summary>Title of the deactivate confirmation dialog.</summary>
    public static string DeactivateTitle => Loc.L("解绑此设备？");

    /// <summary>
    /// Message of the deactivate confirmation dialog.
    /// </summary>
    public static string DeactivateMessage =>
        Loc.L("解绑后这台设备会立即降级为免费版，激活码可以在另一台设备上使用。");

    /// <summary>Status line under the license pane header.</summary>
    public static string StatusLine(bool isPro, string? statusText, int? daysRemaining, bool isTrialActive,
                                    int trialDaysRemaining, bool isLifetime = false, DateTimeOffset? expiresAt = null,
                                    bool isExpired = false)
    {
        // Order matters: a paid license beats a trial and expiry, and within Pro, lifetime beats
        // any expiry date.
        if (isPro)
        {
            if (isLifetime) return Loc.L("当前版本：永久 Pro");
            // The dated form needs both the expiry and the day count; with only one, the cached
            // statusText is used instead.
            if (expiresAt is { } expiry && daysRemaining is { } effectiveDays)
            {
                // The expiry is shown in local time, so the printed date can differ by a day from
                // the stored UTC date.
                return Loc.Lf("当前版本：Pro，有效期至 {0:yyyy-MM-dd}，剩余 {1} 天", expiry.ToLocalTime(), effectiveDays);
            }
            // The cached statusText is returned as stored and is not passed through Loc.
            if (!string.IsNullOrEmpty(statusText)) return statusText;
            if (daysRemaining is { } days) return Loc.Lf("当前版本：Pro，剩余 {0} 天", days);
            return Loc.L("当前版本：Pro");
        }
        // A live trial hides isExpired.
        if (isTrialActive) return Loc.Lf("试用中，剩余 {0} 天", trialDaysRemaining);
        if (isExpired)
        {
            return expiresAt is { } expiry
                ? Loc.Lf("已到期（{0:yyyy-MM-dd}）：输入新的激活码继续使用", expiry.ToLocalTime())
                : Loc.L("已到期：输入新的激活码继续使用");
        }
        return Loc.L("免费版：输入激活码解锁全部功能");
    }

    /// <summary>Status pill label (brand: "Pro", "试用"). Shared so width previews match the pill.</summary>
    public static string PillLabel(bool isPro, bool isTrialActive, int trialDaysRemaining)
    {
        if (isPro) return "Pro";
        return isTrialActive ? Loc.Lf("试用 · 剩余 {0} 天", trialDaysRemaining) : Loc.L("激活 Pro");
    }

    /// <summary>
    /// The brush TOKEN name for the header status: paid = success, live trial = accent, otherwise
    /// quaternary. Returned as a token name, not a resolved color.
    /// </summary>
    public static string StatusToken(bool isPro, bool isTrialActive) => isPro
        ? "Success"
        : (isTrialActive ? "Accent" : "TextQuaternary");
}
