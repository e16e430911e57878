using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AutoVoiceover.Core.Licensing;

/// <summary>
/// Loads, merges and saves the local-trial record over independently protected slots.
/// Pure wiring around <see cref="TrialPolicy"/>, where the expiry rules live.
/// </summary>
public sealed class TrialStore
{
    public const int CurrentVersion = 1;

    private readonly IReadOnlyList<IProtectedSlot> slots;
    private readonly Action<string>? log;

    public TrialStore(IReadOnlyList<IProtectedSlot> slots, Action<string>? log = null)
    {
        this.slots = slots;
        this.log = log;
    }

    /// <summary>Merged view of every slot, or null when no slot holds a readable record.</summary>
    public TrialPolicy.Record? LoadMerged() => TrialPolicy.Merge(slots.Select(Load));

    /// <summary>Write the record to every slot. A slot that fails to write is logged and
    /// skipped.</summary>
    public void Save(TrialPolicy.Record record)
    {
        // Serialized once, so every slot that succeeds receives identical text.
        var json = Serialize(record);
        foreach (var slot in slots)
        {
            // A failed write does not stop the loop. The remaining slots are still written, and
            // Save never throws for a failed slot.
            if (!slot.Write(json))
            {
                log?.Invoke($"trial save failed at {slot.Name}: {slot.LastError}");
            }
        }
    }

    private TrialPolicy.Record? Load(IProtectedSlot slot)
    {
        var text = slot.Read();
        if (text is null)
        {
            // Null text with no LastError is an empty slot, and it is skipped silently.
            if (slot.LastError is { } err)
            {
                log?.Invoke($"trial load failed at {slot.Name}: {err}");
            }

            return null;
        }

        // An unreadable slot becomes null, and Merge skips it, so one corrupted slot cannot erase
        // the evidence held in the others.
        var record = Deserialize(text);
        if (record is null)
        {
            log?.Invoke($"trial record at {slot.Name} is unreadable; ignored");
        }

        return record;
    }

    // Fixed key names and a fixed version: the stored JSON is an internal format the app owns.
    // Timestamps are persisted as Unix milliseconds so the stored text does not depend on the
    // host's culture.
    public static string Serialize(TrialPolicy.Record r) => new JsonObject
    {
        ["version"] = 1,
        ["startedAt"] = r.StartedAt.ToUnixTimeMilliseconds(),
        ["expiresAt"] = r.ExpiresAt.ToUnixTimeMilliseconds(),
        ["lastSeenAt"] = r.LastSeenAt.ToUnixTimeMilliseconds(),
        ["expired"] = r.Expired,
    }.ToJsonString();

    public static TrialPolicy.Record? Deserialize(string text)
    {
        try
        {
            if (JsonNode.Parse(text) is not JsonObject root) return null;
            // Only the four timestamp and flag keys are read. Sub-millisecond precision is lost on
            // the round trip, and times come back with a zero offset.
            return new TrialPolicy.Record(
                DateTimeOffset.FromUnixTimeMilliseconds(root["startedAt"]!.GetValue<long>()),
                DateTimeOffset.FromUnixTimeMilliseconds(root["expiresAt"]!.GetValue<long>()),
                DateTimeOffset.FromUnixTimeMilliseconds(root["lastSeenAt"]!.GetValue<long>()),
                root["expired"]!.GetValue<bool>());
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NullReferenceException
                or FormatException or ArgumentOutOfRangeException)
        {
            // ArgumentOutOfRangeException covers millisecond values outside the range
            // DateTimeOffset can represent.
            return null;
        }
    }
}
