namespace CyvaZa.Acp.Protocol;

using System.Text.Json.Serialization;
using System.Text.Json;

/// <summary>
/// ClientInfo is nullable because ACP makes it optional; a client that leaves it out must still get
/// through initialize.
/// </summary>
public sealed record InitializeParams(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("clientInfo")] ClientInfo? ClientInfo,
    [property: JsonPropertyName("clientCapabilities")] ClientCapabilities? ClientCapabilities = null,
    [property: JsonPropertyName("_meta")] JsonElement? Meta = null);
