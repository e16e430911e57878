using System.Diagnostics.CodeAnalysis;
using System.Text;
using AutoVoiceover.Core.Localization;
using AutoVoiceover.Core.Media;
using AutoVoiceover.Core.Narration;

using static AutoVoiceover.Core.Localization.Loc;

namespace AutoVoiceover.Core.Subtitles;

/// <summary>What a plain-text line set says. All four read top-down as on screen: the first
/// listed line is the upper one.</summary>
public enum SubtitleExportMode
{
    OriginalOnly,
    TranslatedOnly,
    Bilingual,
    BilingualTranslatedFirst,
}

public static class SubtitleExportModes
{
    public static IReadOnlyList<SubtitleExportMode> All { get; } =
    [
        SubtitleExportMode.OriginalOnly,
        SubtitleExportMode.TranslatedOnly,
        SubtitleExportMode.Bilingual,
        SubtitleExportMode.BilingualTranslatedFirst,
    ];

    /// <summary>
    /// An undefined value falls back to its enum name.
    /// </summary>
    public static string DisplayName(SubtitleExportMode m) => m switch
    {
        SubtitleExportMode.OriginalOnly => L("原文"),
        SubtitleExportMode.TranslatedOnly => L("译文"),
        SubtitleExportMode.Bilingual => L("双语（原上译下）"),
        SubtitleExportMode.BilingualTranslatedFirst => L("双语（译上原下）"),
        _ => m.ToString(),
    };

    /// <summary>One cue as plain text: one line, or two joined by newline.</summary>
    public static string DisplayText(SubtitleCue cue, SubtitleExportMode mode,
        PunctuationDisplay punctuation = PunctuationDisplay.Show)
    {
        var (main, second) = DisplayLines(cue, mode, punctuation);
        // For example, Bilingual with "Hello" and "你好" gives "Hello\n你好".
        return second is null ? main : main + "\n" + second;
    }

    /// <summary>Both surfaces to one frame for preview (main element + optional second
    /// element). The second is a DIFFERENT surface in the export — it doesn't take a share
    /// of the main's slot.</summary>
    public static (string Main, string? Second) DisplayLines(SubtitleCue cue, SubtitleExportMode mode,
        PunctuationDisplay punctuation = PunctuationDisplay.Show)
    {
        // The original is never null: cue.Text is passed through as given.
        var original = SubtitlePunctuation.Apply(cue.Text, punctuation);
        // HideAll strips the translation too; other settings leave the imported text as-is.
        var translated = !cue.HasTranslation ? null
            : punctuation == PunctuationDisplay.HideAll ? SubtitlePunctuation.StripAll(cue.TranslatedText)
            : cue.TranslatedText;
        // An empty translation, or one that HideAll stripped to nothing (such as "。。"), counts as
        // missing.
        if (translated is { Length: 0 })
        {
            translated = null;
        }

        // A cue never comes out blank for lack of a translation. TranslatedOnly falls back to the
        // original, and both bilingual modes show the original alone.
        return mode switch
        {
            SubtitleExportMode.OriginalOnly => (original, null),
            SubtitleExportMode.TranslatedOnly => (translated ?? original, null),
            SubtitleExportMode.Bilingual
                => translated is null ? (original, null) : (original, translated),
            SubtitleExportMode.BilingualTranslatedFirst
                => translated is null ? (original, null) : (translated, original),
            _ => (original, null),
        };
    }
}

/// <summary>Default file name for an exported subtitle text file.</summary>
public static class SubtitleExportNaming
{
    /// <summary>
    /// An undefined mode adds no suffix.
    /// </summary>
    public static string Suffix(SubtitleExportMode mode) => mode switch
    {
        SubtitleExportMode.OriginalOnly => L("_原文"),
        SubtitleExportMode.TranslatedOnly => L("_译文"),
        SubtitleExportMode.Bilingual => L("_双语"),
        SubtitleExportMode.BilingualTranslatedFirst => L("_双语译上"),
        _ => "",
    };

    /// <summary>E.g. "【test】-生日快乐_双语.srt" — one per mode, so all four can sit in one
    /// folder without overwriting each other.</summary>
    public static string DefaultFileName(string videoPath, SubtitleExportMode mode, string extension)
        => Path.GetFileNameWithoutExtension(videoPath) + Suffix(mode) + "." +
           extension.TrimStart('.');
}

/// <summary>UTF-8 (with BOM) writes that don't clobber an existing file.</summary>
public static class SubtitleFileWriter
{
    /// <summary>Marks an in-flight write. The uniqueness probe in <see cref="WriteBytes"/> treats the
    /// matching reservation as taken too, so two concurrent exports can't claim the same path.</summary>
    public const string TempSuffix = ".autovoiceover-tmp";

    /// <summary>
    /// Write <paramref name="content"/> to a path derived from <paramref name="requestedPath"/>,
    /// appending " (2)".." until nothing (not even an in-flight sibling's temp file) is there,
    /// then committing atomically. Returns the actual path.
    /// </summary>
    public static string Write(string requestedPath, string content)
        => WriteBytes(requestedPath, Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(content)).ToArray());

    /// <summary>
    /// Claim the final path, write under a private temp name, then move into place.
    /// </summary>
    public static string WriteBytes(string requestedPath, byte[] bytes)
    {
        var dir = Path.GetDirectoryName(requestedPath) ?? ".";
        var baseName = Path.GetFileNameWithoutExtension(requestedPath);
        // The dot is dropped; UniquePath receives the extension bare.
        var ext = Path.GetExtension(requestedPath).TrimStart('.');

        // Checking File.Exists on the final name alone let two concurrent exports both
        // claim it and interleave their writes into one file. The temp is claimed with
        // CreateNew before the final name is checked, so of two exports probing at once only
        // one gets a name, and none takes a name a sibling has just moved its file onto.
        Directory.CreateDirectory(dir);
        // The probe returns true for a name that is taken. Returning false leaves the empty temp
        // file in place as this export's reservation. When the final file already exists, the temp
        // just created is deleted so no stale reservation remains.
        var finalPath = OutputNaming.UniquePath(dir, baseName, ext, p =>
        {
            // CreateNew fails when a sibling already holds this reservation.
            try { using (File.Open(p + TempSuffix, FileMode.CreateNew)) { } }
            catch (IOException) when (File.Exists(p + TempSuffix) || File.Exists(p)) { return true; }
            if (!File.Exists(p)) return false;
            File.Delete(p + TempSuffix);
            return true;
        });

        var tempPath = finalPath + TempSuffix;

        try
        {
            // Overwrites the empty reservation file this call created.
            File.WriteAllBytes(tempPath, bytes);
            // Move without overwrite throws if a file appeared at the final path meanwhile. The
            // catch then removes the temp and leaves that file alone.
            File.Move(tempPath, finalPath);
            return finalPath;
        }
        catch
        {
            // Don't orphan our temp; keep the user's existing file untouched.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch (Exception)
            {
                /* best-effort cleanup */
            }

            // Rethrows the original write or move failure, not a cleanup error.
            throw;
        }
    }
}
