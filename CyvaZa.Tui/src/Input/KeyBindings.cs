/*
 * Turns a ConsoleKeyInfo into an InputCommand by testing conditions in a fixed order where the
 * first match wins. The popup_active flag only changes Tab, Enter, Up and Down. A char is carried
 * only by InsertChar; every other command carries '\0'.
 */
namespace CyvaZa.Tui.Input;

public static class KeyBindings {
	public static InputCommand Map(ConsoleKeyInfo key, bool popup_active) {
		ConsoleKey k = key.Key;
		ConsoleModifiers mod = key.Modifiers;
		bool ctrl = (mod & ConsoleModifiers.Control) != 0;
		bool shift = (mod & ConsoleModifiers.Shift) != 0;
		bool alt = (mod & ConsoleModifiers.Alt) != 0;

		// Ctrl combos first.
		if (ctrl && k == ConsoleKey.C)
			return new(InputAction.CtrlC, '\0');
		// Control combos not listed here fall through to the key checks below, or to the char
		// check.
		if (ctrl && k == ConsoleKey.O)
			return new(InputAction.CtrlO, '\0');
		if (ctrl && k == ConsoleKey.Y)
			return new(InputAction.VoiceToggle, '\0');
		if (ctrl && k == ConsoleKey.S)
			return new(InputAction.TtsToggle, '\0');
		if (ctrl && k == ConsoleKey.G)
			return new(InputAction.GrabClipboardImage, '\0');
		if (ctrl && k == ConsoleKey.J)
			return new(InputAction.Newline, '\0');
		// Tested before plain Tab, so Shift+Tab cycles the mode even while a popup is open.
		if (k == ConsoleKey.Tab && shift)
			return new(InputAction.CycleMode, '\0');

		// While a popup is open, Tab and Enter accept the completion and
		// Down / Up move the highlight.
		if (k == ConsoleKey.Tab) {
			if (popup_active)
				return new(InputAction.AcceptCompletion, '\0');
			return new(InputAction.None, '\0');
		}
		if (k == ConsoleKey.Enter) {
			// The popup check runs before the ctrl and alt checks, so with a popup open Ctrl+Enter
			// and Alt+Enter accept the completion; only Shift+Enter still gives a newline.
			if (popup_active && !shift) return new(InputAction.AcceptCompletion, '\0');
			if (shift || alt) return new(InputAction.Newline, '\0');
			if (ctrl) return new(InputAction.Newline, '\0');
			return new(InputAction.Submit, '\0');
		}
		if (k == ConsoleKey.Escape) return new(InputAction.Cancel, '\0');

		if (k == ConsoleKey.UpArrow) {
			if (popup_active) return new(InputAction.PopupUp, '\0');
			return new(InputAction.HistoryPrev, '\0');
		}
		if (k == ConsoleKey.DownArrow) {
			if (popup_active) return new(InputAction.PopupDown, '\0');
			return new(InputAction.HistoryNext, '\0');
		}
		if (k == ConsoleKey.LeftArrow)
			return new(ctrl || alt ? InputAction.WordLeft : InputAction.Left, '\0');
		if (k == ConsoleKey.RightArrow)
			return new(ctrl || alt ? InputAction.WordRight : InputAction.Right, '\0');
		if (k == ConsoleKey.Home) return new(InputAction.Home, '\0');
		if (k == ConsoleKey.End) return new(InputAction.End, '\0');
		if (k == ConsoleKey.Backspace)
			return new(ctrl || alt ? InputAction.DeleteWordLeft : InputAction.Backspace, '\0');
		if (k == ConsoleKey.Delete) return new(InputAction.Delete, '\0');

		// Characters: printable and newline insert into the buffer.
		char kc = key.KeyChar;
		// A line-feed char from a key other than Enter is treated as a newline.
		if (kc == '\n') return new(InputAction.Newline, '\0');
		// '\0' and control chars give None, so unmapped Ctrl combos insert nothing.
		if (kc != '\0' && !char.IsControl(kc))
			return new(InputAction.InsertChar, kc);

		return new(InputAction.None, '\0');
	}
}
