/*
 * Maps the permission outcome union to and from an object tagged by its outcome property. Unlike
 * the other converters here, Read builds the result itself instead of deserializing a subtype:
 * "selected" needs a string optionId, "cancelled" ignores any other properties, and any other tag
 * throws JsonException.
 */
namespace CyvaZa.Acp.Protocol.Json;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class PermissionOutcomeJsonConverter : JsonConverter<PermissionOutcome>
{
    public override PermissionOutcome Read(ref Utf8JsonReader reader, Type type_to_convert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        if (!root.TryGetProperty("outcome", out var tag_el))
            throw new JsonException("PermissionOutcome missing required 'outcome' discriminator");
        var tag = tag_el.GetString() ?? throw new JsonException("'outcome' is null");
        switch (tag)
        {
            case "selected":
                // GetString returns null for a JSON null, so
                // {"outcome":"selected","optionId":null} fails the pattern and throws just as a
                // missing optionId does.
                if (!root.TryGetProperty("optionId", out var option_el) || option_el.GetString() is not string option_id)
                    throw new JsonException("'selected' outcome missing 'optionId'");
                return new SelectedPermissionOutcome(option_id);
            case "cancelled":
                return new CancelledPermissionOutcome();
            default:
                throw new JsonException($"Unknown PermissionOutcome '{tag}'");
        }
    }

    public override void Write(Utf8JsonWriter writer, PermissionOutcome value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // The tag comes from the instance's Outcome property, and only the selected case adds a
        // second field.
        writer.WriteString("outcome", value.Outcome);
        switch (value)
        {
            case SelectedPermissionOutcome selected:
                writer.WriteString("optionId", selected.OptionId);
                break;
            case CancelledPermissionOutcome:
                break;
            default:
                throw new JsonException($"Cannot serialize unknown PermissionOutcome subtype '{value.GetType().Name}'");
        }

        writer.WriteEndObject();
    }
}
