using Microsoft.Extensions.AI;

namespace CyvaZa.Core.Providers;

/// <summary>
/// Holds a mutable reference to the current IChatClient + model id.
/// Subagent creation reads this each time, so a /model switch in the REPL
/// affects subsequent agent invocations. Existing sessions own their own
/// client reference and are unaffected mid-stream.
/// </summary>
public sealed class ChatClientHolder(
    IChatClient? initial_client = null,
    string? initial_model = null,
    ModelInfo? initial_model_info = null) : IChatClientHolder
{
    /// <summary>
    /// All three fields are read and written under _gate so callers never see a client paired with
    /// another model's id or info.
    /// </summary>
    private IChatClient? _current = initial_client;
    private string? _current_model = initial_model;
    private ModelInfo? _current_model_info = initial_model_info;

    private readonly Lock _gate = new();

    /// <summary>The currently-active IChatClient, or null if no client has been set.</summary>
    public IChatClient? Current
    {
        get { lock (_gate) return _current; }
    }

    /// <summary>The model id most recently passed to <see cref="Set"/>.</summary>
    public string? CurrentModel
    {
        get { lock (_gate) return _current_model; }
    }

    /// <summary>The full ModelInfo (with capabilities) for the currently-active model.</summary>
    public ModelInfo? CurrentModelInfo
    {
        get { lock (_gate) return _current_model_info; }
    }

    /// <summary>
    /// Raised after the holder is updated via <see cref="Set"/>. Handlers receive
    /// (new_client, new_model_id). Handlers must not block; if long-running work
    /// is needed, kick it off on a background task.
    /// </summary>
    public event Action<IChatClient, string>? Changed;

    /// <summary>
    /// Atomically swap in a new client + model id + (optional) ModelInfo. Raises <see cref="Changed"/>.
    /// <paramref name="model_info"/> replaces the holder's current ModelInfo;
    /// passing null clears it.
    /// </summary>
    public void Set(IChatClient client, string model_id, ModelInfo? model_info = null)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentException.ThrowIfNullOrEmpty(model_id);

        // The handler is captured inside the lock but invoked outside it, so subscribers can read
        // the properties without deadlocking on _gate.
        Action<IChatClient, string>? handler;
        lock (_gate)
        {
            _current = client;
            _current_model = model_id;
            // Always overwritten, so calling Set without model_info clears any earlier info
            // instead of keeping stale data.
            _current_model_info = model_info;
            handler = Changed;
        }

        handler?.Invoke(client, model_id);
    }
}
