namespace AutoVoiceover.Core.Ffmpeg;

/// <summary>Where ffmpeg and ffprobe are. The app ships them in an "ffmpeg" folder beside its exe.</summary>
public sealed record FfmpegPaths(string FfmpegExe, string FfprobeExe)
{
    /// <summary>Null when either program is missing from <c>&lt;baseDirectory&gt;/ffmpeg/</c>.</summary>
    public static FfmpegPaths? Locate(string baseDirectory)
    {
        var dir = Path.Combine(baseDirectory, "ffmpeg");
        var ext = OperatingSystem.IsWindows() ? ".exe" : "";
        var ffmpeg = Path.Combine(dir, "ffmpeg" + ext);
        var ffprobe = Path.Combine(dir, "ffprobe" + ext);
        return File.Exists(ffmpeg) && File.Exists(ffprobe) ? new FfmpegPaths(ffmpeg, ffprobe) : null;
    }
}
