namespace CyvaZa.Tui.Input;

/// <summary>
/// Holds the current <see cref="InputFocus"/>. Intentionally dumb — a getter,
/// a setter, and a "did it change" callback.
///
/// Transitions that need to be atomic (e.g. release whatever modal owns the
/// focus if and only if the modal hasn't been dismissed yet) go through
/// <see cref="SetIf{TExpected}"/> so a finishing task can't clobber a newer
/// modal that took ownership in the meantime.
///
/// Thread-safety: lock-protected. Setters and <see cref="SetIf{TExpected}"/>
/// hold the lock just long enough to access the field. Readers take the lock
/// on each <see cref="Current"/> access. The <c>OnChanged</c> event fires
/// outside the lock so handlers can call back in without deadlocking.
/// </summary>
public sealed class InputFocusOwner {
	private readonly object _lock = new();
	private InputFocus _current = InputFocus.Editor.Instance;

	public InputFocus Current {
		get {
			lock (_lock) return _current;
		}
	}

	/// <summary>
	/// Each property takes the lock separately, so checking two of them in a row can see different
	/// values.
	/// </summary>
	public bool IsModalActive => Current is InputFocus.Modal or InputFocus.EditorModal;
	public bool IsRunning => Current is InputFocus.Running;
	public bool IsPopupOpen => Current is InputFocus.Popup;

	/// <summary>
	/// Fires after a focus change with both the previous and new values.
	/// </summary>
	public event Action<InputFocus /*prev*/, InputFocus /*new*/>? OnChanged;

	public void Set(InputFocus next) {
		InputFocus prev;
		lock (_lock) {
			prev = _current;
			// Setting the same value is a no-op and raises no event. Records compare by value, so
			// two Modals with equal titles count as unchanged.
			if (prev == next) return;
			_current = next;
		}
		OnChanged?.Invoke(prev, next);
	}

	/// <summary>
	/// Atomic CAS-equivalent for cross-task transitions. Sets <paramref name="set"/>
	/// ONLY IF the current focus is <typeparamref name="TExpected"/>.
	///
	/// Returns true if the transition happened. Returns false if the focus
	/// had already moved to something else (another modal, or back to Editor
	/// via a parallel path) — in which case the caller should abandon its
	/// pending cleanup because a newer modal now owns the input.
	/// </summary>
	public bool SetIf<TExpected>(InputFocus set) where TExpected : InputFocus {
		InputFocus prev;
		lock (_lock) {
			// The type test and the write happen under one lock, so a concurrent Set cannot slip
			// between them.
			if (_current is not TExpected) return false;
			prev = _current;
			// True with no event: the focus already equals the target, so there is nothing to
			// notify.
			if (prev == set) return true;
			_current = set;
		}
		OnChanged?.Invoke(prev, set);
		return true;
	}
}
