/*
 * Converts polymorphic content blocks to and from JSON, using the string in their type property to
 * tell the kinds apart. Read buffers the whole object into a JsonDocument, picks the concrete
 * subtype from the tag and hands the raw text back to JsonSerializer with the same options, so
 * each subtype is bound through its normal contract. Write instead emits every field by hand, so a
 * property added to a subtype is read but not written until it is also added here.
 */
namespace CyvaZa.Acp.Protocol.Json;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class ContentBlockJsonConverter : JsonConverter<ContentBlock>
{
    public override ContentBlock Read(ref Utf8JsonReader reader, Type type_to_convert, JsonSerializerOptions options)
    {
        // ParseValue consumes the entire value from the reader, which leaves the reader after the
        // object, as a converter's Read must.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        if (!root.TryGetProperty("type", out var type_el))
            throw new JsonException("ContentBlock missing required 'type' discriminator");
        var type = type_el.GetString() ?? throw new JsonException("ContentBlock 'type' is null");
        // The raw object is re-deserialized as a concrete subtype, and this does not loop back
        // here because the converter matches only ContentBlock itself, not its subclasses.
        var raw = root.GetRawText();
        return type switch
        {
            "text" => JsonSerializer.Deserialize<TextContentBlock>(raw, options)!,
            "image" => JsonSerializer.Deserialize<ImageContentBlock>(raw, options)!,
            "audio" => JsonSerializer.Deserialize<AudioContentBlock>(raw, options)!,
            "resource_link" => JsonSerializer.Deserialize<ResourceLinkContentBlock>(raw, options)!,
            "resource" => JsonSerializer.Deserialize<EmbeddedResourceContentBlock>(raw, options)!,
            _ => throw new JsonException($"Unknown ContentBlock type '{type}'"),
        };
    }

    public override void Write(Utf8JsonWriter writer, ContentBlock value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // The tag comes from the instance's Type property, and Read accepts only the five tags
        // above, so any other value would not read back.
        writer.WriteString("type", value.Type);
        switch (value)
        {
            case TextContentBlock t:
                writer.WriteString("text", t.Text);
                break;
            case ImageContentBlock i:
                writer.WriteString("data", i.Data);
                writer.WriteString("mimeType", i.MimeType);
                if (i.Uri is not null) writer.WriteString("uri", i.Uri);
                break;
            case AudioContentBlock a:
                writer.WriteString("data", a.Data);
                writer.WriteString("mimeType", a.MimeType);
                break;
            case ResourceLinkContentBlock r:
                writer.WriteString("uri", r.Uri);
                // Optional resource-link fields are left out when null instead of being written as
                // JSON null.
                if (r.Name is not null) writer.WriteString("name", r.Name);
                if (r.Description is not null) writer.WriteString("description", r.Description);
                if (r.MimeType is not null) writer.WriteString("mimeType", r.MimeType);
                if (r.Size is not null) writer.WriteNumber("size", r.Size.Value);
                if (r.Title is not null) writer.WriteString("title", r.Title);
                break;
            case EmbeddedResourceContentBlock e:
                writer.WritePropertyName("resource");
                JsonSerializer.Serialize(writer, e.Resource, options);
                break;
            default:
                throw new JsonException($"Cannot serialize unknown ContentBlock subtype '{value.GetType().Name}'");
        }

        writer.WriteEndObject();
    }
}
