using System.Net.Http.Headers;
using System.Reflection;

namespace AutoVoiceover.Core.About;

/// <summary>
/// Central HTTP identity for the shell -- one User-Agent for every client the app creates.
///
/// The version comes from <see cref="AppVersionText"/>, which reads the
/// assembly's AssemblyInformationalVersion. A missing or empty informational version falls
/// back to the shared placeholder rather than inventing one.
///
/// This file touches nothing outside the User-Agent string.
/// </summary>
public static class AppHttp
{
    /// <summary>Single source for the shell version string -- AppHttp.UserAgent derives
    /// from it.</summary>
    public static string Version { get; } =
        AppVersionText.FromInformational(
            Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion) ?? "0.0.0";

    public static string UserAgent { get; } = $"AutoVoiceover/{Version} (Windows)";

    /// Creates a client that identifies as AutoVoiceover. Timeout defaults apply -- callers
    /// that need a longer budget own handler/timeout choices.
    public static HttpClient Create(HttpMessageHandler? handler = null, bool disposeHandler = true)
    {
        var client = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler);
        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return client;
    }

    /// Adds the User-Agent to a request that did not come from a configured client.
    public static HttpRequestMessage WithUserAgent(this HttpRequestMessage request)
    {
        if (request.Headers.UserAgent.Count == 0)
        {
            request.Headers.UserAgent.ParseAdd(UserAgent);
        }
        return request;
    }
}

/// <summary>
/// Pure text formatting for the Settings → Tools → About card. UI ONLY: never changes
/// network behavior.
/// </summary>
public static class AppVersionText
{
    /// Cleans an AssemblyInformationalVersion for display: trims whitespace, then strips a
    /// trailing build-metadata suffix (+sha...) if one is present. Null, empty,
    /// and whitespace-only input all return null.
    public static string? FromInformational(string? informational)
    {
        if (string.IsNullOrWhiteSpace(informational))
        {
            return null;
        }
        string text = informational.Trim();
        int plus = text.IndexOf('+');
        if (plus >= 0)
        {
            text = text[..plus];
        }
        return text.Length == 0 ? null : text;
    }

    /// "v" + text, or "--" when there is no usable version (no AssemblyInformationalVersion
    /// or an empty one).
    public static string Display(string? informational)
    {
        string? text = FromInformational(informational);
        return text is null ? "--" : "v" + text;
    }
}
