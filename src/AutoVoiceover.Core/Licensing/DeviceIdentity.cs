namespace AutoVoiceover.Core.Licensing;

/// <summary>
/// Composes the Windows fingerprint (MachineGuid when available → primary id),
/// the durable installation id, and the device hash.
/// </summary>
public sealed class DeviceIdentity
{
    private readonly object gate = new();
    private readonly Func<string?> machineGuid;
    private readonly Func<string?> cpuModel;
    private readonly string arch;
    private readonly IReadOnlyList<IProtectedSlot> installationSlots;
    private readonly IReadOnlyList<IProtectedSlot> fallbackIdSlots;
    /// <summary>
    /// The hash is cached after the first read. gate also serialises the slot reads and writes.
    /// </summary>
    private string? hwid;

    public DeviceIdentity(
        Func<string?> machineGuid,
        Func<string?> cpuModel,
        string arch,
        IReadOnlyList<IProtectedSlot> installationSlots,
        IReadOnlyList<IProtectedSlot> fallbackIdSlots)
    {
        this.machineGuid = machineGuid;
        this.cpuModel = cpuModel;
        this.arch = arch;
        this.installationSlots = installationSlots;
        this.fallbackIdSlots = fallbackIdSlots;
    }

    /// <summary>Stable device identity: sha256(…|win32|arch)[0:32].</summary>
    public string Hwid
    {
        get
        {
            lock (gate)
            {
                // The hash is computed once per instance, so later changes to the GUID or the
                // slots have no effect.
                if (hwid is not null) return hwid;
                string? guid = machineGuid();
                // An empty GUID also takes the fallback path.
                string primary = guid is { Length: > 0 }
                    ? DeviceFingerprint.PrimaryIdFromMachineGuid(guid)
                    : "fallback:" + Durable(fallbackIdSlots);
                return hwid = DeviceFingerprint.Hwid(
                    DeviceFingerprint.Compose(primary, cpuModel(), arch));
            }
        }
    }

    /// <summary>Durable random installation id, mirrored across slots; minted once.</summary>
    public string InstallationId()
    {
        lock (gate) return Durable(installationSlots);
    }

    /// <summary>First non-empty value across slots wins; mint + mirror when none exist.</summary>
    private static string Durable(IReadOnlyList<IProtectedSlot> slots)
    {
        // Slots are checked in list order, so the earliest non-empty slot wins. A new id is an
        // upper-case GUID.
        string id = (slots.Select(s => s.Read()?.Trim())
            .FirstOrDefault(v => !string.IsNullOrEmpty(v)))
            ?? Guid.NewGuid().ToString().ToUpperInvariant();
        foreach (var slot in slots)
        {
            // Missing or differing slots are overwritten so that every slot converges on the
            // chosen id.
            if (slot.Read()?.Trim() != id) slot.Write(id);
        }
        return id;
    }
}
