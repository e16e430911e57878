using System.Text.Json;
using System.Text.Json.Serialization;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.About;

/// <summary>
/// The third-party parts the app ships and their licences, read from <c>licenses/third-party.json</c>
/// under the app's folder. Paths in it are relative to that folder, with forward slashes.
/// </summary>
public sealed record ThirdPartyCatalog(IReadOnlyList<ThirdPartyEntry> Entries)
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>Throws <see cref="FormatException"/> when the file is not a catalog.</summary>
    public static ThirdPartyCatalog Parse(string json)
    {
        CatalogFile? file;
        try { file = JsonSerializer.Deserialize<CatalogFile>(json, Options); }
        catch (JsonException e) { throw new FormatException("third-party catalog is not valid JSON: " + e.Message, e); }
        var entries = file?.Entries ?? throw new FormatException("third-party catalog has no entries");
        foreach (var e in entries)
        {
            if (string.IsNullOrWhiteSpace(e.Name) || string.IsNullOrWhiteSpace(e.License))
                throw new FormatException("a third-party entry lacks its name or licence");
            if (e.Texts.Any(t => string.IsNullOrWhiteSpace(t.Path)))
                throw new FormatException($"a licence text of {e.Name} has no path");
        }
        return new ThirdPartyCatalog(entries);
    }

    private sealed record CatalogFile(List<ThirdPartyEntry>? Entries);
}

/// <summary>Names and titles per interface language ("zh-Hant", "en"); the plain fields are simplified Chinese.</summary>
public sealed record ThirdPartyText(string? Name = null, string? License = null, string? Summary = null);

public sealed record ThirdPartyEntry
{
    public string Name { get; init; } = "";
    public string License { get; init; } = "";
    public string? Url { get; init; }
    public string Summary { get; init; } = "";
    public IReadOnlyList<LicenseText> Texts { get; init; } = [];

    /// <summary>A notice file per language code, shown above the licence texts.</summary>
    public IReadOnlyDictionary<string, string> Notice { get; init; } = new Dictionary<string, string>();

    public IReadOnlyDictionary<string, ThirdPartyText> I18n { get; init; } = new Dictionary<string, ThirdPartyText>();

    private ThirdPartyText? Current => I18n.GetValueOrDefault(Loc.Code);

    public string DisplayName => Current?.Name ?? Name;
    public string DisplayLicense => Current?.License ?? License;
    public string DisplaySummary => Current?.Summary ?? Summary;

    /// <summary>The notice for the current language, else the simplified-Chinese one, else any, among
    /// those that <paramref name="exists"/>; null when there is none.</summary>
    public string? LocalizedNotice(Func<string, bool> exists) =>
        new[] { Notice.GetValueOrDefault(Loc.Code), Notice.GetValueOrDefault("zh-Hans") }
            .Concat(Notice.Values)
            .FirstOrDefault(p => p is not null && exists(p));
}

/// <summary>One licence text file of an entry.</summary>
public sealed record LicenseText
{
    public string Path { get; init; } = "";
    public string Title { get; init; } = "";
    public IReadOnlyDictionary<string, string> I18n { get; init; } = new Dictionary<string, string>();

    public string DisplayTitle => I18n.GetValueOrDefault(Loc.Code) ?? Title;
}
