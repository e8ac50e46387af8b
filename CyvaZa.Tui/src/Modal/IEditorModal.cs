using CyvaZa.Tui.Input;
using CyvaZa.Tui.Rendering;

namespace CyvaZa.Tui.Modal;

/// <summary>
/// A modal that takes its input from the main prompt editor rather than a key channel, so the
/// user answers with the full editor (see <see cref="ModalCoordinator.RunEditorAsync{TResult}"/>).
/// </summary>
public interface IEditorModal<TResult>
{
    string Title { get; }

    Task<TResult> ShowAsync(IEditorModalContext ctx, CancellationToken ct);
}

/// <summary>The live editor and renderer an editor modal works through.</summary>
public interface IEditorModalContext
{
    PromptEditor Editor { get; }
    ChatRenderer Renderer { get; }
}
