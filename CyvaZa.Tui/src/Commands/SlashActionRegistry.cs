namespace CyvaZa.Tui.Commands;

/// <summary>
/// Coordinator-registered slash-command dispatch surface.
/// Idle TUI slash commands like <c>/idle on</c>, <c>/idle off</c>,
/// <c>/idle after 30m</c> cannot be dispatched directly from a command
/// handler because the underlying state machine
/// (<c>TuiIdleController</c>) lives inside <c>NorvoTec</c>. This registry
/// is the bridge: the command handler signals intent by action ID, and
/// <c>NorvoTec</c> wires the actual actions at the coordinator layer.
/// </summary>
/// <remarks>
/// <para><b>Why action IDs, not closures.</b> Coordinator-side closures
/// capture mutable local state and would read those references at
/// construction time if they captured them directly. String action IDs
/// let the handler defer the <i>read</i> until dispatch time, avoiding
/// stale captures. Action IDs are matched against
/// <c>_exact.TryGetValue(action)</c> first, then against the registered
/// prefixes.</para>
///
/// <para><b>Thread safety.</b> The dictionaries are mutated by
/// <see cref="Register"/> and <see cref="RegisterPrefix"/> at coordinator
/// wire time, before dispatching starts. After that they're read-only.
/// <see cref="TryDispatchAsync"/> reads the dictionaries directly — no
/// lock needed because of the start-after-register ordering.</para>
///
/// <para><b>Extension seam.</b> Future slash-command families (e.g.
/// theme switching, voice mode toggles) can register their own handlers
/// without touching the parser seam — the parser only knows about
/// action IDs, never about handlers.</para>
/// </remarks>
public sealed class SlashActionRegistry
{
    /// <summary>
    /// Ordinal comparison makes action IDs case-sensitive, so "Idle_Timeout:30m" does not reach a
    /// handler registered for "idle_timeout:".
    /// </summary>
    private readonly Dictionary<string, Func<System.Threading.CancellationToken, Task>> _exact =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, Func<string, System.Threading.CancellationToken, Task>> _prefix =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Register an exact-action handler. Throws <see cref="InvalidOperationException"/>
    /// on duplicate registration so a coordinator-wiring bug is loud at
    /// startup rather than latent until first dispatch — a duplicate
    /// registration would silently shadow the first handler, which is
    /// the wrong default for an idle-state-affecting command.
    /// </summary>
    public void Register(string action_id, Func<System.Threading.CancellationToken, Task> handler)
    {
        if (string.IsNullOrEmpty(action_id)) throw new ArgumentException("Action id must be non-empty.", nameof(action_id));
        // This check has to come before the indexer write, because the indexer would otherwise
        // overwrite the earlier handler without any error.
        if (_exact.ContainsKey(action_id))
            throw new InvalidOperationException($"Slash action \"{action_id}\" already registered.");
        _exact[action_id] = handler;
    }

    /// <summary>
    /// Register a multi-arg / parameterized handler keyed by a literal
    /// prefix. <c>RegisterPrefix("idle_timeout:", impl)</c> routes
    /// <c>"idle_timeout:30m"</c> to <c>impl("30m", ct)</c>, leaving the
    /// argument for the handler to parse. This shape lets the parser
    /// emit one ActionId per command surface and the handler decode the
    /// remaining payload, so adding new parameterized commands doesn't
    /// require coordinator-side wiring of every accepted form.
    /// </summary>
    public void RegisterPrefix(string prefix, Func<string, System.Threading.CancellationToken, Task> handler)
    {
        // An empty prefix would match every action through StartsWith and take over all unwired
        // commands, so it is rejected along with null.
        if (string.IsNullOrEmpty(prefix)) throw new ArgumentException("Prefix must be non-empty.", nameof(prefix));
        if (_prefix.ContainsKey(prefix))
            throw new InvalidOperationException($"Slash prefix \"{prefix}\" already registered.");
        _prefix[prefix] = handler;
    }

    /// <summary>
    /// Attempt to dispatch <paramref name="action"/> to a registered
    /// handler. Tries exact-match first, then prefix-match. Returns
    /// <c>false</c> when no handler is registered, so the caller can
    /// report the unwired command to the user instead of failing.
    /// </summary>
    public async Task<bool> TryDispatchAsync(string action, System.Threading.CancellationToken ct)
    {
        // Exact IDs are checked before any prefix. An ID that also starts with a registered prefix
        // therefore never reaches the prefix handler.
        if (_exact.TryGetValue(action, out var handler))
        {
            // A handler exception propagates to the caller, and true is returned only after the
            // handler completes.
            await handler(ct).ConfigureAwait(false);
            return true;
        }
        foreach (var (prefix, prefix_handler) in _prefix)
        {
            if (action.StartsWith(prefix, StringComparison.Ordinal))
            {
                // The handler gets only the text after the prefix. "idle_timeout:30m" with the
                // 13-character prefix "idle_timeout:" passes "30m", and the bare prefix passes "".
                var arg = action.Substring(prefix.Length);
                await prefix_handler(arg, ct).ConfigureAwait(false);
                return true;
            }
        }
        return false;
    }

    /// <summary>Test-helper: enumerate registered exact-action IDs.</summary>
    public IEnumerable<string> RegisteredIds => _exact.Keys;

    /// <summary>Test-helper: enumerate registered prefixes.</summary>
    public IEnumerable<string> RegisteredPrefixes => _prefix.Keys;
}
