namespace AutoVoiceover.Core.Media;

/// <summary>Where an output lands, and the throwaway name used while it is still being written.</summary>
public static class OutputNaming
{
    /// <summary>Appended to an output path while ffmpeg is still writing it.
    /// Keeping the real name off the file until it is finished means a crash or a cancel
    /// cannot leave a half-written file that looks like a completed one.</summary>
    public const string PartialSuffix = ".autovoiceover-partial";

    /// <summary>Returns a path under <paramref name="directory"/> that does not exist on disk
    /// and has no partial twin either. Never overwrites: a second export on the same name
    /// gets "-2", then "-3".</summary>
    /// <param name="exists">Injected so tests do not touch the disk.</param>
    public static string UniquePath(string directory, string baseName, string extension, Func<string, bool>? exists = null)
    {
        // A name whose partial file is still on disk counts as taken, so a second export never
        // picks a name another export will later rename onto.
        exists ??= p => File.Exists(p) || File.Exists(p + PartialSuffix);
        var first = Path.Combine(directory, baseName + "." + extension);
        if (!exists(first)) return first;
        // Suffixes start at 2: "clip.mp4", then "clip-2.mp4"; there is never a "-1".
        var i = 2;
        while (exists(candidate(i))) i++;
        return candidate(i);

        string candidate(int n) => Path.Combine(directory, $"{baseName}-{n}.{extension}");
    }

    /// <summary>The file ffmpeg writes first; renamed onto the real name once it exits cleanly.</summary>
    public static string PartialPathFor(string finalPath) => finalPath + PartialSuffix;
}
