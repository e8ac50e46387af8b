using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Params of the session/update notification. Update is typed as the abstract SessionUpdate so its
/// converter writes the "sessionUpdate" tag the client dispatches on.
/// </summary>
public sealed record SessionUpdateParams(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("update")] SessionUpdate Update);
