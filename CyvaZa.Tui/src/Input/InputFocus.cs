using System.ComponentModel;

namespace CyvaZa.Tui.Input;

/// <summary>
/// What the prompt area should be doing right now. Exactly one is in effect
/// at a time; <see cref="InputFocusOwner"/> holds the current value.
/// </summary>
public abstract record InputFocus {
	/// <summary>
	/// The normal state: keystrokes edit the prompt.
	/// </summary>
	public sealed record Editor : InputFocus {
		public static readonly Editor Instance = new();
	}

	/// <summary>
	/// Completion popup is open over the editor. Down & Up navigate the
	/// popup and Tab accepts the completion.
	/// </summary>
	public sealed record Popup : InputFocus {
		public static readonly Popup Instance = new();
	}

	/// <summary>A small prompt owns the keyboard.</summary>
	public sealed record Modal(string Title) : InputFocus;

	/// <summary>
	/// A full-screen editor owns the keyboard. Distinct from <see cref="Modal"/>.
	/// </summary>
	public sealed record EditorModal(string Title) : InputFocus;

	/// <summary>The agent is running a turn.</summary>
	public sealed record Running : InputFocus {
		public static readonly Running Instance = new();
	}
}
