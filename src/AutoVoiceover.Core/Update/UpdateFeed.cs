using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AutoVoiceover.Core.Update;

/// <summary>Thrown for anything that makes a feed document unusable; the
/// message is a reason, shown inside a failed check.</summary>
public sealed class UpdateFeedException : Exception
{
    public UpdateFeedException(string reason) : base(reason)
    {
    }
}

/// The release document the update feed publishes for this product.
public sealed record UpdateFeed
{
    /// <summary>
    /// Compared exactly and case-sensitively. A document with any other value is refused by both
    /// Parse and TryPeekVersion.
    /// </summary>
    public const string ProductSlug = "autovoiceover";
    public const string Platform = "windows";
    /// The platforms.* key this client reads its download and signature from.
    public const string SignatureTarget = "windows-x86_64";
    /// <summary>
    /// 1 GiB, 1,073,741,824 bytes. Since DownloadAsync stops past Size, this also caps what a
    /// download can write.
    /// </summary>
    public const long MaxSize = 1L * 1024 * 1024 * 1024;

    public AppVersion Version { get; init; }
    public Uri Url { get; init; }
    public long Size { get; init; }
    public string Sha256 { get; init; }
    public string Signature { get; init; }
    public string Notes { get; init; }
    /// yyyy-MM-dd for display, or null when the feed's date is unusable.
    public string? Published { get; init; }

    public UpdateFeed(AppVersion Version, Uri Url, long Size, string Sha256, string Signature,
        string Notes, string? Published)
    {
        this.Version = Version;
        this.Url = Url;
        this.Size = Size;
        this.Sha256 = Sha256;
        this.Signature = Signature;
        this.Notes = Notes;
        this.Published = Published;
    }

    public void Deconstruct(out AppVersion Version, out Uri Url, out long Size, out string Sha256,
        out string Signature, out string Notes, out string? Published)
    {
        Version = this.Version;
        Url = this.Url;
        Size = this.Size;
        Sha256 = this.Sha256;
        Signature = this.Signature;
        Notes = this.Notes;
        Published = this.Published;
    }

    /// <summary>
    /// Parses a feed document: productSlug, platform, version, size, sha256,
    /// publishedAt, notes and platforms.*.url / signature.
    /// Throws <see cref="UpdateFeedException"/> with a reason when the document
    /// is not one this client can act on.
    /// </summary>
    public static UpdateFeed Parse(string json, bool allowLoopbackHttp = false)
    {
        JsonObject doc;
        try
        {
            doc = JsonNode.Parse(json) as JsonObject
                  ?? throw new UpdateFeedException("not a JSON object");
        }
        catch (JsonException ex)
        {
            throw new UpdateFeedException("invalid JSON: " + ex.Message);
        }

        // Product and platform are checked first, so a foreign document fails with that reason
        // rather than a field error.
        if (Str(doc, "productSlug") != ProductSlug)
            throw new UpdateFeedException(
                $"productSlug is '{Str(doc, "productSlug")}', expected '{ProductSlug}'");
        if (Str(doc, "platform") != Platform)
            throw new UpdateFeedException(
                $"platform is '{Str(doc, "platform")}', expected '{Platform}'");

        var version = AppVersion.Parse(Str(doc, "version"));
        if (version is not { } v)
            throw new UpdateFeedException(
                "bad version '" + Str(doc, "version") + "' (only x.y.z is supported)");

        // A size that does not read as a long value counts as missing.
        var size = Long(doc, "size")
                   ?? throw new UpdateFeedException("missing size");
        if (size <= 0 || size > MaxSize)
            throw new UpdateFeedException($"size out of range: {size}");

        // Lowercased so uppercase hex in the feed still matches the lowercase digest DownloadAsync
        // computes.
        var sha = Str(doc, "sha256")?.ToLowerInvariant();
        if (sha is null || !Regex.IsMatch(sha, "^[0-9a-f]{64}$"))
            throw new UpdateFeedException("sha256 must be 64 hex characters");

        // Only the windows-x86_64 entry is read. Other platform entries are ignored.
        var platform = (doc["platforms"] as JsonObject)?[SignatureTarget] as JsonObject;
        if (platform is null)
            throw new UpdateFeedException(
                "no platforms."
                + SignatureTarget
                + " (the installer was published without its .sig)");
        var url = Str(platform, "url");
        if (!Uri.TryCreate(url, UriKind.Absolute, out var downloadUrl))
            throw new UpdateFeedException("bad url '" + url + "'");
        // Plain http only for loopback addresses, and only when allowed;
        // anything else must be https.
        var loopbackAllowed = allowLoopbackHttp
            && downloadUrl.Scheme == Uri.UriSchemeHttp && downloadUrl.IsLoopback;
        // A loopback http URL passes only with allowLoopbackHttp set. A non-loopback http URL, or
        // any other scheme, is always refused.
        if (downloadUrl.Scheme != Uri.UriSchemeHttps && !loopbackAllowed)
            throw new UpdateFeedException("url must be https: '" + url + "'");

        var signature = Str(platform, "signature");
        if (string.IsNullOrWhiteSpace(signature))
            throw new UpdateFeedException("empty signature");

        string? published = null;
        // A missing or unreadable date leaves Published null rather than failing the feed. A date
        // without an offset is taken as UTC, then shown in local time, so the shown day can differ
        // from the UTC day.
        if (DateTimeOffset.TryParse(Str(doc, "publishedAt"),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out var when))
            published = when.ToLocalTime().ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture);

        // The signature is trimmed of surrounding whitespace. Missing notes become an empty
        // string, never null.
        return new UpdateFeed(
            v,
            downloadUrl,
            size,
            sha,
            signature.Trim(),
            Str(doc, "notes")?.Trim() ?? "",
            published);
    }

    /// <summary>
    /// The version a feed document still shows when <see cref="Parse"/>
    /// refuses it. A minimal parse: only product, platform and version are
    /// checked. Null when the document is not our product or platform, not
    /// valid JSON, or its version is not version-shaped.
    /// </summary>
    public static AppVersion? TryPeekVersion(string json)
    {
        try
        {
            // The same product and platform checks as Parse, so a version peeked from another
            // product never counts as up to date.
            if (JsonNode.Parse(json) is not JsonObject doc
                || Str(doc, "productSlug") != ProductSlug
                || Str(doc, "platform") != Platform)
                return null;
            return AppVersion.Parse(Str(doc, "version"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Must stay equal to the fileName written in ToLicenseAdminJson.
    /// </summary>
    public string InstallerFileName => "AutoVoiceover-Setup-" + Version + ".exe";

    // "version": null and an absent "version" are the same fact - no version.
    private static string? Str(JsonObject o, string name)
        => (o[name] as JsonValue)?.TryGetValue<string>(out var v) == true ? v : null;

    private static long? Long(JsonObject o, string name)
        => (o[name] as JsonValue)?.TryGetValue<long>(out var v) == true ? v : null;

    /// <summary>
    /// The release record in the licence server's own shape - camelCase,
    /// ISO-8601 <c>publishedAt</c> - with the same instant also written as
    /// <c>pub_date</c>.
    /// </summary>
    public static string ToLicenseAdminJson(AppVersion version, Uri url, long size, string sha256,
        string signature, string notes, DateTimeOffset publishedAt)
    {
        // "2026-05-19T05:48:03.123Z" - always UTC.
        var iso = publishedAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
            System.Globalization.CultureInfo.InvariantCulture);
        // The URL is written both as downloadUrl and as the platforms entry, and the timestamp as
        // publishedAt and pub_date. Parse reads only platforms.*.url and publishedAt.
        return new JsonObject
        {
            ["productSlug"] = ProductSlug,
            ["productName"] = "AutoVoiceover",
            ["version"] = version.ToString(),
            ["platform"] = Platform,
            ["channel"] = "stable",
            ["fileName"] = $"AutoVoiceover-Setup-{version}.exe",
            ["size"] = size,
            ["sha256"] = sha256,
            ["downloadUrl"] = url.AbsoluteUri,
            ["updateUrl"] = "",
            ["notes"] = notes,
            ["mandatory"] = false,
            ["publishedAt"] = iso,
            ["storageProvider"] = "cloudflare-r2",
            ["platforms"] = new JsonObject
            {
                [SignatureTarget] = new JsonObject
                {
                    ["url"] = url.AbsoluteUri,
                    ["signature"] = signature,
                },
            },
            ["pub_date"] = iso,
        }.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            // "/" and non-ASCII stay as written.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        });
    }
}
