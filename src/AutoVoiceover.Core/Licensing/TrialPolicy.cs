using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoVoiceover.Core.Licensing;

/// <summary>
/// The local trial as pure logic. The only inputs that decide expiry are the
/// <see cref="Record"/> and an injected clock.
/// </summary>
public static class TrialPolicy
{
    /// <summary>The local trial term.</summary>
    public static readonly TimeSpan Duration = TimeSpan.FromDays(2);

    /// <summary>Backward clock tolerance. A smaller backward jump is treated as jitter, a larger
    /// one forces expiry.</summary>
    public static readonly TimeSpan RollbackTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Expired is sticky. Once it is true, Reevaluate and Merge always keep it true.
    /// </summary>
    public sealed record Record(DateTimeOffset StartedAt, DateTimeOffset ExpiresAt,
        DateTimeOffset LastSeenAt, bool Expired);

    /// <summary>The record written on the first run of a fresh trial.</summary>
    public static Record NewRecord(DateTimeOffset now) =>
        new(now, now + Duration, now, Expired: false);

    /// <summary>
    /// Re-evaluate a record at "now". A backward jump beyond RollbackTolerance, or reaching
    /// ExpiresAt, expires the record. LastSeenAt becomes the later of the stored value and now.
    /// </summary>
    public static Record Reevaluate(Record record, DateTimeOffset now) =>
        record with
        {
            // A previously expired record stays expired even if the clock is wound back.
            Expired = record.Expired || IsImplausible(record, now),
            LastSeenAt = Max(record.LastSeenAt, now),
        };

    /// <summary>
    /// Merge several independent slots:
    ///
    ///   StartedAt  = min(StartedAt)            — earliest evidence of first use
    ///   ExpiresAt  = min(ExpiresAt)            — earliest expiry wins, not latest
    ///   LastSeenAt = max(LastSeenAt)           — latest activity evidence
    ///   Expired    = OR over all slots         — expiry never reverses
    ///
    /// Null slots are skipped. A merge of zero non-null slots returns null (unset).
    /// </summary>
    public static Record? Merge(IEnumerable<Record?> records) =>
        records.Aggregate((Record?)null, Merge);

    /// <summary>
    /// The merge is commutative and associative, so the order of slots never changes the result.
    /// For example, if one slot expires on day 3 and another on day 2, the merged record expires on
    /// day 2.
    /// </summary>
    public static Record? Merge(Record? a, Record? b) => (a, b) switch
    {
        (null, null) => null,
        (null, _) => b,
        (_, null) => a,
        _ => new(
            Min(a.StartedAt, b.StartedAt),
            Min(a.ExpiresAt, b.ExpiresAt),
            Max(a.LastSeenAt, b.LastSeenAt),
            a.Expired || b.Expired),
    };

    /// <summary>How long is left on the record, or null when it is expired.</summary>
    public static TimeSpan? TimeUntilExpiry(Record record, DateTimeOffset now) =>
        record.Expired || record.ExpiresAt - now <= TimeSpan.Zero
            ? null
            : record.ExpiresAt - now;

    /// <summary>Rounded up — 23h 7m left reads as 1 day, never 0, until it actually trips expiry.</summary>
    public static int DaysRemaining(Record record, DateTimeOffset now) =>
        record.Expired || record.ExpiresAt - now <= TimeSpan.Zero
            ? 0
            : Math.Max(1, (int)Math.Ceiling((record.ExpiresAt - now).TotalSeconds / 86_400));

    /// <summary>
    /// With LastSeenAt at 12:00, a now of 11:55 is still plausible and 11:54:59 is not. Moving
    /// forward any distance is always plausible.
    /// </summary>
    private static bool ClockIsPlausible(Record record, DateTimeOffset now) =>
        now >= record.LastSeenAt - RollbackTolerance;

    /// <summary>
    /// Reaching ExpiresAt exactly counts as expired, consistent with TimeUntilExpiry returning null
    /// at zero.
    /// </summary>
    private static bool IsImplausible(Record record, DateTimeOffset now) =>
        !ClockIsPlausible(record, now) || now >= record.ExpiresAt;

    /// <summary>
    /// On a tie the first argument is kept. Equal instants with different offsets compare equal, so
    /// a's offset survives.
    /// </summary>
    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a <= b ? a : b;

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a >= b ? a : b;
}
