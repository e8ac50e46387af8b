/*
 * Forwards each editing and navigation action in an InputCommand to the matching PromptEditor
 * call, and returns true when it did so. InputAction.None counts as handled with no effect. Any
 * other action, including InsertChar, returns false so the caller can deal with it.
 */
namespace CyvaZa.Tui.Input;

public sealed class InputCommandRouter {
	private readonly PromptEditor _editor;

	public InputCommandRouter(PromptEditor editor) {
		_editor = editor;
	}

	/// <summary>
	/// Results of the history calls are discarded; the key counts as handled even when nothing
	/// changed.
	/// </summary>
	public bool TryHandle(InputCommand cmd) {
		switch (cmd.Action) {
			case InputAction.None:
				return true;
			case InputAction.Newline:
				_editor.NewLine();
				return true;
			case InputAction.HistoryPrev:
				_editor.TryHistoryPrev();
				return true;
			case InputAction.HistoryNext:
				_editor.TryHistoryNext();
				return true;
			case InputAction.PopupUp:
				_editor.MovePopupUp();
				return true;
			case InputAction.PopupDown:
				_editor.MovePopupDown();
				return true;
			case InputAction.Left:
				_editor.Left();
				return true;
			case InputAction.Right:
				_editor.Right();
				return true;
			case InputAction.Home:
				_editor.Home();
				return true;
			case InputAction.End:
				_editor.End();
				return true;
			case InputAction.WordLeft:
				_editor.WordLeft();
				return true;
			case InputAction.WordRight:
				_editor.WordRight();
				return true;
			case InputAction.Backspace:
				_editor.Backspace();
				return true;
			case InputAction.Delete:
				_editor.Delete();
				return true;
			case InputAction.DeleteWordLeft:
				_editor.DeleteWordLeft();
				return true;
			default:
				return false;
		}
	}
}
