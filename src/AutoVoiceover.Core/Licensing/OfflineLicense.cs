/*
 * Defines the decoded offline license record and the errors an offline activation code check can
 * raise, with an exception that turns each error into a localized message for the user.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Licensing;

public sealed record OfflineLicense(string Product, string LicenseType, string Hwid, string InstallationId, long IssuedAt, long ExpiresAt, int Version)
{
    /// <summary>
    /// An ExpiresAt of zero marks a lifetime license, so zero must never be read as an expiry time.
    /// </summary>
    public bool IsLifetime => ExpiresAt == 0;
}

public enum OfflineLicenseError
{
    MalformedCode,
    InvalidPublicKey,
    InvalidSignature,
    InvalidPayload,
    WrongProduct,
    DeviceMismatch,
    Expired,
}

public sealed class OfflineLicenseException : Exception
{
    public OfflineLicenseException(OfflineLicenseError error) => Error = error;

    public override string Message => Describe(Error);

    public OfflineLicenseError Error { get; }

    /// <summary>
    /// Reason hands Describe to LocText.Of as a delegate, while Message calls it directly.
    /// </summary>
    public LocText Reason => LocText.Of(() => Describe(Error));

    /// <summary>
    /// Any value outside the listed errors falls through to a generic invalid-code message.
    /// </summary>
    public static string Describe(OfflineLicenseError e) => e switch
    {
        OfflineLicenseError.MalformedCode => Loc.L("离线激活码格式不正确，请确认完整复制后重试。"),
        OfflineLicenseError.InvalidPublicKey => Loc.L("离线授权配置异常，请联系客服。"),
        OfflineLicenseError.InvalidSignature => Loc.L("离线激活码无效，请确认是否由官方客服签发。"),
        OfflineLicenseError.InvalidPayload => Loc.L("离线激活码内容异常，请联系客服重新签发。"),
        OfflineLicenseError.WrongProduct => Loc.L("这组离线激活码不适用于本软件。"),
        OfflineLicenseError.DeviceMismatch => Loc.L("这组离线激活码只能在指定设备上使用。"),
        OfflineLicenseError.Expired => Loc.L("这组离线激活码已过期，请联系客服重新签发。"),
        _ => Loc.L("离线激活码无效。"),
    };
}
