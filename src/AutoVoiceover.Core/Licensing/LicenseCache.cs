using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AutoVoiceover.Core.Licensing;

/// <summary>
/// The cached license state, kept in a protected slot so the status can be shown before the first
/// refresh lands.
/// <para>It holds whether you are a member, your plan text, the days left, the offline activation
/// code, whether the license is permanent, its expiry and whether it has expired. A record written
/// for another product, or one that cannot be parsed, loads as empty.</para>
/// </summary>
public sealed class LicenseCache
{
    private readonly IProtectedSlot _slot;
    private readonly Action<string>? _log;

    public LicenseCache(IProtectedSlot slot, Action<string>? log = null)
    {
        _slot = slot;
        _log = log;
    }

    public LicenseCacheData Load()
    {
        var raw = _slot.Read();
        if (raw is null)
        {
            // A slot that exists but could not be READ is worth a breadcrumb rather than silence.
            if (_slot.LastError is { } lastError)
            {
                _log?.Invoke("license cache load failed at " + _slot.Name + ": " + lastError);
            }
            return LicenseCacheData.Empty;
        }
        try
        {
            // JSON that is valid but not an object, including the literal null, loads as empty
            // without a log line.
            if (JsonNode.Parse(raw) is not JsonObject r)
            {
                return LicenseCacheData.Empty;
            }
            // A missing, non-string or different product tag rejects the whole record, so a record
            // without the tag never loads.
            if (r["product"] is not JsonValue prodV || !prodV.TryGetValue<string>(out var prod) || prod != "autovoiceover")
            {
                _log?.Invoke("license cache at " + _slot.Name + " belongs to another product; treated as empty");
                return LicenseCacheData.Empty;
            }
            // Each field is read on its own: a missing or wrongly typed value becomes false or
            // null instead of failing the record. For example, "daysRemaining": "5" or 5.5 gives
            // null.
            bool isPro = r["isPro"] is JsonValue pisV && pisV.TryGetValue(out bool pis) && pis;
            string? statusText = r["statusText"] is JsonValue stV && stV.TryGetValue(out string? st) ? st : null;
            int? daysRemaining = r["daysRemaining"] is JsonValue dayV && dayV.TryGetValue(out int day) ? day : (int?)null;
            string? offlineCode = r["offlineCode"] is JsonValue cV && cV.TryGetValue(out string? c) ? c : null;
            bool isLifetime = r["isLifetime"] is JsonValue ltV && ltV.TryGetValue(out bool lt) && lt;
            string? expiresAt = r["expiresAt"] is JsonValue eaV && eaV.TryGetValue(out string? ea) ? ea : null;
            bool isExpired = r["isExpired"] is JsonValue ieV && ieV.TryGetValue(out bool ie) && ie;
            return new LicenseCacheData(isPro, statusText, daysRemaining, offlineCode,
                IsLifetime: isLifetime, ExpiresAt: expiresAt, IsExpired: isExpired);
        }
        catch (JsonException)
        {
            // Only parse errors are caught here; they load as empty, like a foreign record.
            _log?.Invoke("license cache at " + _slot.Name + " is unreadable; treated as empty");
            return LicenseCacheData.Empty;
        }
    }

    /// <summary>
    /// Writes every field of <paramref name="data"/>, the offline code included, tagged with the
    /// record version and the product it belongs to.
    /// </summary>
    public void Save(LicenseCacheData data)
    {
        // Load never checks version; only the product tag decides whether a record is accepted.
        var node = new JsonObject
        {
            ["version"] = 2,
            // The product claim, next to the version: what keeps one app's record from
            // loading as another's.
            ["product"] = "autovoiceover",
            ["isPro"] = data.IsPro,
            ["statusText"] = data.StatusText,
            ["daysRemaining"] = data.DaysRemaining,
            ["offlineCode"] = data.OfflineCode,
            ["isLifetime"] = data.IsLifetime,
            ["expiresAt"] = data.ExpiresAt,
            ["isExpired"] = data.IsExpired,
        };
        // A failed write is only logged. The caller gets no signal, and Load keeps returning
        // whatever the slot last held.
        if (!_slot.Write(node.ToJsonString()))
        {
            _log?.Invoke("license cache save failed at " + _slot.Name + ": " + _slot.LastError);
        }
    }
}
