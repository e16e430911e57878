/*
 * Tests the update client. The tests check for a newer version in a feed, download the installer
 * and verify its size, SHA-256 hash and signature, and refuse feeds or signatures that don't
 * match. They also cover server errors, unusable feeds, strict three-part version parsing, and the
 * pending-update record that is read once after an install. The Core assembly itself serves as the
 * installer. It is signed with a key derived from a fixed seed, and each client trusts the public
 * key derived from that same seed. A FakeHandler returns the feed at the feed URL and the
 * installer bytes for any other URL.
 */
using System.Net;
using System.Security.Cryptography;
using AutoVoiceover.Core.Update;

namespace AutoVoiceover.Core.Tests;

public class UpdateTests
{
    /// <summary>
    /// The same fixed seed produces the signing key and the trusted public key.
    /// </summary>
    private static readonly byte[] Seed = Enumerable.Range(40, 32).Select(i => (byte)i).ToArray();
    private static readonly Uri FeedUrl = new("https://updates.test/autovoiceover/feed.json");

    /// <summary>The Core's own assembly stands in for an installer: its product is AutoVoiceover and
    /// its file version is the build's x.y.z.</summary>
    private static readonly string Installer = typeof(UpdateClient).Assembly.Location;

    /// <summary>
    /// Reads the version from the installer's file version and assumes it parses.
    /// </summary>
    private static AppVersion Built => UpdateClient.InstallerVersion(Installer)!.Value;

    /// <summary>
    /// The hash is taken over the given bytes, while size can be set separately. This lets a feed
    /// claim the full length while carrying the hash of different bytes.
    /// </summary>
    private static string Feed(AppVersion version, byte[] installer, string signature, long? size = null) =>
        UpdateFeed.ToLicenseAdminJson(version, new Uri("https://updates.test/AutoVoiceover-Setup.exe"),
            size ?? installer.Length, Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant(),
            signature, "修复若干问题", DateTimeOffset.UtcNow);

    private static (UpdateClient Client, FakeHandler Handler) Client(string feed, byte[] installer)
    {
        // The feed URL returns the feed; every other URL, such as the installer link, returns the
        // installer bytes.
        var handler = new FakeHandler((req, _) => req.RequestUri == FeedUrl
            ? TestKit.Json(feed)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(installer) });
        return (new UpdateClient(new HttpClient(handler), FeedUrl, UpdateSignature.PublicKeyFromSeed(Seed)), handler);
    }

    /// <summary>
    /// The trusted comment carries the version and file name, and the download compares it with the
    /// feed.
    /// </summary>
    private static string Sign(AppVersion version) =>
        UpdateSignature.Sign(Installer, Seed, UpdateSignature.TrustedComment(version, "setup.exe", DateTimeOffset.UtcNow));

    [Fact]
    public async Task Check_finds_a_newer_version_and_the_download_verifies()
    {
        var bytes = File.ReadAllBytes(Installer);
        var (client, handler) = Client(Feed(Built, bytes, Sign(Built)), bytes);
        // One major version lower than the build, so the feed's version counts as newer.
        var older = new AppVersion(Built.Major, Built.Minor, Built.Build) with { Major = Built.Major - 1 };

        var check = await client.CheckAsync(older);
        Assert.Equal(UpdateCheckKind.Available, check.Kind);
        Assert.Equal(Built, check.Feed!.Version);
        // Every request identifies itself with an AutoVoiceover/ user agent.
        Assert.Contains("AutoVoiceover/", handler.Requests[0].Request.Headers.UserAgent.ToString());

        var dir = TestKit.TempDir();
        var download = await client.DownloadAsync(check.Feed, dir);
        // LogDetail is passed as the message, so a failed verification explains itself.
        Assert.True(download.Succeeded, download.LogDetail);
        Assert.Equal(bytes, File.ReadAllBytes(download.InstallerPath!));

        // A feed at the current version reports UpToDate.
        Assert.Equal(UpdateCheckKind.UpToDate, (await client.CheckAsync(Built)).Kind);
    }

    [Fact]
    public async Task Download_refuses_a_wrong_signature_hash_or_signed_version()
    {
        var bytes = File.ReadAllBytes(Installer);
        // A random key that is not the trusted one.
        var other = RandomNumberGenerator.GetBytes(32);
        var foreign = UpdateSignature.Sign(Installer, other, UpdateSignature.TrustedComment(Built, "setup.exe", DateTimeOffset.UtcNow));
        // A signature for the next build does not match the version in the feed.
        var next = Built with { Build = Built.Build + 1 };

        foreach (var (feed, why) in new[]
                 {
                     (Feed(Built, bytes, foreign), "key id mismatch"),
                     (Feed(Built, bytes, Sign(next)), "signed version"),
                     (Feed(Built, bytes[..^1], Sign(Built), bytes.Length), "sha256 mismatch"),
                 })
        {
            var (client, _) = Client(feed, bytes);
            var dir = TestKit.TempDir();
            // Parses the feed directly, so the download's checks are tested without CheckAsync.
            var result = await client.DownloadAsync(UpdateFeed.Parse(feed), dir);
            Assert.False(result.Succeeded);
            Assert.Contains(why, result.LogDetail);
            // A rejected download leaves no file behind in the target directory.
            Assert.Empty(Directory.GetFiles(dir));
        }
    }

    [Fact]
    public async Task Check_reports_server_errors_and_unusable_feeds_as_failed()
    {
        var notFound = new UpdateClient(new HttpClient(new FakeHandler((_, _) => new HttpResponseMessage(HttpStatusCode.NotFound))),
            FeedUrl, UpdateSignature.PublicKeyFromSeed(Seed));
        var failed = await notFound.CheckAsync(new AppVersion(1, 0, 0));
        Assert.Equal(UpdateCheckKind.Failed, failed.Kind);
        // An HTTP error is reported as Failed, with the status in the log detail.
        Assert.Equal("feed HTTP 404", failed.LogDetail);

        // "9.0" has only two parts, so the feed is unusable and the check fails, even though the
        // number is higher.
        var (client, _) = Client("{\"productSlug\":\"autovoiceover\",\"platform\":\"windows\",\"version\":\"9.0\"}", []);
        Assert.Equal(UpdateCheckKind.Failed, (await client.CheckAsync(new AppVersion(1, 0, 0))).Kind);
        // A valid older version gives UpToDate, even though this feed has none of the download
        // fields.
        var (stale, _) = Client("{\"productSlug\":\"autovoiceover\",\"platform\":\"windows\",\"version\":\"0.9.0\"}", []);
        Assert.Equal(UpdateCheckKind.UpToDate, (await stale.CheckAsync(new AppVersion(1, 0, 0))).Kind);
    }

    [Fact]
    public void Versions_parse_only_three_numbers_and_compare_numerically()
    {
        Assert.Equal(new AppVersion(1, 10, 0), AppVersion.Parse("1.10.0"));
        // Parts compare as numbers: 10 > 9, even though "10" sorts before "9" as text.
        Assert.True(new AppVersion(1, 10, 0) > new AppVersion(1, 9, 9));
        // Rejects two or four parts, a prefix, a negative part, a non-number, an empty string and
        // null.
        foreach (var bad in new[] { "1.2", "1.2.3.4", "v1.2.3", "1.-2.3", "1.2.x", "", null })
            Assert.Null(AppVersion.Parse(bad));
    }

    [Fact]
    public void Pending_update_is_judged_once_and_only_when_fresh()
    {
        var dir = TestKit.TempDir();
        var path = Path.Combine(dir, "pending.json");
        var now = DateTimeOffset.UtcNow;
        // Saves a record with the versions 1.2.0 and 1.1.0.
        new PendingUpdate(new AppVersion(1, 2, 0), new AppVersion(1, 1, 0), "setup.exe", "log.txt", now).Save(path);

        // Reading one minute after saving is fresh, and the read deletes the file.
        var pending = PendingUpdate.LoadAndDelete(path, now + TimeSpan.FromMinutes(1));
        // Running 1.2.1 counts as success and running 1.1.0 as failure, each judged from the same
        // loaded record.
        Assert.Equal(PendingUpdateOutcome.Succeeded, pending!.Evaluate(new AppVersion(1, 2, 1)));
        Assert.Equal(PendingUpdateOutcome.Failed, pending.Evaluate(new AppVersion(1, 1, 0)));
        Assert.False(File.Exists(path));

        new PendingUpdate(new AppVersion(1, 2, 0), new AppVersion(1, 1, 0), "setup.exe", "log.txt", now).Save(path);
        // A record older than MaxAge is ignored and comes back as null.
        Assert.Null(PendingUpdate.LoadAndDelete(path, now + PendingUpdate.MaxAge + TimeSpan.FromHours(1)));
    }
}
