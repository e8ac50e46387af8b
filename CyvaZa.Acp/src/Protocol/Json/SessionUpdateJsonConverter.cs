/*
 * Serializes the session update union, whose kind is carried in a sessionUpdate property instead
 * of type. Read buffers the object, maps each of the eleven known tags to its concrete update type
 * and deserializes the raw text with the same options. Write emits the tag from SessionUpdateKind
 * and then fields written by hand for each kind, with the two tool-call kinds handed to private
 * helpers. Because Write lists its fields one by one, a property added to an update type is read
 * but not written until it is added here too.
 */
namespace CyvaZa.Acp.Protocol.Json;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class SessionUpdateJsonConverter : JsonConverter<SessionUpdate>
{
    public override SessionUpdate Read(ref Utf8JsonReader reader, Type type_to_convert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // Without the tag no subtype can be chosen, so a missing sessionUpdate is rejected rather
        // than given a default.
        if (!root.TryGetProperty("sessionUpdate", out var tag_el))
            throw new JsonException("SessionUpdate missing required 'sessionUpdate' discriminator");
        var tag = tag_el.GetString() ?? throw new JsonException("'sessionUpdate' is null");
        // The raw object, tag included, goes to the subtype, which binds through its own contract
        // because this converter matches only SessionUpdate itself.
        var raw = root.GetRawText();
        return tag switch
        {
            "agent_message_chunk" => JsonSerializer.Deserialize<AgentMessageChunkUpdate>(raw, options)!,
            "agent_thought_chunk" => JsonSerializer.Deserialize<AgentThoughtChunkUpdate>(raw, options)!,
            "user_message_chunk" => JsonSerializer.Deserialize<UserMessageChunkUpdate>(raw, options)!,
            "tool_call" => JsonSerializer.Deserialize<ToolCallStartUpdate>(raw, options)!,
            "tool_call_update" => JsonSerializer.Deserialize<ToolCallProgressUpdate>(raw, options)!,
            "plan" => JsonSerializer.Deserialize<PlanUpdate>(raw, options)!,
            "available_commands_update" => JsonSerializer.Deserialize<AvailableCommandsUpdate>(raw, options)!,
            "current_mode_update" => JsonSerializer.Deserialize<CurrentModeUpdate>(raw, options)!,
            "session_info_update" => JsonSerializer.Deserialize<SessionInfoUpdate>(raw, options)!,
            "config_option_update" => JsonSerializer.Deserialize<ConfigOptionUpdate>(raw, options)!,
            "usage_update" => JsonSerializer.Deserialize<UsageUpdate>(raw, options)!,
            _ => throw new JsonException($"Unknown sessionUpdate kind '{tag}'"),
        };
    }

    public override void Write(Utf8JsonWriter writer, SessionUpdate value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // SessionUpdateKind must equal one of Read's tags for the output to read back; for
        // example, a PlanUpdate must report "plan" to become a PlanUpdate again.
        writer.WriteString("sessionUpdate", value.SessionUpdateKind);
        switch (value)
        {
            // The three chunk kinds share one shape: a nested content value serialized with the
            // shared options, plus messageId only when it is set.
            case AgentMessageChunkUpdate c:
                writer.WritePropertyName("content");
                JsonSerializer.Serialize(writer, c.Content, options);
                if (c.MessageId is not null) writer.WriteString("messageId", c.MessageId);
                break;
            case AgentThoughtChunkUpdate c:
                writer.WritePropertyName("content");
                JsonSerializer.Serialize(writer, c.Content, options);
                if (c.MessageId is not null) writer.WriteString("messageId", c.MessageId);
                break;
            case UserMessageChunkUpdate c:
                writer.WritePropertyName("content");
                JsonSerializer.Serialize(writer, c.Content, options);
                if (c.MessageId is not null) writer.WriteString("messageId", c.MessageId);
                break;
            case ToolCallStartUpdate s:
                WriteToolCallStart(writer, s, options);
                break;
            case ToolCallProgressUpdate p:
                WriteToolCallProgress(writer, p, options);
                break;
            case PlanUpdate p:
                writer.WritePropertyName("entries");
                JsonSerializer.Serialize(writer, p.Entries, options);
                break;
            case AvailableCommandsUpdate a:
                writer.WritePropertyName("availableCommands");
                JsonSerializer.Serialize(writer, a.AvailableCommands, options);
                break;
            case CurrentModeUpdate m:
                writer.WriteString("currentModeId", m.CurrentModeId);
                break;
            case SessionInfoUpdate i:
                // Every session info field is optional, so an update with none of them set writes
                // just the sessionUpdate tag.
                if (i.Title is not null) writer.WriteString("title", i.Title);
                if (i.UpdatedAt is not null) writer.WriteString("updatedAt", i.UpdatedAt);
                if (i.Meta is not null)
                {
                    writer.WritePropertyName("_meta");
                    // The _meta element is copied as it is with WriteTo, so its contents do not
                    // pass through the serializer options.
                    i.Meta.Value.WriteTo(writer);
                }
                break;
            case ConfigOptionUpdate c:
                writer.WritePropertyName("configOptions");
                JsonSerializer.Serialize(writer, c.ConfigOptions, options);
                break;
            case UsageUpdate u:
                // used and size are always written, while cost is written as a nested object only
                // when present.
                writer.WriteNumber("used", u.Used);
                writer.WriteNumber("size", u.Size);
                if (u.Cost is not null)
                {
                    writer.WritePropertyName("cost");
                    JsonSerializer.Serialize(writer, u.Cost, options);
                }
                break;
            default:
                throw new JsonException($"Cannot serialize unknown SessionUpdate subtype '{value.GetType().Name}'");
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes a tool call start's fields: toolCallId, title, kind and status every time, and
    /// content, locations and rawInput only when non-null. Write calls it between the object's
    /// start and end, so it must not open or close the object itself.
    /// </summary>
    private static void WriteToolCallStart(Utf8JsonWriter writer, ToolCallStartUpdate start, JsonSerializerOptions options)
    {
        writer.WriteString("toolCallId", start.ToolCallId);
        writer.WriteString("title", start.Title);
        writer.WriteString("kind", start.Kind);
        writer.WriteString("status", start.Status);
        if (start.Content is not null)
        {
            writer.WritePropertyName("content");
            JsonSerializer.Serialize(writer, start.Content, options);
        }

        if (start.Locations is not null)
        {
            writer.WritePropertyName("locations");
            JsonSerializer.Serialize(writer, start.Locations, options);
        }

        if (start.RawInput is not null)
        {
            writer.WritePropertyName("rawInput");
            // rawInput is an already-parsed JSON element and is copied as it is instead of being
            // re-serialized.
            start.RawInput.Value.WriteTo(writer);
        }
    }

    /// <summary>
    /// Writes a progress update where only toolCallId is required and every other field appears
    /// only when non-null, so an update that sets just a new status serializes as the tag,
    /// toolCallId and status.
    /// </summary>
    private static void WriteToolCallProgress(Utf8JsonWriter writer, ToolCallProgressUpdate progress, JsonSerializerOptions options)
    {
        writer.WriteString("toolCallId", progress.ToolCallId);
        if (progress.Status is not null) writer.WriteString("status", progress.Status);
        if (progress.Title is not null) writer.WriteString("title", progress.Title);
        if (progress.Kind is not null) writer.WriteString("kind", progress.Kind);
        if (progress.Content is not null)
        {
            writer.WritePropertyName("content");
            JsonSerializer.Serialize(writer, progress.Content, options);
        }

        if (progress.Locations is not null)
        {
            writer.WritePropertyName("locations");
            JsonSerializer.Serialize(writer, progress.Locations, options);
        }

        if (progress.RawInput is not null)
        {
            writer.WritePropertyName("rawInput");
            progress.RawInput.Value.WriteTo(writer);
        }

        if (progress.RawOutput is not null)
        {
            writer.WritePropertyName("rawOutput");
            progress.RawOutput.Value.WriteTo(writer);
        }
    }
}
