using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace AutoVoiceover.Core.Licensing;

/// <summary>
/// Deterministic, platform-specific identifiers and the device hash
/// ("win32|win-machineguid:…|…|x64").
/// </summary>
public static class DeviceFingerprint
{
    /// <summary>Scrub unusable platform identifiers (empty/none/unknown/default string/all-zero).</summary>
    public static string CleanId(string? value)
    {
        string v = (value ?? "").Trim();
        if (v.Length == 0) return "";
        string l = v.ToLowerInvariant();
        // Dashes and braces are stripped so a zeroed GUID such as
        // "{00000000-0000-0000-0000-000000000000}" counts as all-zero. The length check stops a
        // value made only of those characters from passing as all-zero, since All is true on an
        // empty string.
        string noDashBrace = l.Replace("-", "").Replace("{", "").Replace("}", "");
        bool junk = l is "none" or "unknown" or "default string";
        // "to be filled" is matched anywhere in the value, ignoring case.
        if (junk || l.Contains("to be filled") || (noDashBrace.Length > 0 && noDashBrace.All(c => c == '0')))
            return "";
        return v; // the original (trimmed) value — case preserved for hashing
    }

    /// <summary>The canonical fingerprint string: primaryId | cpuModel | win32 | arch.</summary>
    public static string Compose(string primaryId, string cpuModel, string arch) =>
        string.Join("|", primaryId, cpuModel, "win32", arch);

    /// <summary>Primary id when a stable Machine GUID exists.</summary>
    public static string PrimaryIdFromMachineGuid(string machineGuid) =>
        "win-machineguid:" + machineGuid;

    /// <summary>hwid = first 32 hex chars of SHA-256(fingerprint).</summary>
    public static string Hwid(string fingerprint) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)))
            .ToLowerInvariant()[..32];

    /// <summary>
    /// .NET arch name → Node-style name for the wire contract.
    /// </summary>
    public static string NodeArch(Architecture a) => a switch
    {
        Architecture.X64 => "x64",
        Architecture.X86 => "ia32",
        Architecture.Arm64 => "arm64",
        Architecture.Arm => "arm",
        _ => a.ToString().ToLowerInvariant(),
    };

    /// <summary>Read the stable per-Windows-install Machine GUID (null when unavailable).</summary>
    [SupportedOSPlatform("windows")]
    public static string? ReadMachineGuid()
    {
        try
        {
            // The Registry64 view makes a 32-bit process on 64-bit Windows read the same key as a
            // 64-bit one rather than the redirected view.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            string? raw = key?.GetValue("MachineGuid") as string;
            // The case is kept, so the hash depends on the exact stored casing. A placeholder
            // value becomes null, which sends callers to the fallback id.
            string guid = CleanId(raw);
            return guid.Length > 0 ? guid : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
    }

    /// <summary>CPU model (the value used in the fingerprint). "" when unavailable.</summary>
    [SupportedOSPlatform("windows")]
    public static string ReadCpuModel()
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            // Only processor 0 is read. The value is not passed through CleanId, so the raw
            // string, spaces included, goes into the fingerprint.
            return key?.GetValue("ProcessorNameString") as string ?? "";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return ""; }
    }
}
