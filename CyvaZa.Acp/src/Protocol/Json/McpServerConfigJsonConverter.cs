/*
 * Reads and writes MCP server configs as one of three transport shapes, chosen by the type
 * property. Read falls back to stdio when that property is absent or not a string, then
 * deserializes the buffered object as the chosen subtype. Write serializes the concrete subtype
 * directly and adds no discriminator of its own.
 */
namespace CyvaZa.Acp.Protocol.Json;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class McpServerConfigJsonConverter : JsonConverter<McpServerConfig>
{
    public override McpServerConfig Read(ref Utf8JsonReader reader, Type type_to_convert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // Back-compat: a config blob without a `type` discriminator is stdio.
        var kind = root.TryGetProperty("type", out var type_el) && type_el.ValueKind == JsonValueKind.String
            ? type_el.GetString() ?? McpServerTypes.Stdio
            : McpServerTypes.Stdio;
        var raw = root.GetRawText();
        // An explicit null type also maps to stdio because its ValueKind is Null rather than
        // String, so only a string outside the three known values, such as "ws", reaches the
        // throw.
        return kind switch
        {
            McpServerTypes.Stdio => JsonSerializer.Deserialize<StdioMcpServerConfig>(raw, options)!,
            McpServerTypes.Http => JsonSerializer.Deserialize<HttpMcpServerConfig>(raw, options)!,
            McpServerTypes.Sse => JsonSerializer.Deserialize<SseMcpServerConfig>(raw, options)!,
            _ => throw new JsonException($"Unknown mcp server type '{kind}'"),
        };
    }

    public override void Write(Utf8JsonWriter writer, McpServerConfig value, JsonSerializerOptions options)
    {
        // Each case passes a variable typed as the concrete subtype, so JsonSerializer uses that
        // subtype's contract instead of calling back into this converter.
        switch (value)
        {
            case StdioMcpServerConfig s:
                JsonSerializer.Serialize(writer, s, options);
                break;
            case HttpMcpServerConfig h:
                JsonSerializer.Serialize(writer, h, options);
                break;
            case SseMcpServerConfig se:
                JsonSerializer.Serialize(writer, se, options);
                break;
            default:
                throw new JsonException($"Cannot serialize unknown McpServerConfig subtype '{value.GetType().Name}'");
        }
    }
}
