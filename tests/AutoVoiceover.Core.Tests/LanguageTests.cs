/*
 * Checks the interface language that Loc holds for the whole process. A switch changes how LocText
 * values and lookups render, UI cultures map to language codes, and the shipped third-party
 * catalog parses and localizes. Every test that switches language restores Simplified Chinese in a
 * finally block, and the class runs in a collection with parallel runs off. The last test checks
 * that DpapiCredentialStore leaves a locked credentials file as it was.
 */
using AutoVoiceover.Core.About;
using AutoVoiceover.Core.Localization;
using AutoVoiceover.Core.Security;

namespace AutoVoiceover.Core.Tests;

/// <summary>The interface language is process-wide: these run alone so no other test sees a switch.</summary>
[CollectionDefinition(nameof(LanguageTests), DisableParallelization = true)]
public class LanguageCollection;

/// <summary>
/// Joins the non-parallel collection defined just above under the same name.
/// </summary>
[Collection(nameof(LanguageTests))]
public class LanguageTests
{
    [Fact]
    public void Texts_follow_a_language_switch_and_back_and_a_missing_key_stays_itself()
    {
        // Made before any switch: the LocText keeps its key and argument and renders at ToString,
        // so one value is read under three languages.
        var notice = LocText.Lf("已导出：{0}", "a.mp4");
        try
        {
            Loc.SetLanguage(AppLanguage.En);
            Assert.Equal("Cancelled.", Loc.L("已取消。"));
            Assert.Equal("Exported: a.mp4", notice.ToString());
            // A key with no translation renders as the key itself.
            Assert.Equal("没有这条翻译", Loc.L("没有这条翻译"));
            Loc.SetLanguage(AppLanguage.ZhHant);
            Assert.Equal("已匯出：a.mp4", notice.ToString());
            Assert.Equal("zh-Hant", Loc.Code);
            Loc.SetLanguage(AppLanguage.ZhHans);
            // The string conversion renders the same way ToString does.
            Assert.Equal("已导出：a.mp4", (string?)notice);
        }
        finally { Loc.SetLanguage(AppLanguage.ZhHans); }
    }

    [Fact]
    public void Following_the_system_picks_by_the_ui_culture()
    {
        // Taiwan and Hong Kong map to zh-Hant and mainland China to zh-Hans, while a non-Chinese
        // culture such as ja-JP falls back to en.
        Assert.Equal("zh-Hant", Loc.SystemCode(new System.Globalization.CultureInfo("zh-TW")));
        Assert.Equal("zh-Hant", Loc.SystemCode(new System.Globalization.CultureInfo("zh-HK")));
        Assert.Equal("zh-Hans", Loc.SystemCode(new System.Globalization.CultureInfo("zh-CN")));
        Assert.Equal("en", Loc.SystemCode(new System.Globalization.CultureInfo("ja-JP")));
    }

    [Fact]
    public void Shipped_third_party_catalog_lists_files_that_exist_and_follows_the_language()
    {
        var appDir = Path.Combine(TestKit.RepoRoot, "src", "AutoVoiceover.App");
        var catalog = ThirdPartyCatalog.Parse(File.ReadAllText(Path.Combine(appDir, "licenses", "third-party.json")));

        Assert.Contains(catalog.Entries, e => e.Name == "FFmpeg");
        // Every licence text the catalog lists must exist as a file under the app folder.
        Assert.All(catalog.Entries.SelectMany(e => e.Texts), t => Assert.True(File.Exists(Path.Combine(appDir, t.Path))));
        var ffmpeg = catalog.Entries.First(e => e.Name == "FFmpeg");
        try
        {
            Loc.SetLanguage(AppLanguage.En);
            Assert.StartsWith("Reads, cuts", ffmpeg.DisplaySummary);
            Assert.Equal("GNU Lesser General Public License 2.1", ffmpeg.Texts[0].DisplayTitle);
            Loc.SetLanguage(AppLanguage.ZhHans);
            // Under Simplified Chinese, DisplaySummary is the Summary as written.
            Assert.Equal(ffmpeg.Summary, ffmpeg.DisplaySummary);
        }
        finally { Loc.SetLanguage(AppLanguage.ZhHans); }
    }

    [Fact]
    public void Broken_catalogs_are_a_format_error_and_the_notice_falls_back()
    {
        // Invalid JSON, an object with no entries, and an entry with only a name each raise
        // FormatException.
        Assert.Throws<FormatException>(() => ThirdPartyCatalog.Parse("{ not json"));
        Assert.Throws<FormatException>(() => ThirdPartyCatalog.Parse("{}"));
        Assert.Throws<FormatException>(() => ThirdPartyCatalog.Parse("""{"entries":[{"name":"x"}]}"""));

        var entry = ThirdPartyCatalog.Parse("""{"entries":[{"name":"x","license":"MIT","notice":{"zh-Hans":"a.txt","en":"b.txt"}}]}""").Entries[0];
        try
        {
            Loc.SetLanguage(AppLanguage.En);
            // The predicate says which paths exist. Under English the en file wins when present,
            // the zh-Hans file is used when only it passes, and null comes back when neither does.
            Assert.Equal("b.txt", entry.LocalizedNotice(_ => true));
            Assert.Equal("a.txt", entry.LocalizedNotice(p => p == "a.txt"));
            Assert.Null(entry.LocalizedNotice(_ => false));
        }
        finally { Loc.SetLanguage(AppLanguage.ZhHans); }
    }

    [Fact]
    public void Saving_a_key_leaves_a_credentials_file_it_cannot_read_untouched()
    {
        var path = Path.Combine(TestKit.TempDir(), "credentials.json");
        // Secrets for two other providers already exist; saving a third key must keep them.
        const string stored = """{"version":1,"secrets":{"dashscope":"AAAA","elevenlabs":"BBBB"}}""";
        File.WriteAllText(path, stored);
        var store = new DpapiCredentialStore(path);

        // FileShare.None locks the file while the store tries to save, so Save can't read it and
        // returns false.
        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.False(store.Save("gemini", ""));

        // The failed save left the file exactly as it was and recorded an error starting with
        // save: .
        Assert.Equal(stored, File.ReadAllText(path));
        Assert.StartsWith("save: ", store.LastError);
        // Once the lock is released, the same save succeeds and the elevenlabs entry is still
        // there.
        Assert.True(store.Save("gemini", ""));
        Assert.Contains("elevenlabs", File.ReadAllText(path));
    }
}
