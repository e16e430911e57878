using System.Text.Json;
using System.Text.Json.Nodes;

namespace AutoVoiceover.Core.Update;

public sealed record PendingUpdate(AppVersion Target, AppVersion From, string InstallerPath, string LogPath, DateTimeOffset StartedUtc)
{
    /// <summary>
    /// A sentinel older than this is dropped without being judged. A machine that slept for a week
    /// and then came back might well no longer be running the version it started from, and "new
    /// version lost" would be written from the user's point of view though nothing was lost.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(3);

    /// <summary>
    /// <see cref="Target"/> is a lower bound ("the version at least that new"), never an equality
    /// test: any version at least as new as the target counts as success.
    /// </summary>
    public PendingUpdateOutcome Evaluate(AppVersion current) =>
        current >= Target ? PendingUpdateOutcome.Succeeded : PendingUpdateOutcome.Failed;

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var o = new JsonObject
        {
            ["target"] = Target.ToString(),
            ["from"] = From.ToString(),
            ["installer"] = InstallerPath,
            ["log"] = LogPath,
            ["startedUtc"] = StartedUtc.ToString("O"),
        };
        File.WriteAllText(path, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Loads and DELETES, so the sentinel is picked up exactly once.
    /// </summary>
    public static PendingUpdate? LoadAndDelete(string path, DateTimeOffset now)
    {
        if (!File.Exists(path)) return null;

        PendingUpdate? p = null;
        try
        {
            if (JsonNode.Parse(File.ReadAllText(path)) is JsonObject o)
            {
                var t = AppVersion.Parse(Str(o, "target"));
                var f = AppVersion.Parse(Str(o, "from"));
                // Age is bounded both ways. Anything older than MaxAge is stale, and a start more
                // than five minutes in the future is refused, which tolerates small clock skew.
                // Any missing or unparsable field leaves p null.
                if (t is not null && f is not null &&
                    DateTimeOffset.TryParse(Str(o, "startedUtc"), null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var started) &&
                    now - started <= MaxAge && started <= now + TimeSpan.FromMinutes(5))
                {
                    // Installer and log paths are optional; if absent they become empty strings
                    // rather than rejecting the sentinel.
                    p = new PendingUpdate(t.Value, f.Value, Str(o, "installer") ?? "", Str(o, "log") ?? "", started);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }

        // Runs even when parsing failed, so a corrupt sentinel is not reread on every start.
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return p;
    }

    /// <summary>
    /// The string value of a property, or <c>null</c> when it is absent or not a string value
    /// (<c>{"target": []}</c>, <c>{"target": {}}</c>), so one bad sentinel does not throw out of
    /// <c>LoadAndDelete</c>.
    /// </summary>
    internal static string? Str(JsonObject o, string name) => o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
