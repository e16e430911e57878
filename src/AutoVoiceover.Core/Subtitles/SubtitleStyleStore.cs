using System.Text.Json;
using AutoVoiceover.Core.Diagnostics;
using AutoVoiceover.Core.Narration;

namespace AutoVoiceover.Core.Subtitles;

/// <summary>The subtitle style last used for an export, kept in one JSON file.</summary>
public sealed class SubtitleStyleStore(string path)
{
    /// <summary>The saved style, or the default one when there is none or it cannot be read.</summary>
    public SubtitleStyle Load()
    {
        try
        {
            // A file holding JSON null gives the default. A loaded style is normalized too, so
            // hand-edited values get clamped.
            return File.Exists(path)
                ? (JsonSerializer.Deserialize<SubtitleStyle>(File.ReadAllText(path), NarrationJson.Options) ?? new SubtitleStyle()).Normalized()
                : new SubtitleStyle();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Diag.Warn("subtitles", "subtitle style unreadable: " + ex.Message);
            return new SubtitleStyle();      // never destroy the file; keep it for inspection
        }
    }

    public void Save(SubtitleStyle style)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        // Written beside the target and then moved over it, so a failed write leaves the previous
        // style intact.
        File.WriteAllText(tmp, JsonSerializer.Serialize(style.Normalized(), NarrationJson.Options));
        File.Move(tmp, path, overwrite: true);
    }
}
