/*
 * Names a request to cancel, keeping its id as raw JSON whatever its type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

public sealed record CancelRequestParams(
    [property: JsonPropertyName("requestId")] JsonElement RequestId);
