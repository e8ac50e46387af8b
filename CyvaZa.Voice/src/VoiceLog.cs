using CyvaZa.Core.Config;

namespace CyvaZa.Voice;

/// <summary>
/// Diagnostic log of the local voice path in ConfigPaths.VoiceLogPath. Logging must never break
/// recording or playback, so every failure to write is swallowed; a lock keeps lines from the
/// reader thread, the engines and the UI from interleaving.
/// </summary>
public static class VoiceLog
{
    private static readonly object _lock = new();

    public static void Write(string tag, string message)
    {
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPaths.VoiceLogPath)!);
                File.AppendAllText(ConfigPaths.VoiceLogPath, $"{DateTime.Now:HH:mm:ss.fff} [{tag}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }

    /// <summary>Starts the log afresh, so it holds only the current session.</summary>
    public static void Clear()
    {
        try
        {
            lock (_lock) { File.Delete(ConfigPaths.VoiceLogPath); }
        }
        catch
        {
        }
    }
}
