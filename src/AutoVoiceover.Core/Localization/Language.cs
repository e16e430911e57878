using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoVoiceover.Core.Localization;

/// <summary>String keys and helpers for AppLanguage.</summary>
public static class AppLanguages
{
    /// <summary>When the stored key does not parse: follow the system.</summary>
    public const AppLanguage Fallback = AppLanguage.System;

    /// <summary>Stable key for storage and the front: "system" / "zh-Hans" / "zh-Hant" / "en".</summary>
    public static string Key(AppLanguage language) => language switch
    {
        AppLanguage.System => "system",
        AppLanguage.ZhHans => "zh-Hans",
        AppLanguage.ZhHant => "zh-Hant",
        AppLanguage.En => "en",
        _ => throw new ArgumentOutOfRangeException(nameof(language))
    };

    /// <summary>Parses a stored key. Unknown returns null.
    /// The caller falls back rather than this method guessing.</summary>
    public static AppLanguage? Parse(string? key) =>
        All.Cast<AppLanguage?>().FirstOrDefault(l => Key(l!.Value) == key);

    /// <summary>BCP-47 code for handing to CultureInfo; null when following the system.</summary>
    public static string? Code(AppLanguage language) =>
        language == AppLanguage.System ? null : Key(language);

    /// <summary>Native name for the picker. Each language is shown in itself, not
    /// translated into whatever language is active right now.</summary>
    public static string DisplayName(AppLanguage language) => language switch
    {
        AppLanguage.System => Loc.L("跟随系统"),
        AppLanguage.ZhHans => "简体中文",
        AppLanguage.ZhHant => "繁體中文",
        AppLanguage.En => "English",
        _ => language.ToString()
    };

    /// <summary>
    /// Parse searches only this list, so a value added to AppLanguage but left out here never
    /// parses back from storage and reads as null. Every entry also needs a case in Key, which
    /// throws on anything else, so a missing case makes Parse throw while scanning.
    /// </summary>
    public static IReadOnlyList<AppLanguage> All { get; } =
        [AppLanguage.System, AppLanguage.ZhHans, AppLanguage.ZhHant, AppLanguage.En];
}
