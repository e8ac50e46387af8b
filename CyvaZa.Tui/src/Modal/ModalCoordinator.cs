using System.Threading.Channels;
using CyvaZa.Tui.Input;
using CyvaZa.Tui.Rendering;

namespace CyvaZa.Tui.Modal;

/// <summary>
///     TUI modal primitive. Runs ONE blocking modal/picker/wizard at a time and tracks the
///     active frames on a stack.
///     Two peer execution paths both backed by this coordinator:
///     1. <b>ScrollbackModal</b> — modal frame with a per-modal keystroke channel. Key events
///     the main loop reads are routed into the modal's channel via
///     <see cref="TryRouteKey" />. The modal paints via the ephemeral band and the
///     coordinator clears it on dismissal. This is the right shape for confirms, menus,
///     sub-forms, message dialogs — anything where the user picks a discrete option per chord.
///     2. <b>EditorModal</b> — runs against the existing
///     <see cref="PromptEditor" />; no per-modal channel. The editor's input handling
///     serves as the modal's input.
///     Both paths share the <see cref="InputFocusOwner" /> transitions.
///     <b>Lifecycle:</b> <see cref="RunAsync{TResult}" /> pushes a
///     <see cref="Stack{T}" /> entry, runs the modal, then clears the ephemeral band and
///     pops the entry in a try/finally.
///     Modals are nestable: a modal's <c>ShowAsync</c> can push a child via
///     <see cref="IModalContext.PushAsync" />.
///     <b>Concurrency invariant:</b> <see cref="RunAsync{TResult}" /> and <see cref="BeginWait" />
///     refuse to start while another frame is on the stack; nesting goes through
///     <see cref="IModalContext.PushAsync" />.
/// </summary>
public sealed class ModalCoordinator
{
    /// <summary>
    ///     One modal in flight. EITHER a ScrollbackModal (Keys channel non-null —
    ///     coordinator routes events to it via <see cref="TryRouteKey" />) OR an
    ///     editor-focus wait frame (Keys channel null — coordinator leaves the editor in
    ///     charge; the editor's keystrokes are the modal's input).
    /// </summary>
    private sealed record ModalFrame(
        Channel<ConsoleKeyInfo>? Keys,   // null => EditorModal frame
        string? Title,
        DateTime ActivatedAt,
        bool IsKeyConsuming); // True for ScrollbackModal frames; false for BeginWait frames.

    private readonly object _lock = new();
    private readonly Stack<ModalFrame> _stack = new();
    private readonly InputFocusOwner? _focus;

    public ModalCoordinator() { }

    public ModalCoordinator(InputFocusOwner focus_owner) { _focus = focus_owner; }

    /// <summary>True while any modal frame is on the stack.</summary>
    public bool IsActive { get { lock (_lock) return _stack.Count > 0; } }

    /// <summary>
    ///     Timestamp at which the current top modal frame was pushed.
    ///     Returns <c>default</c> when no modal is active.
    /// </summary>
    public DateTime ActivatedAt
    {
        get { lock (_lock) return _stack.Count > 0 ? _stack.Peek().ActivatedAt : default; }
    }

    /// <summary>Title of the topmost modal, or null when none is active.</summary>
    public string? CurrentTitle
    {
        get { lock (_lock) return _stack.Count > 0 ? _stack.Peek().Title : null; }
    }

    /// <summary>
    ///     Main event loop calls this for every key it reads while a modal is active.
    ///     Routes the key into the top modal's channel; returns <c>true</c> if the modal accepted it.
    ///     Returns <c>false</c> when no modal is active, the top frame has no channel, or the
    ///     channel is closed, and the main loop falls through to its normal handling for that key.
    /// </summary>
    public bool TryRouteKey(ConsoleKeyInfo key)
    {
        lock (_lock)
        {
            if (_stack.Count == 0) return false;
            Channel<ConsoleKeyInfo>? ch = _stack.Peek().Keys;
            if (ch is null) return false; // editor modal owns input directly
            return ch.Writer.TryWrite(key);
        }
    }

    /// <summary>
    ///     Runs a modal asynchronously (blocks the calling task) and returns its result.
    ///     Fails with <see cref="InvalidOperationException" /> if another modal is already on the stack — nesting must go through
    ///     <see cref="IModalContext.PushAsync{TResult}" />.
    /// </summary>
    public Task<TResult> RunAsync<TResult>(IScrollbackSink sink, ITuiModal<TResult> modal, CancellationToken ct)
    {
        // The check is made under the same lock as the push, so two callers racing here cannot
        // both pass it; nested frames only come through PushModalAsync.
        return RunModalFrameAsync(sink, modal, ct, nested: false);
    }

    /// <summary>
    ///     Internal entry for a child modal pushed from inside a parent modal's <see cref="ITuiModal{TResult}.ShowAsync" />.
    ///     Unlike the public <see cref="RunAsync{TResult}" /> this allows nesting.
    /// </summary>
    internal Task<TResult> PushModalAsync<TResult>(IScrollbackSink sink, ITuiModal<TResult> child, CancellationToken ct)
        => RunModalFrameAsync(sink, child, ct, nested: true);

    private async Task<TResult> RunModalFrameAsync<TResult>(IScrollbackSink sink, ITuiModal<TResult> modal,
        CancellationToken ct, bool nested)
    {
        // Each frame gets its own channel, so keys queued for one modal never reach another. There
        // is one writer (TryRouteKey under the lock) and one reader (the modal's ShowAsync).
        var channel = Channel.CreateUnbounded<ConsoleKeyInfo>(new UnboundedChannelOptions
        {
            SingleWriter = true,
            SingleReader = true
        });
        var frame = new ModalFrame(channel, modal.Title, DateTime.UtcNow, true);
        // The push happens before focus moves and before ShowAsync runs. TryRouteKey can therefore
        // route keys to this frame as soon as the modal starts reading.
        lock (_lock)
        {
            if (!nested && _stack.Count > 0)
                throw new InvalidOperationException(
                    "ModalCoordinator already has an active modal — use IModalContext.PushAsync to nest.");
            _stack.Push(frame);
        }

        _focus?.Set(new InputFocus.Modal(modal.Title));

        // The context carries this frame's reader, so a child pushed through it gets a fresh frame
        // and channel, not the parent's.
        var ctx = new ModalContextImpl(sink, channel.Reader, this);

        try
        {
            return await modal.ShowAsync(ctx, ct).ConfigureAwait(false);
        }
        finally
        {
            // Invalidate the context so any captured PushAsync after dismissal fails loud
            // rather than silently pushing onto a stack this frame no longer owns.
            ctx.Invalidate();
            // A throwing sink must not stop the drain, the pop or the focus restore below. Any
            // exception here is swallowed.
            try { sink.ClearEphemeral(); } catch { /* best-effort cleanup */ }

            // Drain any keys queued during teardown so they don't leak into the next modal.
            while (channel.Reader.TryRead(out _)) { }

            string? parentTitle;
            lock (_lock)
            {
                // Completing the writer inside the same lock that TryRouteKey holds means no key
                // can be written after this point. Later routes return false and fall through to
                // the main loop.
                channel.Writer.TryComplete();
                // The frame is popped only if it is still on top. If a child frame somehow remains
                // above it, the stack is left as is rather than popping the wrong entry.
                if (_stack.Count > 0 && ReferenceEquals(_stack.Peek(), frame))
                    _stack.Pop();
                // The parent title is read inside the lock so it matches the stack after the pop.
                // It is null when this was the outermost modal.
                parentTitle = _stack.Count > 0 ? _stack.Peek().Title : null;
            }

            if (_focus is not null)
            {
                // When a child closes, focus returns to the parent modal's title. The editor gets
                // focus back only when the stack is empty.
                if (parentTitle is null) _focus.Set(InputFocus.Editor.Instance);
                else _focus.Set(new InputFocus.Modal(parentTitle));
            }
        }
    }

    /// <summary>
    ///     Runs an editor-band modal — one that drives the main editor in place of a
    ///     ScrollbackModal's per-modal keystroke channel. Holds a <see cref="BeginWait" />
    ///     scope for the modal's duration; the modal's
    ///     <see cref="IEditorModal{TResult}.ShowAsync" /> receives an
    ///     <see cref="IEditorModalContext" /> exposing the live <see cref="PromptEditor" />
    ///     and the renderer.
    /// </summary>
    public async Task<TResult> RunEditorAsync<TResult>(
        IEditorModal<TResult> modal, PromptEditor editor, ChatRenderer renderer, CancellationToken ct)
    {
        // BeginWait throws if any frame is already on the stack, so an editor modal cannot run
        // inside a scrollback modal or another wait.
        var wait = BeginWait(modal.Title);
        try
        {
            var ctx = new EditorModalContextImpl(editor, renderer);
            return await modal.ShowAsync(ctx, ct).ConfigureAwait(false);
        }
        finally
        {
            // WaitScope.Dispose is idempotent, and EndWait pops only its own frame, so disposal
            // after an unexpected stack change leaves the stack untouched.
            wait?.Dispose();
        }
    }

    /// <summary>
    ///     Begins an editor-focus wait scope: pushes a Keys-null frame so the input focus
    ///     owner advances to <see cref="InputFocus.EditorModal" /> and <see cref="IsActive" />
    ///     reports true, WITHOUT installing a per-modal keystroke channel.
    ///     The scope is disposable; the caller (typically a finally block) is responsible
    ///     for invoking Dispose to release focus back to the editor and pop the frame.
    /// </summary>
    public IDisposable BeginWait(string? title = null)
    {
        // A null Keys means TryRouteKey returns false while this frame is on top. Every key then
        // falls through to the main loop and reaches the editor.
        var frame = new ModalFrame(Keys: null, Title: title, ActivatedAt: DateTime.UtcNow, IsKeyConsuming: false);
        lock (_lock)
        {
            // The check and the push share one lock, so concurrent BeginWait calls cannot both
            // succeed.
            if (_stack.Count > 0)
                throw new InvalidOperationException(
                    "ModalCoordinator already has an active scope — concurrent waits are not supported. "
                    + "Nest via IModalContext.PushAsync from inside a modal instead.");
            _stack.Push(frame);
        }

        // A null title is shown as an empty string, because InputFocus.EditorModal is given a
        // string here rather than a nullable one.
        _focus?.Set(new InputFocus.EditorModal(title ?? string.Empty));

        return new WaitScope(this, frame);
    }

    private void EndWait(ModalFrame frame)
    {
        bool popped;
        lock (_lock)
        {
            popped = _stack.Count > 0 && ReferenceEquals(_stack.Peek(), frame);
            if (popped) _stack.Pop();
        }
        // Focus is restored only when this scope actually removed its frame. A repeated or
        // out-of-order end leaves focus alone.
        if (popped) _focus?.Set(InputFocus.Editor.Instance);
    }

    private sealed class WaitScope : IDisposable
    {
        private readonly ModalCoordinator _coordinator;
        private readonly ModalFrame _frame;
        private bool _disposed;

        public WaitScope(ModalCoordinator coordinator, ModalFrame frame)
        {
            _coordinator = coordinator;
            _frame = frame;
        }

        public void Dispose()
        {
            // The flag stops a second Dispose from calling EndWait again. That call could
            // otherwise pop a later frame that happened to be on top.
            if (_disposed) return;
            _disposed = true;
            _coordinator.EndWait(_frame);
        }
    }

    private sealed class ModalContextImpl(
        IScrollbackSink sink,
        ChannelReader<ConsoleKeyInfo> keys,
        ModalCoordinator coordinator) : IModalContext
    {
        /// <summary>
        /// This is volatile because Invalidate runs in the coordinator's finally block and may be
        /// on a different thread from a task that still holds the context.
        /// </summary>
        private volatile bool _invalidated;

        public IScrollbackSink Sink { get; } = sink;
        public ChannelReader<ConsoleKeyInfo> Keys { get; } = keys;

        public Task<TResult> PushAsync<TResult>(ITuiModal<TResult> child, CancellationToken ct)
        {
            if (_invalidated)
                throw new ObjectDisposedException(nameof(IModalContext),
                    "Cannot call PushAsync after the owning modal's ShowAsync has returned. "
                    + "IModalContext is only valid for the duration of the modal that received it.");
            // The child reuses the parent's sink but gets its own channel. Keys go to the child
            // until it returns, and then to the parent again.
            return coordinator.PushModalAsync(Sink, child, ct);
        }

        internal void Invalidate() => _invalidated = true;
    }

    private sealed class EditorModalContextImpl(PromptEditor editor, ChatRenderer renderer) : IEditorModalContext
    {
        public PromptEditor Editor { get; } = editor;
        public ChatRenderer Renderer { get; } = renderer;
    }
}
