/*
 * Forwards a non-blank "question" from the tool input to the user through the context and returns
 * the reply, prefixed, as the tool's text.
 */
using System.Text.Json;

namespace CyvaZa.Core.Tools.BuiltIn;

public sealed class AskUserQuestionTool : ITool
{
    public async Task<ToolResult> ExecuteAsync(JsonElement input, IToolContext context, CancellationToken cancellation_token)
    {
        // GetString throws when the property holds anything other than a string or null.
        var question = input.TryGetProperty("question", out var question_element)
            ? question_element.GetString() : null;

        if (string.IsNullOrWhiteSpace(question))
        {
            return new ToolResult("question is required", IsError: true, IsRecoverable: true);
        }

        var response = await context.AskUserAsync(question, cancellation_token);
        return new ToolResult($"User responded: {response}");
    }

    /// <summary>
    /// Clone gives an element that does not depend on the parsed JsonDocument, so the shared schema
    /// stays valid for as long as the type is loaded.
    /// </summary>
    private static readonly JsonElement Schema = JsonDocument.Parse("""
        {
            "type": "object",
            "properties": {
                "question": { "type": "string", "description": "The question to ask the user" }
            },
            "required": ["question"]
        }
        """).RootElement.Clone();

    public ToolDescriptor Descriptor { get; } = new(
        Name: "AskUserQuestion",
        Description: "Asks the user a question and returns their response. Use to clarify requirements or get decisions.",
        InputSchema: Schema,
        IsMutating: false,
        RequiresPermission: false,
        ToolCategory.BuiltIn);
}
