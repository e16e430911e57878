using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Licensing;

/// <summary>The licence server: status, redeem and deactivate for one device.</summary>
public interface ILicenseBackend
{
    /// <summary>The authoritative status of the device. Throws <see cref="LicenseException"/>.</summary>
    Task<LicenseStatus> GetStatusAsync(string hwid);

    /// <summary>Binds a key to the device. <paramref name="onConnectionStatus"/> receives short
    /// progress lines while the server takes its time. Throws <see cref="LicenseException"/>.</summary>
    Task<RedeemResult> RedeemAsync(string key, string hwid, string platform, string installationId,
        Action<string> onConnectionStatus);

    /// <summary>Releases the device's activation. True when the server had already released it.
    /// Throws <see cref="LicenseException"/>.</summary>
    Task<bool> DeactivateAsync(string hwid, string installationId);
}

/// <summary>The server's word on a device. <see cref="LicenseState"/> is its state name ("active",
/// "expired", …).</summary>
public sealed record LicenseStatus(
    bool IsPro,
    string? PlanType,
    bool? IsLifetime,
    string? ExpiresAt,
    int? DaysRemaining,
    string? StatusText,
    string? LicenseState)
{
    public bool IsExpired => LicenseState == "expired";
}

/// <summary>What a redeem returned. A missing IsPro means granted.</summary>
public sealed record RedeemResult(
    bool? IsPro, string? PlanType, bool? IsLifetime, string? ExpiresAt, string? StatusText);

/// <summary>A licence call that failed: the server refused, or could not be reached.</summary>
public sealed class LicenseException : Exception
{
    public LicenseException(string code, LocText reason, int? statusCode = null, bool canUseOfflineFallback = false)
    {
        Code = code;
        Reason = reason;
        StatusCode = statusCode;
        CanUseOfflineFallback = canUseOfflineFallback;
    }

    public string Code { get; }

    public LocText Reason { get; }

    /// <summary>The HTTP status, when the server answered at all.</summary>
    public int? StatusCode { get; }

    /// <summary>True when the failure is the network's, so an offline request code may help.</summary>
    public bool CanUseOfflineFallback { get; }

    public override string Message => Reason.ToString();
}
