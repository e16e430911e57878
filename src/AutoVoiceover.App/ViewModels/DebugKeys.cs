using System.Net.Http;

namespace AutoVoiceover.App.ViewModels;

/// <summary>API keys for testing. None are set.</summary>
internal static class DebugKeys
{
    /// <summary>
    /// Every key method returns null unconditionally, in every build configuration.
    /// </summary>
    public static string? DashScope() => null;
    public static string? DeepSeek() => null;
    public static string? ElevenLabs() => null;
}

/// <summary>
/// Hook for replacing a service's network handler while testing the error paths. Returns no
/// handler, so the services use their normal one.
/// </summary>
internal static class DebugFaults
{
    /// <summary>
    /// The service name is ignored; every service gets null.
    /// </summary>
    public static HttpMessageHandler? Handler(string service) => null;
}
