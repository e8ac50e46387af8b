/*
 * Converts tool call content between JSON and one of three subtypes, content, diff and terminal,
 * chosen by the type property. Read buffers the object and deserializes its raw text as the chosen
 * subtype with the same options. Write emits the type from the instance and then writes each
 * subtype's fields by hand, so a property Read can bind must also be listed here to be written.
 */
namespace CyvaZa.Acp.Protocol.Json;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class ToolCallContentJsonConverter : JsonConverter<ToolCallContent>
{
    public override ToolCallContent Read(ref Utf8JsonReader reader, Type type_to_convert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        if (!root.TryGetProperty("type", out var type_el))
            throw new JsonException("ToolCallContent missing required 'type' discriminator");
        var type = type_el.GetString() ?? throw new JsonException("ToolCallContent 'type' is null");
        // The subtype binds through its own contract, since this converter matches only
        // ToolCallContent itself and is not re-entered.
        var raw = root.GetRawText();
        return type switch
        {
            "content" => JsonSerializer.Deserialize<ContentToolCallContent>(raw, options)!,
            "diff" => JsonSerializer.Deserialize<DiffToolCallContent>(raw, options)!,
            "terminal" => JsonSerializer.Deserialize<TerminalToolCallContent>(raw, options)!,
            _ => throw new JsonException($"Unknown ToolCallContent type '{type}'"),
        };
    }

    public override void Write(Utf8JsonWriter writer, ToolCallContent value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("type", value.Type);
        switch (value)
        {
            case ContentToolCallContent c:
                writer.WritePropertyName("content");
                JsonSerializer.Serialize(writer, c.Content, options);
                break;
            case DiffToolCallContent d:
                // A diff always carries path and newText, and oldText is left out when null.
                writer.WriteString("path", d.Path);
                if (d.OldText is not null) writer.WriteString("oldText", d.OldText);
                writer.WriteString("newText", d.NewText);
                // deleted is written only when it is exactly true, so both null and false leave
                // the property out instead of writing false.
                if (d.Deleted == true) writer.WriteBoolean("deleted", true);
                break;
            case TerminalToolCallContent t:
                // A terminal entry carries only its terminalId.
                writer.WriteString("terminalId", t.TerminalId);
                break;
            default:
                throw new JsonException($"Cannot serialize unknown ToolCallContent subtype '{value.GetType().Name}'");
        }

        writer.WriteEndObject();
    }
}
