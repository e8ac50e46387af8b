/*
 * Carries a tool's text output with error, truncation and recoverability flags, plus optional
 * metadata, file-edit details and structured output.
 */
using System.Text.Json;

namespace CyvaZa.Core.Tools;

public sealed record ToolResult(
    string Content,
    bool IsError = false,
    bool WasTruncated = false,
    bool IsRecoverable = false,
    IReadOnlyDictionary<string, object>? Metadata = null,
    string? FilePath = null,
    string? OldText = null,
    string? NewText = null,
    JsonElement? StructuredOutput = null,
    bool IsDelete = false);
