/*
 * Each video gets its own working folder, named from a hash of a path, size and write-time
 * fingerprint, which holds its script, subtitle, settings and speech-segment JSON files. Reads
 * treat a missing or unreadable file as absent, so callers fall back to defaults or recompute.
 * Writes go to a ".tmp" file and are then moved over the target. The custom style store reads the
 * whole list before every change and refuses to write if that read failed, so a damaged file is
 * not replaced.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AutoVoiceover.Core.Narration;

/// <summary>Narration settings saved per project.</summary>
public sealed record NarrationSettings
{
    public NarrationDensity Density { get; init; } = NarrationDensity.Lower;
    public string StyleId { get; init; } = "travel-companion";
    public string? CustomStyleName { get; init; }
    public bool OpeningHook { get; init; } = true;
    public string VisionProvider { get; init; } = AutoVoiceover.Core.Ai.LlmClient.DefaultProvider;

    public string TtsProvider { get; init; } = AutoVoiceover.Core.Tts.TtsOptions.DefaultProvider;
    public string VoiceId { get; init; } = AutoVoiceover.Core.Tts.TtsOptions.DefaultVoiceId;
    public string VoiceName { get; init; } = AutoVoiceover.Core.Tts.TtsOptions.DefaultVoiceName;
    public bool ToneAuto { get; init; } = true;
}

/// <summary>
/// Per-video working folder. Identified by a fingerprint of the file's full path,
/// size and LastWriteTimeUtc; move or edit the video and it is a new folder.
/// </summary>
public sealed class NarrationProject
{
    public string VideoPath { get; }
    public string Fingerprint { get; }
    public string WorkDir { get; }

    /// <summary>
    /// Private, so instances come only from Open, which creates the folder first.
    /// </summary>
    private NarrationProject(string videoPath, string fingerprint, string workDir)
    {
        VideoPath = videoPath;
        Fingerprint = fingerprint;
        WorkDir = workDir;
    }

    /// <summary>Open (creating if needed) the project folder for a video.</summary>
    public static NarrationProject Open(string projectsRoot, string videoPath)
    {
        string fingerprint = ComputeFingerprint(videoPath);
        // The SHA-256 digest becomes uppercase hex, and its first 16 characters (8 bytes) are
        // lowercased to form a short folder name.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)))[..16].ToLowerInvariant();
        string dir = Path.Combine(projectsRoot, hash);
        // Opening an existing project reuses its folder, since CreateDirectory does nothing when
        // the folder exists.
        Directory.CreateDirectory(dir);

        // A plain-text breadcrumb so a human digging through projects/ can see what a folder is.
        File.WriteAllText(Path.Combine(dir, "video.txt"), videoPath + "\r\n" + fingerprint);
        return new NarrationProject(videoPath, fingerprint, dir);
    }

    public static string ComputeFingerprint(string videoPath)
    {
        // Length and LastWriteTimeUtc are read from disk, so the video must exist when this is
        // called.
        var info = new FileInfo(videoPath);
        // The path is lowercased, so two spellings differing only in case give the same
        // fingerprint; invariant culture keeps the numbers formatted the same on every machine.
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{Path.GetFullPath(videoPath).ToLowerInvariant()}|{info.Length}|{info.LastWriteTimeUtc.Ticks}");
    }

    public string ScriptPath => Path.Combine(WorkDir, "script.json");
    public string SettingsPath => Path.Combine(WorkDir, "settings.json");
    public string SpeechPath => Path.Combine(WorkDir, "speech.json");

    public string SrtPath => Path.Combine(WorkDir, "narration.srt");

    public NarrationScript? LoadScript() => Read<NarrationScript>(ScriptPath);
    public void SaveScript(NarrationScript script)
    {
        Write(ScriptPath, script);
        // The subtitle file is regenerated from the lines on every script save and written as
        // UTF-8 with a byte-order mark.
        File.WriteAllText(SrtPath, NarrationSrt.Write(script.Lines), new UTF8Encoding(true));
    }

    /// <summary>
    /// A missing or unreadable settings file yields the record's default settings.
    /// </summary>
    public NarrationSettings LoadSettings() => Read<NarrationSettings>(SettingsPath) ?? new NarrationSettings();
    public void SaveSettings(NarrationSettings s) => Write(SettingsPath, s);

    public IReadOnlyList<SpeechSegment>? LoadSpeech()
    {
        var cached = Read<SpeechCache>(SpeechPath);
        // The stored fingerprint must match this project's, which guards against two videos whose
        // 16-character folder names happen to collide.
        return cached is not null && cached.Fingerprint == Fingerprint ? cached.Segments : null;
    }

    public void SaveSpeech(IReadOnlyList<SpeechSegment> segments) => Write(SpeechPath, new SpeechCache(Fingerprint, segments));

    private static T? Read<T>(string path) where T : class
    {
        // A file holding JSON null also comes back as null.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), NarrationJson.Options) : null; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Diagnostics.Diag.Warn("project", $"unreadable {Path.GetFileName(path)}: {ex.Message}");
            return null;                     // project files are a cache: lose them and recompute
        }
    }

    private static void Write<T>(string path, T value)
    {
        string tmp = path + ".tmp";
        // If serializing or writing throws, the existing file at path is left untouched.
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, NarrationJson.Options));
        // The move with overwrite replaces the old file in one step, so readers never see a
        // half-written file.
        File.Move(tmp, path, overwrite: true);
    }

    private sealed record SpeechCache(string Fingerprint, IReadOnlyList<SpeechSegment> Segments);
}

/// <summary>User-saved custom styles, persisted to a JSON file.</summary>
public sealed class CustomStyleStore
{
    private readonly string path;

    private string? unreadable;              // why the last Load failed; writing then would erase the saved styles

    public CustomStyleStore(string filePath) => path = filePath;

    public IReadOnlyList<CustomStyle> Load()
    {
        try
        {
            // Cleared on every load, so a later successful read re-enables writing.
            unreadable = null;
            return File.Exists(path)
                ? JsonSerializer.Deserialize<List<CustomStyle>>(File.ReadAllText(path), NarrationJson.Options) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Diagnostics.Diag.Warn("styles", "custom styles unreadable: " + ex.Message);
            unreadable = ex.Message;
            return [];                       // never destroy the file; keep it for inspection
        }
    }

    public void Save(CustomStyle style)
    {
        // Saving under an existing name removes the old entry and appends the new one, moving that
        // style to the end.
        var list = Load().Where(s => s.Name != style.Name).Append(style).ToList();
        WriteAll(list);
    }

    /// <summary>
    /// Deleting a name that is not present rewrites the list unchanged.
    /// </summary>
    public void Delete(string name) => WriteAll(Load().Where(s => s.Name != name).ToList());

    private void WriteAll(List<CustomStyle> list)
    {
        // Save and Delete both call Load first, so this flag always reflects the read just made.
        if (unreadable is not null)
            throw new NarrationException(Localization.Loc.L("「我的文风」文件读取失败，为免覆盖已保存的文风，这次没有保存。"), unreadable);
        // Creates the parent folder, since the first save may happen before it exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(list, NarrationJson.Options));
        File.Move(tmp, path, overwrite: true);
    }
}
