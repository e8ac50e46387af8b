/*
 * Stores chat sessions and their message histories in a local SQLite file, with one row per
 * session and one row per message. The constructor resolves the path, creates the parent
 * directory, and runs schema setup and column migrations once. After that, every public method
 * opens its own connection, runs its statements and disposes it, so no handle is held between
 * calls. Session rows keep running cost and token totals plus a last_active_at timestamp, which
 * every Update method and TouchSessionAsync refresh. That timestamp drives both the most-recent
 * lookup and the keyset-paged listing. Messages are stored in a JSON shape that SerializeMessage
 * writes and DeserializeMessage reads back.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using CyvaZa.Core.Config;

namespace CyvaZa.Core.Session;

public sealed class SqliteSessionStore : ISessionStore, IDisposable
{
	/// <summary>
	/// Built once from the resolved path; each operation opens a fresh connection with it.
	/// </summary>
	private readonly string _connection_string;
	/// <summary>
	/// Optional; it is used only when a stored message cannot be parsed back.
	/// </summary>
	private readonly ILogger<SqliteSessionStore>? _logger;

	/// <summary>
	/// A null db_path falls back to the configured session database location.
	/// </summary>
	public SqliteSessionStore(string? db_path = null, ILogger<SqliteSessionStore>? logger = null)
	{
		_logger = logger;
		var resolved_path = db_path ?? ConfigPaths.SessionDbPath;
		var dir = Path.GetDirectoryName(resolved_path);
		if (dir is not null && !Directory.Exists(dir))
		{
			Directory.CreateDirectory(dir);
		}

		_connection_string = $"Data Source={resolved_path}";
		// The schema must exist before any public method runs, so it is set up synchronously here
		// and any failure surfaces from the constructor.
		InitializeSchema();
	}

	/// <summary>
	/// Returns a connection that is already open; the caller owns it and must dispose it.
	/// </summary>
	private SqliteConnection CreateConnection()
	{
		var connection = new SqliteConnection(_connection_string);
		connection.Open();
		return connection;
	}

	private void InitializeSchema()
	{
		using var connection = CreateConnection();
		using var cmd = connection.CreateCommand();
		// WAL mode is recorded in the database file itself, so it persists for later connections.
		// busy_timeout makes this connection wait up to 5000 ms on a locked database instead of
		// failing at once.
		cmd.CommandText = """
			PRAGMA journal_mode = WAL;
			PRAGMA busy_timeout = 5000;
			PRAGMA synchronous = NORMAL;
			""";
		cmd.ExecuteNonQuery();

		using var schema_cmd = connection.CreateCommand();
		// IF NOT EXISTS makes this safe to repeat on every startup, but it never alters an
		// existing table, which is why ApplyMigrations adds columns separately. The (session_id,
		// turn_index) index serves the per-session deletes and the ordered load; the
		// working_directory index serves directory filtering.
		schema_cmd.CommandText = """
			CREATE TABLE IF NOT EXISTS sessions (
			    id TEXT PRIMARY KEY,
			    working_directory TEXT NOT NULL,
			    model TEXT NOT NULL,
			    title TEXT,
			    created_at TEXT NOT NULL,
			    last_active_at TEXT NOT NULL,
			    total_cost_usd REAL NOT NULL DEFAULT 0,
			    total_input_tokens INTEGER NOT NULL DEFAULT 0,
			    total_output_tokens INTEGER NOT NULL DEFAULT 0,
			    permission_mode TEXT
			);

			CREATE TABLE IF NOT EXISTS messages (
			    id INTEGER PRIMARY KEY AUTOINCREMENT,
			    session_id TEXT NOT NULL REFERENCES sessions(id),
			    turn_index INTEGER NOT NULL,
			    content_json TEXT NOT NULL,
			    created_at TEXT NOT NULL
			);

			CREATE INDEX IF NOT EXISTS idx_messages_session ON messages(session_id, turn_index);
			CREATE INDEX IF NOT EXISTS idx_sessions_dir ON sessions(working_directory);
			""";
		schema_cmd.ExecuteNonQuery();

		ApplyMigrations(connection);
	}

	/// <summary>
	/// Runs on every construction against both new and existing files, so each step must be
	/// idempotent.
	/// </summary>
	private static void ApplyMigrations(SqliteConnection connection)
	{
		TryAddColumn(connection, "sessions", "permission_mode", "TEXT");
	}

	private static void TryAddColumn(SqliteConnection connection, string table, string column, string column_type)
	{
		// Checking first avoids raising and catching an error on every startup for files that
		// already have the column.
		if (ColumnExists(connection, table, column))
		{
			return;
		}

		// A duplicate-column error is ignored, which covers a column appearing between the check
		// and the ALTER. Any other SqliteException still propagates.
		try
		{
			using var cmd = connection.CreateCommand();
			cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {column_type}";
			cmd.ExecuteNonQuery();
		}
		catch (SqliteException ex) when (ex.Message.Contains("duplicate column", StringComparison.OrdinalIgnoreCase))
		{
		}
	}

	private static bool ColumnExists(SqliteConnection connection, string table, string column)
	{
		using var cmd = connection.CreateCommand();
		// table_info yields one row per column. Names are compared case-insensitively because
		// SQLite identifiers are case-insensitive.
		cmd.CommandText = $"PRAGMA table_info({table})";
		using var reader = cmd.ExecuteReader();
		while (reader.Read())
		{
			var name = reader.GetString(reader.GetOrdinal("name"));
			if (string.Equals(name, column, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
		}

		return false;
	}

	public Task<SessionRecord> CreateSessionAsync(string working_directory, string model, CancellationToken ct)
	{
		// Format "N" gives 32 hex digits with no hyphens, and the slice keeps the first 12. A
		// clash with an existing id makes the INSERT fail on the primary key rather than overwrite
		// a session.
		var session_id = Guid.NewGuid().ToString("N")[..12];
		return CreateSessionWithIdAsync(session_id, working_directory, model, ct);
	}

	/// <summary>
	/// The returned record is built from local values rather than re-read. Its zero totals and null
	/// title and permission mode match what the row holds after the INSERT.
	/// </summary>
	public async Task<SessionRecord> CreateSessionWithIdAsync(string session_id, string working_directory, string model, CancellationToken ct)
	{
		var now = DateTime.UtcNow;

		await using var connection = CreateConnection();
		await using var cmd = connection.CreateCommand();
		cmd.CommandText = """
			INSERT INTO sessions (id, working_directory, model, created_at, last_active_at)
			VALUES ($id, $dir, $model, $created, $active)
			""";
		cmd.Parameters.AddWithValue("$id", session_id);
		cmd.Parameters.AddWithValue("$dir", working_directory);
		cmd.Parameters.AddWithValue("$model", model);
		// Timestamps are stored as round-trip "o" strings. For UTC values these have a fixed width
		// with seven fractional digits and a trailing Z, so text comparison in ORDER BY and in the
		// cursor filter matches time order.
		cmd.Parameters.AddWithValue("$created", now.ToString("o"));
		cmd.Parameters.AddWithValue("$active", now.ToString("o"));
		await cmd.ExecuteNonQueryAsync(ct);

		return new SessionRecord(session_id, working_directory, model, null, now, now, 0, 0, 0, null);
	}

	public async Task<SessionRecord?> GetSessionAsync(string session_id, CancellationToken ct)
	{
		await using var connection = CreateConnection();
		await using var cmd = connection.CreateCommand();
		cmd.CommandText = "SELECT * FROM sessions WHERE id = $id";
		cmd.Parameters.AddWithValue("$id", session_id);
		await using var reader = await cmd.ExecuteReaderAsync(ct);

		// An unknown id yields null rather than an exception.
		if (await reader.ReadAsync(ct))
		{
			return ReadSession(reader);
		}

		return null;
	}

	public async Task<SessionRecord?> GetMostRecentSessionAsync(string working_directory, CancellationToken ct)
	{
		await using var connection = CreateConnection();
		await using var cmd = connection.CreateCommand();
		cmd.CommandText = """
			SELECT * FROM sessions WHERE working_directory = $dir
			ORDER BY last_active_at DESC LIMIT 1
			""";
		cmd.Parameters.AddWithValue("$dir", working_directory);
		await using var reader = await cmd.ExecuteReaderAsync(ct);

		if (await reader.ReadAsync(ct))
		{
			return ReadSession(reader);
		}

		return null;
	}

	public async Task<IReadOnlyList<SessionRecord>> ListSessionsAsync(string? working_directory, CancellationToken ct)
	{
		// Passing int.MaxValue disables both the LIMIT clause and the extra-row check, so the
		// whole filtered set comes back as one page with a null cursor.
		var page = await ListSessionsAsync(working_directory, int.MaxValue, null, ct);
		return page.Sessions;
	}

	public async Task<SessionListPage> ListSessionsAsync(
		string? working_directory,
		int limit,
		string? cursor,
		CancellationToken ct)
	{
		// A zero or negative limit returns an empty page without touching the database.
		if (limit <= 0)
		{
			return new SessionListPage(Array.Empty<SessionRecord>(), null);
		}

		// An absent or malformed cursor decodes to (null, null), which starts from the newest row
		// instead of failing.
		var (cursor_active_at, cursor_id) = DecodeListCursor(cursor);

		await using var connection = CreateConnection();
		await using var cmd = connection.CreateCommand();

		// Fetch one extra row to know whether another page exists without a
		// second COUNT(*). Non-positive limits return early above; an
		// effectively-unbounded limit (int.MaxValue) skips the LIMIT clause.
		var fetch_count = limit == int.MaxValue ? int.MaxValue : limit + 1;

		var where_clauses = new List<string>();
		// A null directory lists sessions across all directories.
		if (working_directory is not null)
		{
			where_clauses.Add("working_directory = $dir");
			cmd.Parameters.AddWithValue("$dir", working_directory);
		}

		if (cursor_active_at is not null && cursor_id is not null)
		{
			// The compound (last_active_at, id) is a total order; rows that
			// tie on timestamp but sort earlier by id remain on later pages.
			var cursor_ts = cursor_active_at.Value.ToString("o");
			where_clauses.Add("(last_active_at < $cursor_ts OR (last_active_at = $cursor_ts AND id < $cursor_id))");
			cmd.Parameters.AddWithValue("$cursor_ts", cursor_ts);
			cmd.Parameters.AddWithValue("$cursor_id", cursor_id);
		}

		// Clauses are joined with AND, and an empty list produces no WHERE. Only fixed fragments
		// and the integer fetch_count are interpolated into the SQL; all values go in as
		// parameters.
		var where_sql = where_clauses.Count > 0 ? $"WHERE {string.Join(" AND ", where_clauses)}" : "";
		cmd.CommandText = fetch_count == int.MaxValue
			? $"SELECT * FROM sessions {where_sql} ORDER BY last_active_at DESC, id DESC"
			: $"SELECT * FROM sessions {where_sql} ORDER BY last_active_at DESC, id DESC LIMIT {fetch_count}";

		var sessions = new List<SessionRecord>();
		await using var reader = await cmd.ExecuteReaderAsync(ct);
		while (await reader.ReadAsync(ct))
		{
			sessions.Add(ReadSession(reader));
		}

		string? next_cursor = null;
		// Example: with limit 20, up to 21 rows are fetched. If 21 come back, another page exists;
		// if 20 or fewer come back, this is the last page and next_cursor stays null.
		if (limit != int.MaxValue && sessions.Count > limit)
		{
			// We fetched one more row than the caller wanted: drop it and
			// encode the preceding row as the next-page cursor.
			var last = sessions[limit - 1];
			// Continuing the example, index 19 (the twentieth row) becomes the cursor and index
			// 20, the extra row, is removed. The next call then resumes strictly after that
			// twentieth row.
			sessions.RemoveAt(sessions.Count - 1);
			next_cursor = EncodeListCursor(last.LastActiveAt, last.Id);
		}

		return new SessionListPage(sessions, next_cursor);
	}

	/// <summary>
	/// The cursor is base64 of "timestamp|id". The "o" format never contains '|', so the first '|'
	/// always marks the boundary, even if the id holds one.
	/// </summary>
	private static string EncodeListCursor(DateTime last_active_at, string id)
	{
		var raw = last_active_at.ToString("o") + "|" + id;
		return Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));
	}

	private static (DateTime? last_active_at, string? id) DecodeListCursor(string? cursor)
	{
		if (string.IsNullOrEmpty(cursor))
		{
			return (null, null);
		}

		// Invalid base64 throws FormatException, which is caught below and treated as no cursor.
		try
		{
			var bytes = Convert.FromBase64String(cursor);
			var raw = Encoding.UTF8.GetString(bytes);
			var separator = raw.IndexOf('|');
			// This rejects both a missing separator (-1) and an empty timestamp (0); the id part
			// may still be empty.
			if (separator <= 0)
			{
				return (null, null);
			}

			var ts = raw[..separator];
			var id = raw[(separator + 1)..];
			// RoundtripKind keeps the UTC kind, so re-formatting with "o" reproduces the stored
			// string exactly for the equality half of the cursor predicate.
			if (!DateTime.TryParse(
				ts,
				System.Globalization.CultureInfo.InvariantCulture,
				System.Globalization.DateTimeStyles.RoundtripKind,
				out var parsed))
			{
				return (null, null);
			}

			return (parsed, id);
		}
		catch (FormatException)
		{
			return (null, null);
		}
	}

	/// <summary>
	/// Replaces the whole history: all existing rows are deleted, then each message is inserted
	/// with turn_index equal to its list position (0 to n-1). An empty list clears the history. If
	/// an insert or cancellation throws before the commit, disposing the uncommitted transaction
	/// rolls back, leaving the previous history intact.
	/// </summary>
	public async Task SaveMessagesAsync(string session_id, IReadOnlyList<ChatMessage> messages, CancellationToken ct)
	{
		await using var connection = CreateConnection();
		await using var transaction = connection.BeginTransaction();

		await using var delete_cmd = connection.CreateCommand();
		delete_cmd.CommandText = "DELETE FROM messages WHERE session_id = $id";
		delete_cmd.Parameters.AddWithValue("$id", session_id);
		await delete_cmd.ExecuteNonQueryAsync(ct);

		// One timestamp is shared by every row in the batch.
		var now = DateTime.UtcNow;
		for (var i = 0; i < messages.Count; i++)
		{
			var json = SerializeMessage(messages[i]);
			await using var insert_cmd = connection.CreateCommand();
			insert_cmd.CommandText = """
				INSERT INTO messages (session_id, turn_index, content_json, created_at)
				VALUES ($session_id, $turn, $json, $created)
				""";
			insert_cmd.Parameters.AddWithValue("$session_id", session_id);
			insert_cmd.Parameters.AddWithValue("$turn", i);
			insert_cmd.Parameters.AddWithValue("$json", json);
			insert_cmd.Parameters.AddWithValue("$created", now.ToString("o"));
			await insert_cmd.ExecuteNonQueryAsync(ct);
		}

		await transaction.CommitAsync(ct);
	}

	public async Task<IReadOnlyList<ChatMessage>> LoadMessagesAsync(string session_id, CancellationToken ct)
	{
		await using var connection = CreateConnection();
		await using var cmd = connection.CreateCommand();
		// Rows whose JSON cannot be parsed are skipped. The returned list can therefore be shorter
		// than what is stored, and list positions may no longer match turn_index.
		cmd.CommandText = "SELECT content_json FROM messages WHERE session_id = $id ORDER BY turn_index";
		cmd.Parameters.AddWithValue("$id", session_id);

		var messages = new List<ChatMessage>();
		await using var reader = await cmd.ExecuteReaderAsync(ct);
		while (await reader.ReadAsync(ct))
		{
			var json = reader.GetString(0);
			var message = DeserializeMessage(json);
			if (message is not null)
			{
				messages.Add(message);
			}
		}

		return messages;
	}

	/// <summary>
	/// Adds the deltas to the stored totals rather than overwriting them. For example, totals of
	/// 0.5 USD and 100 input tokens with a call of 0.25 and 40 become 0.75 and 140. An unknown id
	/// updates no row and raises no error.
	/// </summary>
	public async Task UpdateCostAsync(string session_id, double cost_usd, int input_tokens, int output_tokens, CancellationToken ct)
	{
		await using var connection = CreateConnection();
		await using var cmd = connection.CreateCommand();
		cmd.CommandText = """
			UPDATE sessions
			SET total_cost_usd = total_cost_usd + $cost,
			    total_input_tokens = total_input_tokens + $input,
			    total_output_tokens = total_output_tokens + $output,
			    last_active_at = $active
			WHERE id = $id
			""";
		cmd.Parameters.AddWithValue("$id", session_id);
		cmd.Parameters.AddWithValue("$cost", cost_usd);
		cmd.Parameters.AddWithValue("$input", input_tokens);
		cmd.Parameters.AddWithValue("$output", output_tokens);
		cmd.Parameters.AddWithValue("$active", DateTime.UtcNow.ToString("o"));
		await cmd.ExecuteNonQueryAsync(ct);
	}

	/// <summary>
	/// Refreshes only last_active_at, which moves the session to the front of listings and
	/// most-recent lookups.
	/// </summary>
	public async Task TouchSessionAsync(string session_id, CancellationToken ct)
	{
		await using var connection = CreateConnection();
		await using var cmd = connection.CreateCommand();
		cmd.CommandText = "UPDATE sessions SET last_active_at = $active WHERE id = $id";
		cmd.Parameters.AddWithValue("$id", session_id);
		cmd.Parameters.AddWithValue("$active", DateTime.UtcNow.ToString("o"));
		await cmd.ExecuteNonQueryAsync(ct);
	}

	/// <summary>
	/// Also refreshes last_active_at; the title is replaced, not appended.
	/// </summary>
	public async Task UpdateTitleAsync(string session_id, string title, CancellationToken ct)
	{
		await using var connection = CreateConnection();
		await using var cmd = connection.CreateCommand();
		cmd.CommandText = "UPDATE sessions SET title = $title, last_active_at = $active WHERE id = $id";
		cmd.Parameters.AddWithValue("$id", session_id);
		cmd.Parameters.AddWithValue("$title", title);
		cmd.Parameters.AddWithValue("$active", DateTime.UtcNow.ToString("o"));
		await cmd.ExecuteNonQueryAsync(ct);
	}

	/// <summary>
	/// Also refreshes last_active_at.
	/// </summary>
	public async Task UpdatePermissionModeAsync(string session_id, string permission_mode, CancellationToken ct)
	{
		await using var connection = CreateConnection();
		await using var cmd = connection.CreateCommand();
		cmd.CommandText = "UPDATE sessions SET permission_mode = $mode, last_active_at = $active WHERE id = $id";
		cmd.Parameters.AddWithValue("$id", session_id);
		cmd.Parameters.AddWithValue("$mode", permission_mode);
		cmd.Parameters.AddWithValue("$active", DateTime.UtcNow.ToString("o"));
		await cmd.ExecuteNonQueryAsync(ct);
	}

	/// <summary>
	/// Deletes messages before the session row, in one transaction, so no message is left
	/// referencing a removed session. A failure part-way rolls back both deletes.
	/// </summary>
	public async Task DeleteSessionAsync(string session_id, CancellationToken ct)
	{
		await using var connection = CreateConnection();
		await using var transaction = connection.BeginTransaction();
		await using var delete_msg_cmd = connection.CreateCommand();
		delete_msg_cmd.CommandText = "DELETE FROM messages WHERE session_id = $id";
		delete_msg_cmd.Parameters.AddWithValue("$id", session_id);
		await delete_msg_cmd.ExecuteNonQueryAsync(ct);

		await using var delete_sess_cmd = connection.CreateCommand();
		delete_sess_cmd.CommandText = "DELETE FROM sessions WHERE id = $id";
		delete_sess_cmd.Parameters.AddWithValue("$id", session_id);
		await delete_sess_cmd.ExecuteNonQueryAsync(ct);

		await transaction.CommitAsync(ct);
	}

	public async Task UpdateModelAsync(string session_id, string? model_id, CancellationToken ct)
	{
		await using var connection = CreateConnection();
		await using var cmd = connection.CreateCommand();
		cmd.CommandText = "UPDATE sessions SET model = $model, last_active_at = $active WHERE id = $id";
		cmd.Parameters.AddWithValue("$id", session_id);
		// A null model is written as an empty string because the column is NOT NULL.
		cmd.Parameters.AddWithValue("$model", model_id ?? "");
		cmd.Parameters.AddWithValue("$active", DateTime.UtcNow.ToString("o"));
		await cmd.ExecuteNonQueryAsync(ct);
	}

	private static SessionRecord ReadSession(SqliteDataReader reader)
	{
		// Columns are looked up by name, so the position of permission_mode in SELECT * does not
		// matter. This holds whether the column came from the CREATE or from a later ALTER.
		var permission_mode_ordinal = reader.GetOrdinal("permission_mode");
		var permission_mode = reader.IsDBNull(permission_mode_ordinal) ? null : reader.GetString(permission_mode_ordinal);
		return new SessionRecord(
			Id: reader.GetString(reader.GetOrdinal("id")),
			WorkingDirectory: reader.GetString(reader.GetOrdinal("working_directory")),
			Model: reader.GetString(reader.GetOrdinal("model")),
			Title: reader.IsDBNull(reader.GetOrdinal("title")) ? null : reader.GetString(reader.GetOrdinal("title")),
			CreatedAt: ParseDateTimeSafe(reader.GetString(reader.GetOrdinal("created_at"))),
			LastActiveAt: ParseDateTimeSafe(reader.GetString(reader.GetOrdinal("last_active_at"))),
			TotalCostUsd: reader.GetDouble(reader.GetOrdinal("total_cost_usd")),
			TotalInputTokens: reader.GetInt32(reader.GetOrdinal("total_input_tokens")),
			TotalOutputTokens: reader.GetInt32(reader.GetOrdinal("total_output_tokens")),
			PermissionMode: permission_mode);
	}

	/// <summary>
	/// Anything that is not an exact "o" string falls back to the current time rather than
	/// throwing, so one bad timestamp does not break reading the whole row.
	/// </summary>
	private static DateTime ParseDateTimeSafe(string value)
	{
		if (DateTime.TryParseExact(value, "o", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var result))
		{
			return result;
		}

		return DateTime.UtcNow;
	}

	/// <summary>
	/// Each content item becomes an object tagged with a type. Function results are stored through
	/// ToString, so they load back as strings. Unrecognised content is stored as text under
	/// "unknown", which has no case in DeserializeMessage and is therefore dropped on load.
	/// </summary>
	private static string SerializeMessage(ChatMessage message)
	{
		var contents = message.Contents.Select(c => c switch
		{
			TextContent { Text: var text } => (object)new { type = "text", text },
			FunctionCallContent fc => new { type = "function_call", name = fc.Name, call_id = fc.CallId, arguments = fc.Arguments },
			FunctionResultContent fr => new { type = "function_result", call_id = fr.CallId, result = fr.Result?.ToString() },
			DataContent dc => new { type = "data", media_type = dc.MediaType, data = Convert.ToBase64String(dc.Data.Span) },
			_ => new { type = "unknown", text = c.ToString() },
		}).ToList();

		return JsonSerializer.Serialize(new { role = message.Role.Value, contents });
	}

	/// <summary>
	/// An instance method only because it logs through the instance logger.
	/// </summary>
	private ChatMessage? DeserializeMessage(string json)
	{
		// JsonException covers malformed text. InvalidOperationException covers elements of the
		// wrong kind, such as contents not being an array or GetString called on a number. Either
		// way the whole message becomes null and a warning is logged.
		try
		{
			using var doc = JsonDocument.Parse(json);
			var root = doc.RootElement;
			// A missing or null role, or any value not matched below, becomes User.
			var role_string = root.TryGetProperty("role", out var role_elem) ? role_elem.GetString() ?? "user" : "user";
			var role = role_string switch
			{
				"system" => ChatRole.System,
				"assistant" => ChatRole.Assistant,
				"tool" => ChatRole.Tool,
				_ => ChatRole.User,
			};

			var contents = new List<AIContent>();
			if (root.TryGetProperty("contents", out var contents_array))
			{
				foreach (var item in contents_array.EnumerateArray())
				{
					// A missing type is treated as "text"; types with no case below are skipped
					// silently.
					var type = item.TryGetProperty("type", out var t) ? t.GetString() ?? "text" : "text";
					switch (type)
					{
						case "text":
							var text = item.TryGetProperty("text", out var text_value) ? text_value.GetString() : null;
							if (text is not null) contents.Add(new TextContent(text));
							break;
						case "function_call":
							var fc_name = item.TryGetProperty("name", out var fn) ? fn.GetString() : null;
							var fc_call_id = item.TryGetProperty("call_id", out var cid) ? cid.GetString() : null;
							IDictionary<string, object?>? fc_args = null;
							if (item.TryGetProperty("arguments", out var arguments_element) && arguments_element.ValueKind == JsonValueKind.Object)
							{
								fc_args = new Dictionary<string, object?>();
								foreach (var arg_property in arguments_element.EnumerateObject())
								{
									// Clone is needed because the JsonDocument is disposed when
									// this method returns, and a plain JsonElement would point
									// into it. Numbers, objects and arrays are kept as cloned
									// elements rather than converted.
									fc_args[arg_property.Name] = arg_property.Value.ValueKind switch
									{
										JsonValueKind.String => (object?)arg_property.Value.GetString(),
										JsonValueKind.Number => arg_property.Value.Clone(),
										JsonValueKind.True => true,
										JsonValueKind.False => false,
										JsonValueKind.Null => null,
										_ => arg_property.Value.Clone(),
									};
								}
							}

							// Calls without a name are dropped; a missing call id becomes an empty
							// string.
							if (fc_name is not null)
							{
								contents.Add(new FunctionCallContent(fc_call_id ?? "", fc_name, fc_args));
							}
							break;
						case "function_result":
							var fr_call_id = item.TryGetProperty("call_id", out var fr_cid) ? fr_cid.GetString() : null;
							var fr_result = item.TryGetProperty("result", out var res) ? res.GetString() : null;
							// A result is always added, even when the call id or result value is
							// missing.
							contents.Add(new FunctionResultContent(fr_call_id ?? "", fr_result));
							break;
						case "data":
							var mt = item.TryGetProperty("media_type", out var mt_elem) ? mt_elem.GetString() : null;
							var dt = item.TryGetProperty("data", out var dt_elem) ? dt_elem.GetString() : null;
							if (mt is not null && dt is not null)
							{
								try
								{
									// Invalid base64 drops only this item; the rest of the message
									// is kept.
									contents.Add(new DataContent(Convert.FromBase64String(dt), mt));
								}
								catch (FormatException)
								{
								}
							}
							break;
					}
				}
			}

			return new ChatMessage(role, contents);
		}
		catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
		{
			_logger?.LogWarning(ex, "Failed to deserialize session message");
			return null;
		}
	}

	/// <summary>
	/// Nothing to release, since each operation opens and disposes its own connection.
	/// </summary>
	public void Dispose()
	{
	}
}
