using System;
using System.Threading;
using System.Threading.Tasks;
using CyvaZa.Tui.Input;
using CyvaZa.Tui.Rendering;

namespace CyvaZa.Tui.Modal;

/// <summary>
/// Modal for AskUserQuestionSignal. Prints the question into scroll-back, then
/// hijacks Enter (via PromptEditor.SetSubmitOverride) so the user's next line —
/// single-line — becomes the answer, then resumes the agent.
/// </summary>
public sealed class AskUserModal : IEditorModal<string>
{
    private readonly string _question;

    public AskUserModal(string question)
    {
        _question = question;
    }

    public string Title => "Question";

    public async Task<string> ShowAsync(IEditorModalContext ctx, CancellationToken ct)
    {
        // Continuations run asynchronously so completing from the editor callback or cancellation
        // callback does not resume the awaiting agent code inline on that thread.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var editor = ctx.Editor;
        var renderer = ctx.Renderer;

        renderer.WriteSystemMessage("Question: " + _question);
        renderer.WriteSystemMessage("Type your answer below and press Enter (Esc to skip).");

        // Disposing the scope after the await restores normal Enter handling on completion or
        // cancellation.
        using var override_scope = editor.SetSubmitOverride(answer =>
        {
            if (string.IsNullOrWhiteSpace(answer))
            {
                // Blank submit is ignored; the override stays in place so the
                // next submit also routes here.
                return;
            }
            renderer.WriteUserMessage(answer);
            // TrySetResult tolerates a later submit or cancellation racing an earlier one; the
            // first result wins.
            tcs.TrySetResult(answer);
        });

        using var reg = ct.Register(() =>
        {
            // Cancellation completes with an empty answer rather than faulting, so the caller sees
            // a skip instead of an exception.
            tcs.TrySetResult(string.Empty);
        });

        return await tcs.Task.ConfigureAwait(false);
    }
}
