/*
 * Lists the stages of one activation attempt: idle, then validating and binding, ending in success
 * or failure.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Licensing;

/// <summary>Where one activation attempt stands.</summary>
public enum ActivationPhaseKind
{
    Idle,
    Validating,
    /// <summary>
    /// Set after the validating delay while the server redeems; offline codes go straight from
    /// validating to a result.
    /// </summary>
    Binding,
    Success,
    Failed,
}
