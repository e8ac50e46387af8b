using System.Text.Json;
using CyvaZa.Core.Config;

namespace CyvaZa.Tui.Input;

/// <summary>
/// Up/Down prompt recall for one session. Entries live in <see cref="ConfigPaths.HistoryFilePath"/>
/// as JSON lines carrying the session id and the text, so a resumed session gets its own prompts
/// back while other sessions' lines stay in the same file untouched.
/// </summary>
public sealed class PromptHistory
{
    private readonly List<string> _entries = new();
    private string? _session_id;
    /// <summary>
    /// Index of the entry on show, or -1 while the user is not walking the history.
    /// </summary>
    private int _index = -1;
    /// <summary>
    /// The unsent text that was in the editor when the walk began, handed back when Next steps
    /// past the newest entry.
    /// </summary>
    private string? _draft;

    /// <summary>
    /// Setting it reloads the entries of that session from the file.
    /// </summary>
    public string? SessionId
    {
        get => _session_id;
        set
        {
            _session_id = value;
            _entries.Clear();
            Reset();
            if (value is not null)
                Load(value);
        }
    }

    /// <summary>Ends a walk, so the next Previous starts again from the newest entry.</summary>
    public void Reset()
    {
        _index = -1;
        _draft = null;
    }

    /// <summary>
    /// Records a sent prompt in memory and in the file. A repeat of the newest entry is not stored
    /// twice, and a failed write leaves the entry in memory for this run only.
    /// </summary>
    public void Add(string text)
    {
        Reset();
        if (string.IsNullOrWhiteSpace(text)) return;
        if (_entries.Count > 0 && _entries[^1] == text) return;
        _entries.Add(text);
        if (_session_id is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPaths.HistoryFilePath)!);
            string line = JsonSerializer.Serialize(new { session_id = _session_id, text });
            File.AppendAllText(ConfigPaths.HistoryFilePath, line + "\n");
        }
        catch (Exception) { /* history is best-effort */ }
    }

    /// <summary>
    /// Steps to the next older entry, keeping <paramref name="current_text"/> as the draft when the
    /// walk begins. Null when there is nothing older.
    /// </summary>
    public string? Previous(string current_text)
    {
        if (_entries.Count == 0) return null;
        if (_index == -1)
        {
            _draft = current_text;
            _index = _entries.Count - 1;
            return _entries[_index];
        }
        if (_index == 0) return null;
        _index--;
        return _entries[_index];
    }

    /// <summary>
    /// Steps to the next newer entry; past the newest it ends the walk and returns the draft. Null
    /// when no walk is in progress.
    /// </summary>
    public string? Next()
    {
        if (_index == -1) return null;
        if (_index < _entries.Count - 1)
        {
            _index++;
            return _entries[_index];
        }
        string draft = _draft ?? string.Empty;
        Reset();
        return draft;
    }

    private void Load(string session_id)
    {
        try
        {
            if (!File.Exists(ConfigPaths.HistoryFilePath)) return;
            foreach (string line in File.ReadLines(ConfigPaths.HistoryFilePath))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(line);
                    JsonElement root = doc.RootElement;
                    if (root.ValueKind == JsonValueKind.Object
                        && root.TryGetProperty("session_id", out JsonElement sid) && sid.GetString() == session_id
                        && root.TryGetProperty("text", out JsonElement text) && text.GetString() is string value)
                        _entries.Add(value);
                }
                catch (Exception) { /* a damaged line is skipped */ }
            }
        }
        catch (Exception) { /* an unreadable file leaves the history empty */ }
    }
}
