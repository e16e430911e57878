namespace AutoVoiceover.Core.Diagnostics;

/// <summary>The Core's breadcrumbs. The host sets <see cref="Sink"/> (the app hands it to its log);
/// without one they go nowhere.</summary>
public static class Diag
{
    /// <summary>(level, source, message); level is "info", "warn" or "error".</summary>
    public static Action<string, string, string>? Sink { get; set; }

    public static void Info(string source, string message) => Write("info", source, message);

    public static void Warn(string source, string message) => Write("warn", source, message);

    public static void Error(string source, string message) => Write("error", source, message);

    private static void Write(string level, string source, string message)
    {
        try { Sink?.Invoke(level, source, message); }
        catch (Exception) { /* a failing log must never fail the job */ }
    }
}
