/*
 * Drives LicenseManager through a trial, offline codes, an unreachable server and a deactivation,
 * over in-memory slots and a clock the test controls. Manager wires trial, cache and device
 * identity onto one Slots instance. A second manager on the same Slots acts as the next launch,
 * reading what the first stored. Offline codes are Ed25519-signed with a key from a fixed seed and
 * checked against its public key. The backend defaults to UnreachableLicenseServer, which fails
 * every call.
 */
using System.Text;
using System.Text.Json.Nodes;
using AutoVoiceover.Core.Licensing;
using AutoVoiceover.Core.Update;
using AutoVoiceover.LicenseServer;

namespace AutoVoiceover.Core.Tests;

public class LicensingTests
{
    /// <summary>
    /// The fixed launch time each test's clock is measured from.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 12, 1, 8, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Signing seed: OfflineCode signs with it and Manager's verifier trusts its public key, so
    /// codes made here verify.
    /// </summary>
    private static readonly byte[] Seed = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

    private sealed class Slots
    {
        /// <summary>
        /// Keeping the three slots in one object lets a later manager read what an earlier one
        /// wrote.
        /// </summary>
        public readonly InMemorySlot Trial = new("trial"), Cache = new("cache"), Install = new("install");
    }

    /// <summary>
    /// The expiry timer is off and the validating delay is zero, so state changes only when a
    /// method is called; the device identity uses the install slot for both lists.
    /// </summary>
    private static LicenseManager Manager(Slots slots, Func<DateTimeOffset> now, ILicenseBackend? backend = null) => new(new LicenseEnvironment
    {
        Now = now,
        Trial = new TrialStore([slots.Trial]),
        Cache = new LicenseCache(slots.Cache),
        Device = new DeviceIdentity(() => "machine-guid", () => "cpu", "x64", [slots.Install], [slots.Install]),
        Backend = backend ?? new UnreachableLicenseServer(),
        Offline = new OfflineLicenseVerifier(Convert.ToBase64String(UpdateSignature.PublicKeyFromSeed(Seed)), now),
        ArmExpiryTimer = false,
        ValidatingDelay = TimeSpan.Zero,
    });

    /// <summary>
    /// Builds Prefix + base64 payload + -SIG- + base64 signature over exactly those payload bytes;
    /// product lets a test make a code for another product.
    /// </summary>
    private static string OfflineCode(string hwid, DateTimeOffset expires, string product = "autovoiceover")
    {
        var payload = Encoding.UTF8.GetBytes(new JsonObject
        {
            ["product"] = product, ["license_type"] = "pro", ["hwid"] = hwid, ["installation_id"] = null,
            ["issued_at"] = T0.ToUnixTimeSeconds(), ["expires_at"] = expires.ToUnixTimeSeconds(), ["version"] = 1,
        }.ToJsonString());
        return OfflineLicenseVerifier.Prefix + Convert.ToBase64String(payload) + "-SIG-"
               + Convert.ToBase64String(UpdateSignature.Ed25519Sign(payload, Seed));
    }

    [Fact]
    public void Trial_starts_on_first_launch_and_lapses_after_its_term()
    {
        var slots = new Slots();
        var now = T0;
        var manager = Manager(slots, () => now);
        Assert.True(manager.IsTrialActive && manager.HasProAccess);
        // The count reads 2 at first launch and 1 an hour before the term ends.
        Assert.Equal(2, manager.TrialDaysRemaining);

        now = T0 + TrialPolicy.Duration - TimeSpan.FromHours(1);
        manager.ReevaluateTrial();
        Assert.Equal(1, manager.TrialDaysRemaining);

        // With the timer off, ReevaluateTrial is what applies the moved clock; at exactly the end
        // of the term, Pro access is gone.
        now = T0 + TrialPolicy.Duration;
        manager.ReevaluateTrial();
        Assert.False(manager.HasProAccess);
        // With neither Pro nor an active trial, the status token is TextQuaternary.
        Assert.Equal("TextQuaternary", LicenseText.StatusToken(manager.IsPro, manager.IsTrialActive));

        // A fresh launch with the clock wound back still finds the trial over.
        Assert.False(Manager(slots, () => T0).HasProAccess);
    }

    [Fact]
    public void A_slot_read_that_succeeds_clears_the_earlier_failure()
    {
        var path = Path.Combine(TestKit.TempDir(), "trial.dat");
        var slot = new DpapiFileSlot(path, "entropy");
        // Plain text is not protected data, so the read fails and records an error.
        File.WriteAllText(path, "not protected here");
        Assert.Null(slot.Read());
        Assert.NotNull(slot.LastError);

        // With the file gone, Read still returns null, but as an absent value rather than a
        // failure, and LastError is reset.
        File.Delete(path);
        Assert.Null(slot.Read());
        Assert.Null(slot.LastError);
    }

    [Fact]
    public void Winding_the_clock_back_past_the_tolerance_ends_the_trial()
    {
        // The record was last seen at T0 + 5 h. Going back 4 minutes stays within the tolerance,
        // while going back a full hour expires the trial.
        var record = TrialPolicy.Reevaluate(TrialPolicy.NewRecord(T0), T0 + TimeSpan.FromHours(5));
        Assert.False(TrialPolicy.Reevaluate(record, T0 + TimeSpan.FromHours(5) - TimeSpan.FromMinutes(4)).Expired);
        Assert.True(TrialPolicy.Reevaluate(record, T0 + TimeSpan.FromHours(4)).Expired);
    }

    [Fact]
    public async Task Offline_code_is_accepted_and_an_expired_one_no_longer_counts()
    {
        var slots = new Slots();
        var now = T0;
        var manager = Manager(slots, () => now);
        // Bound to this manager's hardware id, valid for 30 days from T0.
        var code = OfflineCode(manager.Hwid, T0 + TimeSpan.FromDays(30));

        await manager.ActivateAsync(code);
        Assert.True(manager.IsPro);
        Assert.Equal(ActivationPhaseKind.Success, manager.Phase.Kind);
        Assert.StartsWith("Offline", manager.StatusText);

        // Next launch, still inside the term: restored from the cache.
        Assert.True(Manager(slots, () => now).IsPro);

        // Next launch after the term: the cached grant no longer verifies, so it is not Pro.
        now = T0 + TimeSpan.FromDays(31);
        // A new launch on day 31: the cached grant no longer verifies and the trial has long
        // lapsed, so there is no Pro access.
        var later = Manager(slots, () => now);
        Assert.False(later.IsPro);
        Assert.False(later.HasProAccess);

        // Entering the same code again fails with the Expired message.
        await later.ActivateAsync(code);
        Assert.Equal(ActivationPhaseKind.Failed, later.Phase.Kind);
        Assert.Equal(OfflineLicenseException.Describe(OfflineLicenseError.Expired), later.Phase.Message);
    }

    [Fact]
    public void Offline_verifier_refuses_tampered_foreign_and_misbound_codes()
    {
        var verifier = new OfflineLicenseVerifier(Convert.ToBase64String(UpdateSignature.PublicKeyFromSeed(Seed)), () => T0);
        var good = OfflineCode("hw", T0.AddDays(1));
        Assert.Equal("pro", verifier.Verify(good, "hw").LicenseType);

        // Returns the error kind carried by the exception that Verify throws.
        OfflineLicenseError Error(string code, string hwid = "hw") =>
            Assert.Throws<OfflineLicenseException>(() => verifier.Verify(code, hwid)).Error;
        Assert.Equal(OfflineLicenseError.DeviceMismatch, Error(good, "other"));
        Assert.Equal(OfflineLicenseError.WrongProduct, Error(OfflineCode("hw", T0.AddDays(1), "other")));
        // The payload for hwid other is joined to the good code's signature, which doesn't cover
        // it, so InvalidSignature results even with a matching hwid.
        var forged = OfflineCode("other", T0.AddDays(1)).Split("-SIG-")[0] + "-SIG-" + good.Split("-SIG-")[1];
        Assert.Equal(OfflineLicenseError.InvalidSignature, Error(forged, "other"));
        Assert.Equal(OfflineLicenseError.MalformedCode, Error("AUTOVOICEOVER-OFF1-abc"));
        // The production verifier refuses a code signed with the test seed.
        Assert.Throws<OfflineLicenseException>(() => OfflineLicenseVerifier.Production().Verify(good, "hw"));
    }

    [Fact]
    public async Task Unreachable_server_keeps_the_device_free_and_offers_the_offline_route()
    {
        var manager = Manager(new Slots(), () => T0);
        // Both calls reach the unreachable backend without throwing to the caller; the activation
        // ends in the Failed phase.
        await manager.RefreshStatusOnLaunchAsync();
        await manager.ActivateAsync("ABCDE-FGHJK");
        Assert.False(manager.IsPro);
        Assert.Equal(ActivationPhaseKind.Failed, manager.Phase.Kind);
        Assert.True(manager.CanRequestOfflineActivation);
        Assert.StartsWith(OfflineActivationRequestCode.Prefix, manager.OfflineActivationRequestCodeText());
        // Deactivation, by contrast, lets the unreachable error escape.
        await Assert.ThrowsAsync<LicenseException>(manager.DeactivateCurrentDeviceAsync);
    }

    /// <summary>
    /// Reports an active pro status with 21 days left and redeems any key; DeactivateAsync returns
    /// the flag given to the constructor.
    /// </summary>
    private sealed class GrantingBackend(bool alreadyReleased) : ILicenseBackend
    {
        public Task<LicenseStatus> GetStatusAsync(string hwid) =>
            Task.FromResult(new LicenseStatus(true, "pro", false, "2027-01-01T00:00:00Z", 21, null, "active"));
        public Task<RedeemResult> RedeemAsync(string key, string hwid, string platform, string installationId,
            Action<string> onConnectionStatus) => Task.FromResult(new RedeemResult(null, "pro", false, null, null));
        public Task<bool> DeactivateAsync(string hwid, string installationId) => Task.FromResult(alreadyReleased);
    }

    [Fact]
    public async Task Deactivate_drops_to_free_and_notes_an_earlier_release()
    {
        var slots = new Slots();
        var manager = Manager(slots, () => T0 + TimeSpan.FromDays(10), new GrantingBackend(alreadyReleased: true));
        await manager.ActivateAsync("KEY-1");
        Assert.True(manager.IsPro);
        // DaysRemaining matches the 21 the backend's status reports.
        Assert.Equal(21, manager.DaysRemaining);

        // alreadyReleased makes the backend return true, and the manager answers with a non-null
        // notice.
        var notice = await manager.DeactivateCurrentDeviceAsync();

        Assert.NotNull(notice);
        Assert.False(manager.IsPro);
        // A cache reloaded from the slot isn't Pro either, so the next launch starts free.
        Assert.False(new LicenseCache(slots.Cache).Load().IsPro);
    }
}
