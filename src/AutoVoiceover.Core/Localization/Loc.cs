using System.Globalization;

namespace AutoVoiceover.Core.Localization;

/// <summary>Interface language. System is 0: a first launch follows the system language.</summary>
public enum AppLanguage
{
    System,
    ZhHans,
    ZhHant,
    En,
}

/// <summary>
/// Every user-visible text is keyed by its simplified-Chinese wording; <see cref="L"/> returns it in
/// the current language.
/// </summary>
public static class Loc
{
    private static volatile int current; // AppLanguage, volatile so any thread reads the latest

    public static AppLanguage Language => (AppLanguage)current;

    /// <summary>Set by the host (LanguageService) when the user picks a language.</summary>
    public static void SetLanguage(AppLanguage language) => current = (int)language;

    /// <summary>"zh-Hans", "zh-Hant" or "en": the language actually shown, System resolved by the UI culture.</summary>
    public static string Code => Language switch
    {
        AppLanguage.ZhHans => "zh-Hans",
        AppLanguage.ZhHant => "zh-Hant",
        AppLanguage.En => "en",
        _ => SystemCode(CultureInfo.CurrentUICulture),
    };

    /// <summary>Traditional Chinese cultures get zh-Hant, other Chinese ones zh-Hans, the rest English.</summary>
    public static string SystemCode(CultureInfo culture)
    {
        // Walks the parent cultures up to the invariant culture. For example, "zh-CN" reaches "zh"
        // and gives zh-Hans; "en-US" ends with "en".
        for (var c = culture; c.Name.Length > 0; c = c.Parent)
        {
            if (c.Name is "zh-Hant" or "zh-TW" or "zh-HK" or "zh-MO") return "zh-Hant";
            if (c.Name == "zh") return "zh-Hans";
        }
        return "en";
    }

    /// <summary>
    /// Loaded on first use. Simplified Chinese has no table, because the keys are already its text.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> English = new(() => Table("en"));
    private static readonly Lazy<IReadOnlyDictionary<string, string>> Traditional = new(() => Table("zh-Hant"));

    /// <summary>The text for <paramref name="key"/> in the current language; a key a table lacks stays as it is.</summary>
    public static string L(string key) => (Code switch
    {
        "en" => English.Value,
        "zh-Hant" => Traditional.Value,
        _ => null,
    })?.GetValueOrDefault(key) ?? key;

    /// <summary>One translation table (key → text), embedded in the Core.</summary>
    private static IReadOnlyDictionary<string, string> Table(string code)
    {
        // A missing resource throws inside the Lazy. Lazy keeps that exception, so later lookups
        // for that language throw too.
        using var stream = typeof(Loc).Assembly.GetManifestResourceStream($"AutoVoiceover.Core.Localization.{code}.json")
                           ?? throw new InvalidOperationException(code + ".json resource missing");
        return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    }

    /// <summary>
    /// The translated format is used, so each translation must keep every placeholder index that
    /// args fills.
    /// </summary>
    public static string Lf(string format, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, L(format), args);
}

/// <summary>
/// A text kept unresolved until it is shown, so a message made before a language switch still reads
/// in the language current when <see cref="ToString"/> is called.
/// </summary>
public sealed class LocText
{
    private readonly Func<string> resolve;

    private LocText(Func<string> resolve) => this.resolve = resolve;

    /// <summary>
    /// The key is looked up again on every ToString, never cached.
    /// </summary>
    public static LocText L(string key) => new(() => Loc.L(key));

    /// <summary>The arguments are formatted at resolve time, so LocText arguments follow the language too.</summary>
    public static LocText Lf(string format, params object?[] args) => new(() => Loc.Lf(format, args));

    public static LocText Of(Func<string> text) => new(text);

    /// <summary>A text that is not translated (a server's own words).</summary>
    public static LocText Fixed(string text) => new(() => text);

    public override string ToString() => resolve();

    /// <summary>
    /// A null LocText converts to a null string, not to an empty one.
    /// </summary>
    public static implicit operator string?(LocText? text) => text?.ToString();
}
