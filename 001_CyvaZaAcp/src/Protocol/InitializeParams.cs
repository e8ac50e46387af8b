namespace CyvaZa.Acp.Protocol;

using System.Text.Json.Serialization;
using System.Text.Json;

public sealed record InitializeParams(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("clientInfo")] ClientInfo ClientInfo,
    [property: JsonPropertyName("clientCapabilities")] ClientCapabilities? ClientCapabilities = null,
    [property: JsonPropertyName("_meta")] JsonElement? Meta = null);
