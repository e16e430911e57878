using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace AutoVoiceover.Core.Update;

/// <summary>
/// Verifies an update installer against a minisign signature (prehashed Ed25519 over BLAKE2b-512).
/// </summary>
public static class UpdateSignature
{
    // "ED" = prehashed with BLAKE2b-512.
    static readonly byte[] Prehashed = "ED"u8.ToArray();
    /// <summary>
    /// Also used as the BLAKE2b-512 digest size; both are 64 bytes.
    /// </summary>
    const int SignatureLength = 64;

    /// <summary>Raw (not base64) key length. A key that is not this long is not a key.</summary>
    public const int PublicKeyLength = 32;

    /// <summary>
    /// Decodes base64 <paramref name="text"/>; <c>null</c> when it is empty, not base64, or not
    /// exactly <paramref name="expectedLength"/> bytes.
    /// </summary>
    public static byte[]? DecodeBase64(string? text, int expectedLength)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            var bytes = Convert.FromBase64String(text.Trim());
            return bytes.Length == expectedLength ? bytes : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>Raw 8-byte key id: first 8 bytes of SHA-256 over the raw public key.</summary>
    public static byte[] KeyId(byte[] publicKey) => SHA256.HashData(publicKey)[..8];

    /// <summary>The public half of an Ed25519 seed — used by the tests.</summary>
    public static byte[] PublicKeyFromSeed(byte[] privateSeed) =>
        new Ed25519PrivateKeyParameters(privateSeed, 0).GeneratePublicKey().GetEncoded();

    /// <summary>
    /// A complete <c>.minisig</c>-style signature: prehashed BLAKE2b-512, global = f(sig, trusted
    /// comment) — exactly <see cref="Verify(string,string,byte[],out string)"/> in reverse.
    /// </summary>
    public static string Sign(string filePath, byte[] privateSeed, string trustedComment)
    {
        // The comment fills exactly one line of the signature text. A newline would shift the
        // lines that VerifyPrehashed reads by index.
        if (trustedComment.Contains('\n') || trustedComment.Contains('\r'))
            throw new ArgumentException("trusted comment must be one line", nameof(trustedComment));

        var pub = PublicKeyFromSeed(privateSeed);
        var sig = Ed25519Sign(Blake2b512(filePath), privateSeed);
        // The global signature covers the file signature followed by the comment. A trusted
        // comment therefore cannot be paired with a different file signature.
        var global = Ed25519Sign([.. sig, .. Encoding.UTF8.GetBytes(trustedComment)], privateSeed);
        var text =
            "untrusted comment: signature from Galvilia release key\n" +
            Convert.ToBase64String([.. Prehashed, .. KeyId(pub), .. sig]) +
            "\ntrusted comment: " + trustedComment + "\n" + Convert.ToBase64String(global) + "\n";
        // The whole text is base64-encoded again, which is the form Verify and VerifyPrehashed
        // take as sigFileBase64.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>"timestamp:T\tfile:NAME\tversion:X" — tab-separated, read back with <see cref="TrustedFields"/>.</summary>
    public static string TrustedComment(AppVersion version, string fileName, DateTimeOffset at) =>
        $"timestamp:{at.ToUnixTimeSeconds()}\tfile:{fileName}\tversion:{version}";

    /// <summary>
    /// Verifies <paramref name="filePath"/> against the base64 text of its <c>.minisig</c> file.
    /// </summary>
    /// <returns>
    /// The trusted-comment fields on success; <c>null</c> on any failure, with <paramref name="reason"/>
    /// saying why.
    /// </returns>
    public static IReadOnlyDictionary<string, string>? Verify(string filePath, string sigFileBase64,
        byte[] publicKey, out string reason)
    {
        // Checked before hashing, so a bad key fails without reading the file.
        if (publicKey.Length != PublicKeyLength) { reason = "bad public key"; return null; }

        byte[] digest;
        // A missing file throws FileNotFoundException, an IOException, so it becomes a reason
        // instead of escaping.
        try { digest = Blake2b512(filePath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { reason = "cannot read file: " + e.Message; return null; }

        return VerifyPrehashed(digest, sigFileBase64, publicKey, KeyId(publicKey), out reason);
    }

    public static IReadOnlyDictionary<string, string>? VerifyPrehashed(byte[] blake2b512, string sigFileBase64,
        byte[] publicKey, byte[] expectedKeyId, out string reason)
    {
        reason = "";
        if (publicKey.Length != PublicKeyLength) { reason = "bad public key"; return null; }

        string[] lines;
        // CR is stripped so that CRLF signature text parses the same as LF.
        try { lines = Encoding.UTF8.GetString(Convert.FromBase64String(sigFileBase64.Trim())).Split('\n').Select(l => l.TrimEnd('\r')).ToArray(); }
        catch (FormatException) { reason = "signature is not base64"; return null; }

        // Only the first four lines are read. A trailing newline just adds an empty fifth line.
        if (lines.Length < 4 ||
            !lines[0].StartsWith("untrusted comment:", StringComparison.Ordinal) ||
            !lines[2].StartsWith("trusted comment: ", StringComparison.Ordinal))
        { reason = "not a minisign signature"; return null; }

        byte[] sigBlob, global;
        try { sigBlob = Convert.FromBase64String(lines[1].Trim()); global = Convert.FromBase64String(lines[3].Trim()); }
        catch (FormatException) { reason = "signature lines are not base64"; return null; }

        // Blob layout: 2-byte algorithm tag, 8-byte key id, 64-byte signature, 74 bytes in all.
        if (sigBlob.Length != 2 + 8 + SignatureLength || global.Length != SignatureLength)
        { reason = "signature has wrong length"; return null; }
        if (!sigBlob.AsSpan(0, 2).SequenceEqual(Prehashed))
        { reason = "only prehashed (ED) signatures are accepted"; return null; }
        // The key id is caller-supplied here, whereas Verify derives it from the key. The mismatch
        // gets its own reason before any cryptographic check.
        if (!sigBlob.AsSpan(2, 8).SequenceEqual(expectedKeyId))
        { reason = "signed with another key (key id mismatch)"; return null; }

        var sig = sigBlob[10..];
        // Everything after the prefix, including trailing spaces, is what the global signature was
        // made over.
        var trusted = lines[2]["trusted comment: ".Length..];

        if (!Ed25519Verify(blake2b512, sig, publicKey))
        { reason = "file signature mismatch"; return null; }
        // A valid file signature alone is not enough; the trusted fields must verify too.
        if (!Ed25519Verify([.. sig, .. Encoding.UTF8.GetBytes(trusted)], global, publicKey))
        { reason = "trusted comment signature mismatch"; return null; }

        return TrustedFields(trusted);
    }

    /// <summary>Splits "k:v" tab fields. Unknown keys are kept.</summary>
    public static IReadOnlyDictionary<string, string> TrustedFields(string trustedComment)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var f in trustedComment.Split('\t'))
        {
            var i = f.IndexOf(':');
            // i > 0 skips fields with no colon or an empty key. A repeated key keeps its last
            // value, and the value may itself contain colons.
            if (i > 0) d[f[..i]] = f[(i + 1)..];
        }
        return d;
    }

    // --- primitives ---

    public static byte[] Ed25519Sign(byte[] message, byte[] privateSeed)
    {
        var sig = new Ed25519Signer();
        sig.Init(true, new Ed25519PrivateKeyParameters(privateSeed, 0));
        sig.BlockUpdate(message, 0, message.Length);
        return sig.GenerateSignature();
    }

    public static bool Ed25519Verify(byte[] message, byte[] signature, byte[] publicKey)
    {
        // BouncyCastle throws on a wrong-length signature instead of returning false, and this is fed
        // signatures downloaded from the network — a truncated file must mean "rejected", not
        // "application error". Length first keeps that contract independent of whether the
        // upstream library does the same.
        if (signature.Length != SignatureLength || publicKey.Length != PublicKeyLength) return false;
        var ver = new Ed25519Signer();
        ver.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        ver.BlockUpdate(message, 0, message.Length);
        return ver.VerifySignature(signature);
    }

    public static byte[] Blake2b512(string filePath)
    {
        var d = new Blake2bDigest(512);
        // FileShare.Read lets other readers open the file while it is hashed, but not writers.
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
        var buf = new byte[64 * 1024];
        int n;
        while ((n = fs.Read(buf, 0, buf.Length)) > 0) d.BlockUpdate(buf, 0, n);
        var h = new byte[SignatureLength];
        d.DoFinal(h, 0);
        return h;
    }
}
