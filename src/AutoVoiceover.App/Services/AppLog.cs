/*
 * Appends one timestamped line per call to a single log file, and returns its last lines for
 * reports. One lock covers writes and reads, so lines from different threads never interleave.
 */
using System.Globalization;

namespace AutoVoiceover.App.Services;

/// <summary>The app's log file: one line an event, kept to a few megabytes.</summary>
public static class AppLog
{
    private const long MaxBytes = 4 * 1024 * 1024;
    private static readonly object Gate = new();

    public static void Write(string source, string message) => Append("info", source, message);

    public static void Warn(string source, string message) => Append("warn", source, message);

    public static void Error(string source, string message) => Append("error", source, message);

    internal static void Append(string level, string source, string message)
    {
        // Invariant culture keeps the timestamp format fixed, e.g. "2024-05-01 09:03:07.125 +08:00
        // info  [app] start".
        var line = string.Create(CultureInfo.InvariantCulture,
            $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {level,-5} [{source}] {message}{Environment.NewLine}");
        lock (Gate)
        {
            try
            {
                // Created on every write, so neither the first write nor one after the folder is
                // removed fails.
                Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.LogFile)!);
                var file = new FileInfo(AppPaths.LogFile);
                // Past 4 MiB, the file becomes app.log.old, replacing the earlier one. The check
                // runs before appending, so a file can exceed the limit by one line.
                if (file.Exists && file.Length > MaxBytes) File.Move(file.FullName, file.FullName + ".old", overwrite: true);
                File.AppendAllText(AppPaths.LogFile, line);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* never fail the app over its log */ }
        }
    }

    /// <summary>The last lines of the log, for a diagnostic report.</summary>
    public static IReadOnlyList<string> Tail(int lines)
    {
        lock (Gate)
        {
            // A missing file gives an empty list; TakeLast keeps only the final lines of the
            // stream.
            try { return File.Exists(AppPaths.LogFile) ? File.ReadLines(AppPaths.LogFile).TakeLast(lines).ToList() : []; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return [$"(log unreadable: {e.Message})"]; }
        }
    }
}
