using AutoVoiceover.Core.Appearance;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.App.Services;

/// <summary>The interface language: applied to Loc, saved, and announced to every open view.</summary>
public static class LanguageService
{
    private static AppSettingsStore? settings;

    /// <summary>Raised on the UI thread after the language changed.</summary>
    public static event Action? Changed;

    public static AppLanguage Selected => Loc.Language;

    /// <summary>Applies the saved language before the first window opens.</summary>
    public static void Init(AppSettingsStore store)
    {
        settings = store;
        Loc.SetLanguage(store.Language);
    }

    public static void Apply(AppLanguage language)
    {
        // For the same language nothing is saved, logged or raised.
        if (language == Loc.Language) return;
        Loc.SetLanguage(language);
        // Before Init the change applies but is not saved.
        settings?.SetLanguage(language);
        AppLog.Write("settings", "language -> " + AppLanguages.Key(language));
        // Raised last, once Loc holds the new language, so listeners re-read the new texts.
        Changed?.Invoke();
    }
}
