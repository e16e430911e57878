using System.Runtime.InteropServices;
using AutoVoiceover.Core.About;
using AutoVoiceover.Core.Licensing;
using AutoVoiceover.LicenseServer;

namespace AutoVoiceover.App.Services;

/// <summary>Builds the licence machinery from the Core's own parts. The trial and every check stay in force.</summary>
public static class LicenseService
{
    private const string RegistryKey = @"Software\AutoVoiceover\License";
    /// <summary>
    /// Every slot gets this prefix joined with its own record name, so no two records share an
    /// entropy string. Stored records depend on it, so it stays fixed.
    /// </summary>
    private const string Entropy = "AutoVoiceover.License.v1|";

    private static void Log(string message) => AppLog.Write("license", message);

    /// <summary>Each record is kept twice, in a DPAPI file and under HKCU, so deleting one does not reset it.</summary>
    private static IReadOnlyList<IProtectedSlot> Slots(string name) =>
    [
        new DpapiFileSlot(Path.Combine(AppPaths.LicenseDir, name + ".dat"), Entropy + name),
        new DpapiRegistrySlot(RegistryKey, name, Entropy + name),
    ];

    /// <summary>The local activation-code store the settings window and the licence view model use.</summary>
    public static LocalActivation Local { get; } = new(Slots("activation"), () => TimeProvider.System.GetUtcNow(), log: Log);

    /// <summary>
    /// Each call builds a new manager over the same stored records. The cache is kept in one file
    /// only, unlike the trial, installation and device records, which have two slots each.
    /// </summary>
    public static LicenseManager Create() => new(new LicenseEnvironment
    {
        Now = () => TimeProvider.System.GetUtcNow(),
        Trial = new TrialStore(Slots("trial"), Log),
        Cache = new LicenseCache(new DpapiFileSlot(Path.Combine(AppPaths.LicenseDir, "license.dat"), Entropy + "cache"), Log),
        Device = new DeviceIdentity(DeviceFingerprint.ReadMachineGuid, DeviceFingerprint.ReadCpuModel,
            DeviceFingerprint.NodeArch(RuntimeInformation.OSArchitecture), Slots("installation"), Slots("device")),
        Backend = new UnreachableLicenseServer(),
        Offline = OfflineLicenseVerifier.Production(),
        Log = Log,
        AppVersion = AppHttp.Version,
    });
}
