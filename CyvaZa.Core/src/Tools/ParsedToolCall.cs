namespace CyvaZa.Core.Tools;

/// <summary>
/// One tool call read from the XML wire format. Parameters keep each value as the raw text the
/// model wrote; AgentLoop converts them against the tool's schema before execution.
/// </summary>
public sealed class ParsedToolCall
{
    public required string Id { get; init; }
    public required string ToolName { get; init; }
    public required Dictionary<string, string> Parameters { get; init; }
}

/// <summary>An ordered event from ToolCallXmlParser: a piece of text or a complete call.</summary>
public abstract record ParsedEvent;

public sealed record TextEvent(string Text) : ParsedEvent;

public sealed record ToolCallEvent(ParsedToolCall Call) : ParsedEvent;
