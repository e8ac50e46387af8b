using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Result of the InitializeRequest.
/// </summary>
/// <param name="ProtocolVersion">The protocol version selected by the agent.</param>
/// <param name="AgentInfo">Name, title, version of the agent implementation.</param>
/// <param name="AgentCapabilities">Capabilities supported by the agent.</param>
/// <param name="AuthMethods">List of authentication methods supported by the agent.</param>
/// <param name="Meta">Extension metadata.</param>
public sealed record InitializeResult(
    [property: JsonPropertyName("protocolVersion")]
    int ProtocolVersion,
    [property: JsonPropertyName("agentInfo")]
    AgentInfo AgentInfo,
    [property: JsonPropertyName("agentCapabilities")]
    AgentCapabilities AgentCapabilities,
    [property: JsonPropertyName("authMethods")]
    AuthMethod[] AuthMethods,
    [property: JsonPropertyName("_meta")]
    JsonElement? Meta = null);
