using System.Text.Json;
using System.Text.Json.Serialization;
using CyvaZa.Acp.Protocol.Json;

namespace CyvaZa.Acp.Protocol;

/// <summary>Terminal tool call content (discriminator "terminal").</summary>
public sealed record TerminalToolCallContent(
    [property: JsonPropertyName("terminalId")] string TerminalId
) : ToolCallContent("terminal");
