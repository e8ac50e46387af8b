using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// session/cancel is a notification, so it carries only the session whose turn should stop.
/// </summary>
public sealed record SessionCancelParams(
    [property: JsonPropertyName("sessionId")] string SessionId);

public sealed record SessionCloseParams(
    [property: JsonPropertyName("sessionId")] string SessionId);

public sealed record SessionDeleteParams(
    [property: JsonPropertyName("sessionId")] string SessionId);

/// <summary>
/// ModelId uses the "provider/model-id" form of the model config option values.
/// </summary>
public sealed record SessionSetModelParams(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("modelId")] string ModelId);
