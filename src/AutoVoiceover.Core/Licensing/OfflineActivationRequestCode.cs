using System;
using System.Text;
using System.Text.Json.Nodes;

namespace AutoVoiceover.Core.Licensing;

/// <summary>
/// The request code the customer copies out of the app to obtain an offline license.
/// Not a license itself:
/// <code>AUTOVOICEOVER-REQ1-{base64(utf8(payload))}</code>
/// </summary>
public static class OfflineActivationRequestCode
{
    public const string Prefix = "AUTOVOICEOVER-REQ1-";

    /// <summary>
    /// Build the request code. Deterministic for identical inputs.
    /// </summary>
    public static string Make(string hwid, string appVersion)
    {
        // JsonObject keeps keys in insertion order, so identical inputs always serialize to the
        // same JSON and therefore the same code.
        var obj = new JsonObject
        {
            ["product"] = "autovoiceover",
            ["hwid"] = hwid,
            ["app_version"] = appVersion,
            ["version"] = 1,
        };

        var bytes = Encoding.UTF8.GetBytes(obj.ToJsonString());
        return Prefix + Convert.ToBase64String(bytes);
    }
}
