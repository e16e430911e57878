using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace AutoVoiceover.Core.Licensing;

/// <summary>
/// Verifies an offline license code. Needs neither the network nor native crypto: the only
/// crypto primitive is the managed Ed25519 from BouncyCastle.
///
/// Wire format:
///   AUTOVOICEOVER-OFF1-{base64(payload)}-SIG-{base64(signature)}
/// The signature is computed over the payload bytes exactly as they appear between the two
/// markers.
/// </summary>
public sealed class OfflineLicenseVerifier
{
    /// <summary>Grammar prefix of an offline code. Case-sensitive.</summary>
    public const string Prefix = "AUTOVOICEOVER-OFF1-";

    /// <summary>
    /// Standard base64 never contains '-', so in a well-formed code this marker can only appear
    /// between the two segments.
    /// </summary>
    private const string SignatureSeparator = "-SIG-";
    private const string ProductName = "autovoiceover";

    /// <summary>The production Ed25519 public key, base64 of the raw 32-byte key.</summary>
    public const string ProductionPublicKeyBase64 = "+1jf6Faj5HbvoREIuT26VQ5HDcSsUGf8h7A62yaewvc=";

    /// <summary>
    /// Holds exactly Ed25519.PublicKeySize bytes once the constructor returns.
    /// </summary>
    private readonly byte[] publicKey;
    private readonly Func<DateTimeOffset> now;

    /// <param name="publicKeyBase64">Base64 of the raw 32-byte Ed25519 public key.</param>
    /// <param name="now">Clock for the expiry check, injectable so tests are deterministic;
    /// production uses the wall clock.</param>
    public OfflineLicenseVerifier(string publicKeyBase64, Func<DateTimeOffset>? now = null)
    {
        byte[] key;
        try
        {
            key = Convert.FromBase64String(publicKeyBase64);
        }
        catch (FormatException)
        {
            throw new OfflineLicenseException(OfflineLicenseError.InvalidPublicKey);
        }

        // Also check that the key is a valid point, so degenerate keys are rejected up front.
        if (key.Length != Ed25519.PublicKeySize || !Ed25519.ValidatePublicKeyPartial(key, 0))
        {
            // The length is checked first, so ValidatePublicKeyPartial only ever sees a full
            // 32-byte key. Any key that fails either check is rejected before a verifier exists.
            throw new OfflineLicenseException(OfflineLicenseError.InvalidPublicKey);
        }

        publicKey = key;
        // Only the Unix-seconds value of the clock is used, so the offset of the returned time
        // does not matter.
        this.now = now ?? (static () => DateTimeOffset.UtcNow);
    }

    /// <summary>The production verifier, keyed to <see cref="ProductionPublicKeyBase64"/>.</summary>
    public static OfflineLicenseVerifier Production(Func<DateTimeOffset>? now = null) =>
        new(ProductionPublicKeyBase64, now);

    /// <summary>
    /// Whether the trimmed text starts with the offline grammar prefix.
    /// </summary>
    public static bool IsOfflineCode(string code)
    {
        // Trims exactly as Verify does, so any code accepted here also passes Verify's prefix
        // check. A differently cased prefix is not recognized.
        return code.Trim().StartsWith(Prefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Verify a code against the current device identity (and install identity, when the license
    /// is install-bound). Returns the license only when every step passes; throws an
    /// <see cref="OfflineLicenseException"/> with the exact error otherwise.
    ///
    /// When both the license carries an 'installation_id' and the caller passes an
    /// <paramref name="currentInstallationId"/>, they must match. A license without an
    /// installation id is checked against the hardware id only.
    /// This method does not consult any revocation store.
    /// </summary>
    public OfflineLicense Verify(string rawCode, string currentHwid, string? currentInstallationId = null)
    {
        // Trim once and split against the trimmed text.
        var trimmed = rawCode.Trim();
        if (!trimmed.StartsWith(Prefix, StringComparison.Ordinal))
        {
            throw new OfflineLicenseException(OfflineLicenseError.MalformedCode);
        }

        // Everything after the prefix, of the form "{payload}-SIG-{signature}".
        var body = trimmed[Prefix.Length..];

        // Exactly one '-SIG-' separator between the payload and signature segments. A payload or
        // signature that itself contains '-SIG-' yields more than two parts and is malformed.
        var parts = body.Split(SignatureSeparator);
        // A missing separator gives one part, and a repeated separator gives three or more parts.
        // Both cases are malformed.
        if (parts.Length != 2)
        {
            throw new OfflineLicenseException(OfflineLicenseError.MalformedCode);
        }

        byte[] payload;
        byte[] signature;
        try
        {
            // An empty segment decodes to zero bytes, and the signature check below rejects it.
            payload = Convert.FromBase64String(parts[0]);
            signature = Convert.FromBase64String(parts[1]);
        }
        catch (FormatException)
        {
            throw new OfflineLicenseException(OfflineLicenseError.MalformedCode);
        }

        // The length is checked before Verify, which reads a full 64-byte signature from offset 0.
        // The signature covers the decoded payload bytes and is checked before any JSON parsing,
        // so unsigned bytes never reach the parser.
        if (signature.Length != Ed25519.SignatureSize ||
            !Ed25519.Verify(signature, 0, publicKey, 0, payload, 0, payload.Length))
        {
            throw new OfflineLicenseException(OfflineLicenseError.InvalidSignature);
        }

        OfflineLicense? license = Decode(payload);

        if (license is null)
        {
            throw new OfflineLicenseException(OfflineLicenseError.InvalidPayload);
        }

        // This is an ordinal, case-sensitive comparison, so "AutoVoiceover" counts as the wrong
        // product.
        if (license.Product != ProductName)
        {
            throw new OfflineLicenseException(OfflineLicenseError.WrongProduct);
        }

        // An exact ordinal match is required. Differences in case or whitespace in the hardware id
        // count as a mismatch.
        if (license.Hwid != currentHwid)
        {
            throw new OfflineLicenseException(OfflineLicenseError.DeviceMismatch);
        }

        // The install check runs only when both ids are present. An install-bound license still
        // passes when the caller supplies no installation id.
        if (license.InstallationId is not null && currentInstallationId is not null &&
            license.InstallationId != currentInstallationId)
        {
            throw new OfflineLicenseException(OfflineLicenseError.DeviceMismatch);
        }

        // expires_at == 0 means "never expires" (lifetime).
        if (license.ExpiresAt > 0 && now().ToUnixTimeSeconds() > license.ExpiresAt)
        {
            throw new OfflineLicenseException(OfflineLicenseError.Expired);
        }

        return license;
    }

    /// <summary>Decodes the authenticated payload once its signature has verified. Returns null
    /// for any payload that is not a JSON object with the expected fields, including invalid
    /// UTF-8.</summary>
    private static OfflineLicense? Decode(byte[] payload)
    {
        try
        {
            // A JSON root that is an array, string or number, or the literal null, yields null
            // here.
            var node = JsonNode.Parse(payload) as JsonObject;
            if (node is null)
            {
                return null;
            }

            // An object or array under installation_id is not a JsonValue and yields null. The
            // check below catches it.
            var installationId = node["installation_id"] as JsonValue;
            string? installationIdValue = installationId is not null &&
                installationId.TryGetValue<string>(out var s)
                    ? s
                    : null;

            // A present but non-string installation_id (number, bool, array) is a malformed
            // payload: treating it as null would downgrade it to the device-only check.
            if (node["installation_id"] is JsonNode installationIdRaw &&
                installationIdRaw.GetValueKind() != JsonValueKind.Null &&
                installationIdValue is null)
            {
                return null;
            }

            // A missing required field dereferences null, and a field of the wrong type throws.
            // Both are caught below and become null. The version is read but never compared.
            return new OfflineLicense(
                node["product"]!.GetValue<string>(),
                node["license_type"]!.GetValue<string>(),
                node["hwid"]!.GetValue<string>(),
                installationIdValue,
                node["issued_at"]!.GetValue<long>(),
                node["expires_at"]!.GetValue<long>(),
                node["version"]!.GetValue<int>());
        }
        catch (Exception ex) when (
            ex is JsonException or InvalidOperationException or NullReferenceException or FormatException)
        {
            // Only these exception types turn into null. Any other exception propagates out of
            // Verify.
            return null;
        }
    }
}
