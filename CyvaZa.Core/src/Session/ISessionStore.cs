using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.AI;

namespace CyvaZa.Core.Session;

// Persists conversation sessions keyed by working directory so a user can
// resume a prior session for the same project. Implementations should be
// safe to call from any thread / async context.
public interface ISessionStore
{
    // Creates a new session row scoped to working_directory and returns its id.
    Task<SessionRecord> CreateSessionAsync(string working_directory, string model, CancellationToken ct);

    // Loads session metadata by id.
    Task<SessionRecord?> GetSessionAsync(string session_id, CancellationToken ct);

    // Returns the most recently modified session for the given directory, if any.
    Task<SessionRecord?> GetMostRecentSessionAsync(string working_directory, CancellationToken ct);

    // Returns all sessions scoped to the given working project directory, newest first.
    Task<IReadOnlyList<SessionRecord>> ListSessionsAsync(string working_directory, CancellationToken ct);

    // Persists the full message history, replacing any prior rows for the session.
    Task SaveMessagesAsync(string session_id, IReadOnlyList<ChatMessage> messages, CancellationToken ct);

    // Loads all messages for a session in insertion order.
    Task<IReadOnlyList<ChatMessage>> LoadMessagesAsync(string session_id, CancellationToken ct);

    // Applies a cost delta onto a session's running aggregate.
    Task UpdateCostAsync(string session_id, double cost_usd, int input_tokens, int output_tokens, CancellationToken ct);

    // Bumps the updated_at_unix_ms timestamp so recency ordering reflects activity.
    Task TouchSessionAsync(string session_id, CancellationToken ct);

    // Pins a title onto a session (used for resumed sessions without a fresh prompt).
    Task UpdateTitleAsync(string session_id, string title, CancellationToken ct);

    // Persists the session's active permission mode so /resume restores it.
    Task UpdatePermissionModeAsync(string session_id, string permission_mode, CancellationToken ct);

    // Persists the session's active model id so /resume restores the same model.
    // Pass null to clear the per-session model override (fall back to global default).
    Task UpdateModelAsync(string session_id, string? model_id, CancellationToken ct);

    // Permanently removes a session and all its messages.
    Task DeleteSessionAsync(string session_id, CancellationToken ct);
}
