namespace AutoVoiceover.Core.Update;

/// <summary>
/// Decides whether this copy is the one the installer manages, from the installer's own
/// registration, not a filename.
/// </summary>
public static class InstalledCopy
{
    /// <summary>
    /// <c>HKCU\…\Uninstall</c> subkey of the per-user installer: <c>AppId</c> + <c>_is1</c>.
    /// </summary>
    public const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{E2E8F730-BF0A-46C8-B268-7286138FE1E4}_is1";

    /// <summary>
    /// Whether the uninstall record's <c>InstallLocation</c> (<paramref name="installLocation"/>) is
    /// <paramref name="baseDirectory"/> — the directory this process runs from. Surrounding quotes,
    /// whitespace and trailing separators are ignored, and the comparison is case-insensitive.
    /// </summary>
    /// <remarks>
    /// False when the location is empty or either path is malformed.
    /// </remarks>
    public static bool IsSameDirectory(string installLocation, string baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(installLocation))
            return false;

        // GetFullPath rejects malformed or over-long paths by throwing. Those cases mean "not the
        // installed copy", so the check reports false rather than failing.
        try
        {
            return string.Equals(Normalize(installLocation), Normalize(baseDirectory), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Trim runs before the quotes are stripped, so spaces inside the quotes are kept. TrimEnd
    /// after GetFullPath also drops the separator kept on a root, so "C:\" compares as "C:".
    /// </summary>
    static string Normalize(string path) => Path.GetFullPath(path.Trim().Trim('"')).TrimEnd('\\', '/');
}
