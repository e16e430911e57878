using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace AutoVoiceover.Core.LocalAI;

/// <summary>
/// Native engine file loads can fail on non-ASCII Windows paths while managed file I/O is unaffected.
/// Such paths are mapped to an ASCII 8.3 short name, or to a hard link or copy in an ASCII cache folder.
/// </summary>
public static class AsciiPath
{
    /// <summary>True when every character is below 0x80.</summary>
    public static bool IsAscii(string s)
    {
        foreach (var c in s)
        {
            if (c >= 0x80) return false;
        }
        return true;
    }

    public static string CacheRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "AutoVoiceover", "ascii-cache");

    /// <summary>Removes cached copies of the given file names (e.g. after a model was
    /// replaced, so a stale copy does not shadow it).</summary>
    public static void Forget(IEnumerable<string> fileNames, Action<string>? log)
    {
        if (!Directory.Exists(CacheRoot)) return;
        foreach (var name in fileNames)
        {
            // Each name is a search pattern applied across all cacheSub folders, so a file of that
            // name is removed wherever it was staged.
            foreach (var file in Directory.EnumerateFiles(CacheRoot, name, SearchOption.AllDirectories))
            {
                try
                {
                    File.Delete(file);
                    log?.Invoke("ascii-cache removed " + file);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    log?.Invoke("ascii-cache remove failed " + file + ": " + e.Message);
                }
            }
        }
    }

    /// <returns>An ASCII-only copy/alias of <paramref name="path"/>, suitable for engine
    /// file loads. Returns the path unchanged when it is already ASCII.</returns>
    public static string Resolve(string path, string cacheSub)
    {
        if (IsAscii(path)) return path;

        // The 8.3 short name is an ASCII alias to the same bytes — no copy needed.
        if (OperatingSystem.IsWindows())
        {
            var sb = new StringBuilder(1024);
            var n = GetShortPathName(path, sb, sb.Capacity);
            // When the buffer is too small, the return value is the size needed, hence the n <
            // Capacity check. The result is tested again because a volume without 8.3 names yields
            // the long path.
            if (n > 0 && n < sb.Capacity && IsAscii(sb.ToString())) return sb.ToString();
        }

        var dir = Path.Combine(CacheRoot, cacheSub);
        // If the cache root itself has non-ASCII characters, no staged copy can help.
        if (!IsAscii(dir))
            throw new IOException("no ASCII location for " + path);
        Directory.CreateDirectory(dir);

        // A non-ASCII file name is replaced by "file" plus the original extension.
        var name = Path.GetFileName(path);
        var dest = Path.Combine(dir, IsAscii(name) ? name : "file" + Path.GetExtension(path));

        var src = new FileInfo(path);
        var cache = new FileInfo(dest);
        // A cache file of the same length is reused without comparing contents, so a replaced
        // model needs Forget.
        if (cache.Exists && cache.Length == src.Length) return dest;
        // Removed first because a hard link cannot be created over an existing file.
        if (cache.Exists) cache.Delete();

        // If the link cannot be made, for example across volumes, the file is copied instead.
        if (!OperatingSystem.IsWindows() || !CreateHardLink(dest, path, IntPtr.Zero))
            File.Copy(path, dest, overwrite: true);
        return dest;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetShortPathName(string longPath, StringBuilder shortPath, int bufferSize);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string newFile, string existingFile, nint security);

}
