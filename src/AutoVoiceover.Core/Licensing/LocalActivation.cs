using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Licensing;

public enum LocalActivationState { NotActivated, Active, Expired }

/// <summary>
/// Status of the local activation. ExpiresAt is null only for NotActivated.
/// </summary>
public sealed record LocalActivationStatus(LocalActivationState State, DateTimeOffset? ExpiresAt);

/// <summary>
/// Offline activation against a fixed list of issued activation codes.
///
///   - Codes are random strings. The binary holds only their salted SHA256 hashes.
///   - There is no fingerprint: any machine may present an issued code.
///   - Each code unlocks the software for Validity from its own first activation.
///     Re-entering the same code never extends it.
///
/// The state is a JSON document written to every slot. On load, all readable copies are
/// merged by code hash.
/// </summary>
public sealed class LocalActivation
{
    /// <summary>
    /// Local activation gate. Off.
    /// </summary>
    public const bool Required = false;

    /// <summary>
    /// Characters used in activation codes. 0, 1, I, L and O are left out so that
    /// grouped entry stays unambiguous.
    /// </summary>
    public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

    /// <summary>
    /// Codes are Groups * GroupLength = 20 characters. Format shows them as four groups joined by
    /// dashes, which is 23 characters.
    /// </summary>
    public const int Groups = 4;

    public const int GroupLength = 5;

    /// <summary>Length of time one activation code buys.</summary>
    public static readonly TimeSpan Validity = TimeSpan.FromDays(365);

    /// <summary>
    /// The salt is prefixed to the normalized code before hashing. Changing it makes every
    /// compiled-in hash and every recorded hash stop matching.
    /// </summary>
    private const string Salt = "AutoVoiceover.LocalActivation.v1|";

    /// <summary>
    /// Minimum time between write-backs of the last-seen marker while an activation is running.
    /// </summary>
    private static readonly TimeSpan TouchInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// Compiled-in salted SHA256 hashes (lowercase hex) of the issued activation codes.
    /// The binary carries only hashes, so it can verify codes but never mint them.
    /// </summary>
    private static readonly string[] IssuedCodeHashes =
    [
        "70121850ee75ec02b1cd00fc8d5328cea33dcf8822c6a42073f72260fbc169d9",
    ];

    public string? LastError { get; private set; }

    private readonly IReadOnlyList<IProtectedSlot> slots;
    private readonly Func<DateTimeOffset> now;
    private readonly Action<string>? log;
    private readonly HashSet<string> issued;
    private readonly object gate = new();

    /// <summary>
    /// <paramref name="slots"/> are the places where copies of the activation state live.
    /// <paramref name="codeHashes"/> is injectable for tests.
    /// </summary>
    public LocalActivation(
        IReadOnlyList<IProtectedSlot> slots,
        Func<DateTimeOffset> now,
        IReadOnlyList<string>? codeHashes = null,
        Action<string>? log = null)
    {
        this.slots = slots;
        this.now = now;
        this.log = log;
        // Lowercased so that injected hashes in any case compare equal to HashHex output, which is
        // always lowercase.
        issued = new HashSet<string>((codeHashes ?? IssuedCodeHashes).Select(h => h.ToLowerInvariant()));
    }

    /// <summary>Raised after a successful activation changes the status.</summary>
    public event Action? Changed;

    /// <summary>
    /// Uppercase letters and digits only. Dashes and spaces are stripped, and case is ignored.
    /// </summary>
    public static string Normalize(string input)
        => new(input.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Expects already normalized input. Lowercase letters, dashes or spaces make it false.
    /// </summary>
    public static bool IsWellFormed(string normalized)
        => normalized.Length == Groups * GroupLength
           && normalized.All(Alphabet.Contains);

    /// <summary>
    /// The input must be at least Groups * GroupLength characters long, or Substring throws.
    /// </summary>
    public static string Format(string normalized)
        => string.Join("-", Enumerable.Range(0, Groups).Select(i => normalized.Substring(i * GroupLength, GroupLength)));

    /// <summary>
    /// The code is normalized again here, so "abcde-fghjk-…" and "ABCDEFGHJK…" give the same hash.
    /// </summary>
    public static string HashHex(string code)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Salt + Normalize(code)))).ToLowerInvariant();

    /// <summary>
    /// Fresh issuable code as displayed, for maintainers.
    /// Only its hash is written into the binary.
    /// </summary>
    public static string Generate()
        => Format(new string(Enumerable.Range(0, Groups * GroupLength)
            .Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)])
            .ToArray()));

    /// <summary>True when the input is one of this build's compiled-in codes.</summary>
    public bool Matches(string input)
    {
        var norm = Normalize(input);
        return IsWellFormed(norm) && issued.Contains(HashHex(norm));
    }

    /// <summary>
    /// Active while any recorded code is still inside its period. Reads the local state
    /// without extending anything. It only writes the last-seen marker when that is due.
    /// </summary>
    public LocalActivationStatus Status
    {
        get
        {
            lock (gate)
            {
                var codes = LoadMerged();
                var effective = Effective(codes);
                // A code covers the effective time when that time is in [ActivatedAt, ExpiresAt).
                // When several codes cover it, the one expiring last is reported.
                var covering = codes.Where(c => c.ActivatedAt <= effective && effective < c.ExpiresAt)
                    .MaxBy(c => c.ExpiresAt);
                // The touch runs before either return. Once nothing covers the effective time, the
                // marker follows the clock forward on every call.
                TouchIfDue(codes, expired: covering == null);
                if (covering != null)
                    return new LocalActivationStatus(LocalActivationState.Active, covering.ExpiresAt);
                // With no code covering the effective time, the latest expiry is reported. An
                // empty list means nothing was ever recorded.
                var latest = codes.MaxBy(c => c.ExpiresAt);
                return latest == null
                    ? new LocalActivationStatus(LocalActivationState.NotActivated, null)
                    : new LocalActivationStatus(LocalActivationState.Expired, latest.ExpiresAt);
            }
        }
    }

    /// <summary>Always true, because local activation is not required.</summary>
    public bool IsActive => true;

    /// <summary>
    /// Validates and records one activation code. A valid code that has not been recorded
    /// yet starts its own period of <see cref="Validity"/>. Re-entering a recorded code
    /// changes nothing and reports Expired once its period is over.
    /// </summary>
    public ActivateResult Activate(string input)
    {
        var norm = Normalize(input);
        // Validation happens before the lock and reads no state, so a mismatch never touches the
        // slots.
        if (!IsWellFormed(norm) || !issued.Contains(HashHex(norm)))
        {
            LastError = "mismatch";
            return ActivateResult.Mismatch;
        }

        var hash = HashHex(norm);
        ActivateResult result;
        lock (gate)
        {
            var codes = LoadMerged();
            var effective = Effective(codes);
            // A recorded code is never rewritten here, so re-entering it cannot restart or extend
            // its period.
            var known = codes.FirstOrDefault(c => c.Hash == hash);
            if (known != null)
            {
                if (effective >= known.ExpiresAt)
                {
                    LastError = "expired";
                    return ActivateResult.Expired;
                }
                LastError = null;
                return ActivateResult.Ok;
            }

            // The period starts at now(), not at the effective time. ActivatedAt and LastSeenAt
            // start equal.
            var first = now();
            codes.Add(new CodeRecord(hash, first, first));
            // WriteFailed means no slot kept the record, so the same code counts as new on the
            // next call.
            result = Save(codes) ? ActivateResult.Ok : ActivateResult.WriteFailed;
            log?.Invoke($"local activation: {(result == ActivateResult.Ok ? "activated" : "write failed")} until {first + Validity:yyyy-MM-dd}");
        }
        // Changed is raised after the lock is released, and only when a new record was saved.
        if (result == ActivateResult.Ok) Changed?.Invoke();
        return result;
    }

    /// <summary>
    /// Time used for expiry. It is never earlier than the newest recorded last-seen marker,
    /// so setting the clock back does not extend an activation. Never writes.
    /// </summary>
    private DateTimeOffset Effective(List<CodeRecord> codes)
    {
        // Example: now() is 10:00 and the newest marker is 12:00, so the effective time is 12:00.
        var t = now();
        if (codes.Count > 0)
        {
            var latest = codes.Max(c => c.LastSeenAt);
            if (latest > t) t = latest;
        }
        return t;
    }

    /// <summary>
    /// While an activation is running, advances the last-seen markers at most once per
    /// <see cref="TouchInterval"/>. When none of the recorded codes covers the effective time,
    /// advances them whenever the clock is past the latest marker.
    /// </summary>
    private void TouchIfDue(List<CodeRecord> codes, bool expired)
    {
        if (codes.Count == 0) return;
        var t = now();
        var latest = codes.Max(c => c.LastSeenAt);
        // Example of a running activation: marker 09:00. At 09:30 nothing is written; at 10:05
        // every marker moves to 10:05. A clock at or behind the marker never writes.
        if (t <= latest || (!expired && t - latest < TouchInterval)) return;
        for (int i = 0; i < codes.Count; i++)
            codes[i] = codes[i] with { LastSeenAt = t };
        // If every slot fails, Save logs that and leaves LastError at "write". Status still
        // returns its result.
        Save(codes);
    }

    /// <summary>
    /// Gathers every readable copy across every slot and de-duplicates them by code hash.
    /// The earliest start and the latest last-seen marker win. An empty slot is skipped.
    /// A copy that cannot be parsed is logged and skipped.
    /// </summary>
    private List<CodeRecord> LoadMerged()
    {
        var all = new List<CodeRecord>();
        foreach (var slot in slots)
        {
            var json = slot.Read();
            if (json == null) continue;
            try
            {
                var parsed = JsonSerializer.Deserialize<Store>(json);
                // Records without a hash are dropped before grouping.
                if (parsed?.Codes != null) all.AddRange(parsed.Codes.Where(c => c.Hash != null));
            }
            catch (JsonException ex)
            {
                log?.Invoke($"local activation: unreadable {slot.Name}: {ex.Message}");
            }
        }
        // Taking the earliest start means a copy with a later start cannot extend a period. Taking
        // the latest marker keeps the guard against setting the clock back. Example: starts t0 and
        // t0+2d merge to t0.
        return all.GroupBy(c => c.Hash)
            .Select(g => new CodeRecord(g.Key, g.Min(c => c.ActivatedAt), g.Max(c => c.LastSeenAt)))
            .ToList();
    }

    /// <summary>
    /// Writes the merged state to every slot. The state counts as saved when at least one
    /// slot accepted it.
    /// </summary>
    private bool Save(List<CodeRecord> codes)
    {
        // The same merged document goes to every slot, so copies that were missing or stale
        // converge.
        var json = JsonSerializer.Serialize(new Store(codes));
        var wrote = false;
        foreach (var slot in slots)
        {
            if (slot.Write(json)) wrote = true;
            else log?.Invoke($"local activation: write {slot.Name} failed: {slot.LastError}");
        }
        // The error is set only when every slot failed. One success clears it.
        LastError = wrote ? null : "write";
        return wrote;
    }

    public enum ActivateResult { Ok, Mismatch, Expired, WriteFailed }

    /// <summary>
    /// One activation code's recorded use. LastSeenAt is the latest time the activation was
    /// seen in use, which keeps the effective clock from going backwards.
    /// </summary>
    public sealed record CodeRecord(string Hash, DateTimeOffset ActivatedAt, DateTimeOffset LastSeenAt)
    {
        /// <summary>
        /// ExpiresAt is derived and never stored, so changing Validity moves the expiry of codes
        /// already recorded.
        /// </summary>
        [JsonIgnore]
        public DateTimeOffset ExpiresAt => ActivatedAt + Validity;
    }

    private sealed record Store(List<CodeRecord> Codes);
}
