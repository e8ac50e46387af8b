/*
 * Carries one JSON flag, "create", for terminal support.
 */
using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Create defaults to false when not passed.
/// </summary>
public sealed record TerminalCapabilities(
    [property: JsonPropertyName("create")] bool Create = false);
