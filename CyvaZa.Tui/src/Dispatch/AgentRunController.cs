using CyvaZa.Tui.Input;

namespace CyvaZa.Tui.Dispatch;

/// <summary>Owns the lifecycle of one in-flight agent run: cancellation token,
/// Ctrl+C state and exit flag. Centralising reads and mutations on a single object
/// keeps the loop body thin.
/// </summary>
public sealed class AgentRunController : IDisposable
{
    private readonly object _ctrlc_lock = new();
    private readonly InputFocusOwner? _focus;

    /// <summary>Creates a controller without an input focus owner.</summary>
    public AgentRunController()
    {
    }

    /// <summary>Optional <see cref="InputFocusOwner"/> — when non-null the
    /// controller transitions <c>Editor→Running</c> at <see cref="Begin"/> and back at
    /// <see cref="RunScope.Dispose"/>. Null skips the focus transitions.</summary>
    public AgentRunController(InputFocusOwner? focus_owner)
    {
        _focus = focus_owner;
    }

    private CancellationTokenSource? _current_run_cts;
    private volatile bool _is_running;
    private DateTime _last_ctrl_c = DateTime.MinValue;
    private DateTime _running_started_at;
    private volatile bool _should_exit;
    private bool _disposed;

    /// <summary>True between <see cref="Begin"/> and <see cref="RunScope.Dispose"/>.</summary>
    public bool IsRunning => _is_running;

    /// <summary>UTC time of the current run's Begin, read under
    /// <see cref="_ctrlc_lock"/> so the read is consistent with <see cref="IsRunning"/>.</summary>
    public DateTime RunningStartedAt
    {
        get
        {
            lock (_ctrlc_lock) { return _running_started_at; }
        }
    }

    /// <summary>True once Ctrl+C arrived twice within 2 s while idle, or after
    /// <see cref="RequestExit"/>.</summary>
    public bool ShouldExit => _should_exit;

    /// <summary>Linked CancellationToken for the CURRENT run. Returns
    /// <see cref="CancellationToken.None"/> if no run is active — callers should
    /// gate on <see cref="IsRunning"/> first if they need a meaningful token.</summary>
    public CancellationToken CurrentToken
    {
        get
        {
            lock (_ctrlc_lock)
            {
                CancellationTokenSource? c = _current_run_cts;
                if (c is null) return CancellationToken.None;
                try { return c.Token; }
                catch (ObjectDisposedException) { return CancellationToken.None; }
            }
        }
    }

    /// <summary>Opens a new run window. Creates a fresh CTS, links it to
    /// <paramref name="outer_token"/>, and marks the controller as running.
    /// The returned scope's <see cref="RunScope.Dispose"/> reverses both mutations.
    ///
    /// Also transitions <c>Editor→Running</c> on the wired
    /// <see cref="InputFocusOwner"/>; on disposal the scope transitions back to
    /// <c>Editor</c>.</summary>
    public RunScope Begin(CancellationToken outer_token)
    {
        // The linked source is created before taking the lock so allocation stays outside it; on
        // the overlap path it is disposed before throwing so nothing leaks.
        CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(outer_token);
        lock (_ctrlc_lock)
        {
            if (_is_running)
            {
                linked.Dispose();
                // Overlapping Begin without a Dispose is a programmer error in the loop.
                throw new InvalidOperationException("AgentRunController already has an active run scope.");
            }
            _is_running = true;
            _running_started_at = DateTime.UtcNow;
            _current_run_cts = linked;
        }

        // Done after the controller state is committed so observers reading both
        // see the controller as running by the time _focus.Current flips.
        _focus?.SetIf<InputFocus.Editor>(InputFocus.Running.Instance);

        // The scope holds the same source stored in _current_run_cts, so End can tell whether the
        // run it closes is still the active one.
        return new RunScope(this, linked);
    }

    /// <summary>Cancels the current run's CTS without consuming the controller state.</summary>
    public void CancelCurrentRun()
    {
        CancellationTokenSource? c;
        // Only the reference is copied under the lock; Cancel runs outside it so callbacks
        // registered on the token cannot re-enter while the lock is held.
        lock (_ctrlc_lock) c = _current_run_cts;
        if (c is null) return;
        try { c.Cancel(); }
        catch (ObjectDisposedException) { /* run already torn down — benign race */ }
    }

    /// <summary>Flags the loop for exit on next iteration.</summary>
    public void RequestExit()
    {
        _should_exit = true;
    }

    /// <summary>Handles a Ctrl+C key event. Three branches:
    /// <list type="number">
    /// <item>While running: cancels the current CTS without setting <see cref="ShouldExit"/>.
    /// Returns <see cref="CtrlCAction.CancelRunQueued"/> with the pending count when
    /// items are queued, otherwise <see cref="CtrlCAction.CancelRunIdle"/>.</item>
    /// <item>Within 2 s of a previous Ctrl+C while idle: sets <see cref="ShouldExit"/>.</item>
    /// <item>Otherwise: records the timestamp and returns <see cref="CtrlCAction.ArmExit"/>.</item>
    /// </list>
    /// <paramref name="pending_queue_count"/> is the count of unprocessed queue items.</summary>
    public CtrlCOutcome HandleCtrlC(int pending_queue_count)
    {
        lock (_ctrlc_lock)
        {
            DateTime now = DateTime.UtcNow;
            // While running, Ctrl+C never sets _should_exit, so a single press during a run can
            // only cancel, not quit.
            if (_is_running)
            {
                CancellationTokenSource? c = _current_run_cts;
                if (c is not null)
                {
                    try { c.Cancel(); }
                    catch (ObjectDisposedException) { /* run already torn down */ }
                }
                // With queued items the exit window is deliberately not armed, so the next Ctrl+C
                // while idle only arms and a third is needed to exit.
                if (pending_queue_count > 0) return new CtrlCOutcome(CtrlCAction.CancelRunQueued, pending_queue_count);
                // No queued items in flight — start the 2 s window so a follow-up
                // Ctrl+C exits while idle.
                _last_ctrl_c = now;
                return new CtrlCOutcome(CtrlCAction.CancelRunIdle, 0);
            }
            // _last_ctrl_c starts at DateTime.MinValue, so the first idle press always falls
            // outside the 2 s window and only arms. Example: presses at 10.0 s and 11.5 s exit; at
            // 10.0 s and 12.5 s the second re-arms.
            if ((now - _last_ctrl_c).TotalSeconds < 2.0)
            {
                _should_exit = true;
                return new CtrlCOutcome(CtrlCAction.Exit, 0);
            }
            _last_ctrl_c = now;
            return new CtrlCOutcome(CtrlCAction.ArmExit, 0);
        }
    }

    /// <summary>Ends the run window. Called by <see cref="RunScope.Dispose"/> — kept
    /// private so the lifecycle invariants stay enclosed.
    ///
    /// Transitions <c>Running→Editor</c> on the wired <see cref="InputFocusOwner"/>
    /// AFTER the controller state is cleared. Uses
    /// <see cref="InputFocusOwner.SetIf{TExpected}"/> with the Running guard so a
    /// focus change made elsewhere in between isn't overwritten.</summary>
    private void End(CancellationTokenSource expected_cts)
    {
        lock (_ctrlc_lock)
        {
            // Only clear if the run's CTS is still the active one.
            if (ReferenceEquals(_current_run_cts, expected_cts))
                _current_run_cts = null;
            // _is_running is cleared even when the source did not match.
            _is_running = false;
        }
        // Runs after the lock is released so focus observers see the controller already idle.
        _focus?.SetIf<InputFocus.Running>(InputFocus.Editor.Instance);
    }

    public void Dispose()
    {
        CancellationTokenSource? c;
        lock (_ctrlc_lock)
        {
            if (_disposed) return;
            _disposed = true;
            c = _current_run_cts;
            _current_run_cts = null;
            _is_running = false;
        }
        // Cancel before Dispose so anything awaiting the token observes cancellation rather than a
        // disposed source.
        if (c is null) return;
        try { c.Cancel(); }
        catch (ObjectDisposedException) { /* already torn down */ }
        // The scope may dispose the same source again later.
        c.Dispose();
    }

    /// <summary>IDisposable scope representing one active run. Disposing it ends the
    /// run window and disposes the linked CTS. Pattern: <c>using var run = ctrl.Begin(token);</c>.</summary>
    public sealed class RunScope : IDisposable
    {
        private readonly AgentRunController _owner;
        private readonly CancellationTokenSource _cts;
        private bool _disposed;

        internal RunScope(AgentRunController owner, CancellationTokenSource cts)
        {
            _owner = owner;
            _cts = cts;
        }

        /// <summary>Linked token; cancels on Ctrl+C OR on the outer token.</summary>
        public CancellationToken Token => _cts.Token;

        public void Dispose()
        {
            // Guards against a double Dispose calling End twice, which could clear a later run's
            // state.
            if (_disposed) return;
            _disposed = true;
            _owner.End(_cts);
            // Disposed after End so the controller no longer hands out this source's token.
            _cts.Dispose();
        }
    }
}

/// <summary>Result of a Ctrl+C key event — lets callers decide how to react.</summary>
public readonly record struct CtrlCOutcome(CtrlCAction Action, int PendingQueueCount);
