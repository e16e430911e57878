using System.Net;
using System.Runtime.CompilerServices;
using AutoVoiceover.Core.Ffmpeg;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Tests;

/// <summary>Media the tests make with ffmpeg, and fake HTTP.</summary>
internal static class TestKit
{
    /// <summary>
    /// Computed once, when TestKit is first used. If no AutoVoiceover.sln is found above the test
    /// binaries, this throws and every test that touches TestKit fails.
    /// </summary>
    public static string RepoRoot { get; } = FindRoot();

    /// <summary>The tests read the Core's messages in their keys' language, whatever this machine's culture.</summary>
    [ModuleInitializer]
    internal static void UseSimplifiedChinese() => Loc.SetLanguage(AppLanguage.ZhHans);

    /// <summary>Debian's ffprobe, and ffmpeg through the stand-in that maps libopenh264 to libx264.</summary>
    public static FfmpegPaths Ffmpeg { get; } =
        new(Path.Combine(RepoRoot, "stubs", "ffmpeg", "ffmpeg"), "ffprobe");

    public static string TempDir()
    {
        // Each call gets its own GUID folder, so tests running in parallel never share files.
        // Nothing here deletes the folder afterwards.
        var dir = Path.Combine(Path.GetTempPath(), "av-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A test pattern with a tone, made once per call.</summary>
    public static string MakeVideo(string dir, double seconds = 3, bool audio = true, string size = "320x240")
    {
        // The file name is fixed, so two calls with the same dir overwrite each other; "-y" stops
        // ffmpeg from asking before it overwrites.
        var path = Path.Combine(dir, "clip.mp4");
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-y",
            "-f", "lavfi", "-i", $"testsrc=size={size}:rate=10:duration={seconds}" };
        if (audio) args.AddRange(["-f", "lavfi", "-i", $"sine=frequency=300:duration={seconds}"]);
        args.AddRange(["-c:v", "libx264", "-pix_fmt", "yuv420p"]);
        // The audio codec is added only together with the audio input; a silent clip carries no
        // audio stream at all.
        if (audio) args.AddRange(["-c:a", "aac"]);
        args.Add(path);
        Run("ffmpeg", args);
        return path;
    }

    /// <summary>An MP3 of a tone, as a TTS service would return.</summary>
    public static byte[] MakeMp3(double seconds)
    {
        var path = Path.Combine(TempDir(), "voice.mp3");
        Run("ffmpeg", ["-hide_banner", "-loglevel", "error", "-y", "-f", "lavfi",
            "-i", $"sine=frequency=500:duration={seconds}", "-c:a", "libmp3lame", "-b:a", "64k", path]);
        return File.ReadAllBytes(path);
    }

    public static void Run(string exe, IEnumerable<string> args)
    {
        // Blocks on the async runner. Any non-zero exit throws with ffmpeg's stderr, so a broken
        // media setup fails at the line that caused it.
        var r = ProcessRunner.RunAsync(exe, args).GetAwaiter().GetResult();
        if (r.ExitCode != 0) throw new InvalidOperationException(exe + " failed: " + string.Join("\n", r.StdErrLines));
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };

    private static string FindRoot()
    {
        // Walks up from the test binaries' folder until it reaches the folder holding the solution
        // file.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "AutoVoiceover.sln"))) return dir.FullName;
        throw new InvalidOperationException("repository root not found");
    }
}

/// <summary>Answers every request with the function's response and records what was asked.</summary>
internal sealed class FakeHandler(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read as text before the answer runs, so both the answer and later assertions
        // can inspect it. A request with no content is recorded with "".
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        // Requests can arrive concurrently and List is not thread-safe, hence the lock.
        lock (Requests) Requests.Add((request, body));
        return answer(request, body);
    }
}
