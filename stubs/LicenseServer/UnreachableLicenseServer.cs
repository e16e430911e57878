// Stand-in for the licence server, which can't be had here: it refuses every call as an unreachable
// server does, so the app stays on its trial and offers the offline request-code route.
using AutoVoiceover.Core.Licensing;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.LicenseServer;

public sealed class UnreachableLicenseServer : ILicenseBackend
{
    private static LicenseException Unreachable() => new("unreachable",
        LocText.L("连不上授权服务器，请检查网络后重试；也可以复制机器码申请离线激活码。"), canUseOfflineFallback: true);

    public Task<LicenseStatus> GetStatusAsync(string hwid) => Task.FromException<LicenseStatus>(Unreachable());

    public Task<RedeemResult> RedeemAsync(string key, string hwid, string platform, string installationId,
        Action<string> onConnectionStatus) => Task.FromException<RedeemResult>(Unreachable());

    public Task<bool> DeactivateAsync(string hwid, string installationId) => Task.FromException<bool>(Unreachable());
}
