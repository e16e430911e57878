using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using AutoVoiceover.Core.Security;
#pragma warning disable CA1416 // DPAPI and the registry are Windows-only

namespace AutoVoiceover.Core.Licensing;

/// <summary>
/// One independently protected storage slot for the trial record.
/// </summary>
public interface IProtectedSlot
{
    /// <summary>Human-readable origin for failure logging (a path or registry key).</summary>
    string Name { get; }

    /// <summary>The stored text, or null when the slot is unset or could not be read; a read
    /// failure is reported by <see cref="LastError"/>.</summary>
    string? Read();

    /// <summary>False when the slot could not be written.</summary>
    bool Write(string value);

    /// <summary>The reason the most recent operation failed, if it did.</summary>
    string? LastError { get; }
}

/// <summary>In-memory slot, for tests.</summary>
public sealed class InMemorySlot : IProtectedSlot
{
    public InMemorySlot(string name = "memory") => Name = name;

    public string Name { get; }

    public string? Value { get; set; }

    public string? Read() => Value;

    public bool Write(string value)
    {
        Value = value;
        // This never fails, so InMemorySlot.LastError is always null.
        return true;
    }

    public string? LastError => null;
}

/// <summary>DPAPI-protected file slot. The entropy is supplied by the caller and never logged.</summary>
public sealed class DpapiFileSlot : IProtectedSlot
{
    private readonly string path;
    private readonly string entropy;

    public DpapiFileSlot(string path, string entropy)
    {
        this.path = path;
        this.entropy = entropy;
    }

    public string Name => path;

    public string? LastError { get; private set; }

    public string? Read()
    {
        try
        {
            // LastError is cleared first so that it only ever describes this call.
            LastError = null;
            // A missing file reads as unset and is not reported as a failure.
            if (!File.Exists(path)) return null;
            // Exceptions outside the filter below propagate to the caller.
            return Encoding.UTF8.GetString(Dpapi.Unprotect(File.ReadAllBytes(path), entropy));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicUnavailableException)
        {
            LastError = "read: " + ex.Message;
            return null;
        }
    }

    public bool Write(string value)
    {
        try
        {
            // The path must have a directory part, because the result is dereferenced without a
            // null check.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The protected bytes go to a side file first. The previous file stays as it was until
            // the move replaces it, so a failed write leaves the old content readable.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, Dpapi.Protect(Encoding.UTF8.GetBytes(value), entropy));
            File.Move(tmp, path, overwrite: true);
            LastError = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicUnavailableException)
        {
            LastError = "write: " + ex.Message;
            return false;
        }
    }
}

/// <summary>
/// DPAPI slot under HKCU. Windows only.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiRegistrySlot : IProtectedSlot
{
    private readonly string subKey;
    private readonly string valueName;
    private readonly string entropy;

    public DpapiRegistrySlot(string subKey, string valueName, string entropy)
    {
        this.subKey = subKey;
        this.valueName = valueName;
        this.entropy = entropy;
    }

    public string Name => @"HKCU\" + subKey + @"\" + valueName;

    public string? LastError { get; private set; }

    public string? Read()
    {
        try
        {
            LastError = null;
            using var key = Registry.CurrentUser.OpenSubKey(subKey);
            // A missing key, a missing value or a value that is not binary all read as unset.
            if (key?.GetValue(valueName) is not byte[] cipher) return null;
            return Encoding.UTF8.GetString(Dpapi.Unprotect(cipher, entropy));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException
                or CryptographicUnavailableException)
        {
            LastError = "read: " + ex.Message;
            return null;
        }
    }

    public bool Write(string value)
    {
        try
        {
            // CreateSubKey opens the key if it exists and creates it otherwise.
            using var key = Registry.CurrentUser.CreateSubKey(subKey, writable: true);
            // The Binary kind matches the byte[] test in Read. A value of any other kind would
            // read back as unset.
            key.SetValue(valueName, Dpapi.Protect(Encoding.UTF8.GetBytes(value), entropy), RegistryValueKind.Binary);
            LastError = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException
                or CryptographicUnavailableException)
        {
            LastError = "write: " + ex.Message;
            return false;
        }
    }
}
