using System.Runtime.InteropServices;
using System.Text.Json;
using SherpaOnnx;

namespace AutoVoiceover.Core.LocalAI;

/// <summary>Pulls the per-result language tag from a decoded stream through the C API's
/// result JSON. The <c>&lt;|zh|&gt;</c>-style tag is stripped to the bare code.</summary>
internal static class SherpaLang
{
    /// <summary>
    /// A native entry point. The string it returns belongs to the library and must be freed with
    /// DestroyJson.
    /// </summary>
    [DllImport("sherpa-onnx-c-api", EntryPoint = "SherpaOnnxGetOfflineStreamResultAsJson")]
    private static extern nint GetJson(nint stream);

    [DllImport("sherpa-onnx-c-api", EntryPoint = "SherpaOnnxDestroyOfflineStreamResultJson")]
    private static extern void DestroyJson(nint json);

    public static string Of(OfflineStream stream)
    {
        var ptr = GetJson(stream.Handle);
        // No JSON means no language is known, which is reported as an empty string.
        if (ptr == nint.Zero) return "";
        try
        {
            using var doc = JsonDocument.Parse(Marshal.PtrToStringUTF8(ptr) ?? "{}");
            var lang = doc.RootElement.TryGetProperty("lang", out var el) ? el.GetString() ?? "" : "";
            return BareLang(lang.Trim());
        }
        catch (JsonException) { return ""; }
        finally { DestroyJson(ptr); }

        // "<|en|>" becomes "en". The length check leaves "<||>" as it is.
        static string BareLang(string t)
            => t.StartsWith("<|") && t.EndsWith("|>") && t.Length > 4 ? t[2..^2] : t;
    }
}
