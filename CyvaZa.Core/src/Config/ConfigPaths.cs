using System.IO;

namespace CyvaZa.Core.Config;

/// <summary>
/// Well-known filesystem paths for CyvaZa configuration and session storage.
/// User-level paths are computed from Environment.GetFolderPath rather than hardcoded.
/// </summary>
public static class ConfigPaths
{
    /// <summary>User-level config directory: %USERPROFILE%\.cyvaza</summary>
    public static string UserConfigDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cyvaza");

    /// <summary>Global user config file: %USERPROFILE%\.cyvaza\config.json</summary>
    public static string UserConfigFile => Path.Combine(UserConfigDir, "config.json");

    /// <summary>SQLite database for session persistence</summary>
    public static string SessionDbPath => Path.Combine(UserConfigDir, "sessions.db");

    /// <summary>Input history file used for recall and searchable prompt workflow.</summary>
    public static string HistoryFilePath => Path.Combine(UserConfigDir, "history.jsonl");

    /// <summary>Debug log directory for diagnostics</summary>
    public static string LogDir => Path.Combine(UserConfigDir, "logs");

    /// <summary>Per-run structured logs root directory.</summary>
    public static string RunsLogDir => Path.Combine(LogDir, "runs");

    /// <summary>
    /// Per-project config directory: {working_dir}/.cyvaza
    /// </summary>
    public static string ProjectConfigDir(string working_directory) =>
        Path.Combine(working_directory, ".cyvaza");

    /// <summary>Project-level config file (committed, no secrets): .cyvaza/config.json</summary>
    public static string ProjectConfigFile(string working_directory) =>
        Path.Combine(ProjectConfigDir(working_directory), "config.json");

    /// <summary>
    /// Local-only project config file (gitignored): .cyvaza/config.local.json
    /// Used for developer-specific overrides that must not be committed.
    /// </summary>
    public static string LocalConfigFile(string working_directory) =>
        Path.Combine(ProjectConfigDir(working_directory), "config.local.json");

    /// <summary>Per-project agents directory: .cyvaza/agents/</summary>
    public static string AgentsDir(string working_directory) =>
        Path.Combine(ProjectConfigDir(working_directory), "agents");

    /// <summary>User-level agents directory: ~/.cyvaza/agents/</summary>
    public static string UserAgentsDir => Path.Combine(UserConfigDir, "agents");

    /// <summary>Voice subsystem directory: %USERPROFILE%\.cyvaza\voice</summary>
    public static string VoiceDir => Path.Combine(UserConfigDir, "voice");

    /// <summary>
    /// Every voice path below is built from VoiceDir, so each read recomputes it from the user
    /// profile, and moving VoiceDir moves all of them.
    /// </summary>
    public static string VoiceBinDir => Path.Combine(VoiceDir, "bin");
    /// <summary>
    /// Parent of the whisper, piper and vad model folders, so renaming it changes all three.
    /// </summary>
    public static string VoiceModelsDir => Path.Combine(VoiceDir, "models");
    /// <summary>
    /// These three model folders are siblings. Nothing here creates them; each property only builds
    /// a path.
    /// </summary>
    public static string WhisperModelsDir => Path.Combine(VoiceModelsDir, "whisper");
    public static string PiperModelsDir => Path.Combine(VoiceModelsDir, "piper");
    public static string VadModelsDir => Path.Combine(VoiceModelsDir, "vad");

    /// <summary>Unix domain socket for voice IPC.</summary>
    public static string VoiceSocketPath => Path.Combine(UserConfigDir, "voice.sock");

    /// <summary>PID file for the voice sidecar process.</summary>
    public static string VoicePidPath => Path.Combine(UserConfigDir, "voice.pid");

    /// <summary>
    /// The socket and PID file sit directly in UserConfigDir, but the voice log goes under
    /// VoiceDir. It is therefore outside LogDir and RunsLogDir.
    /// </summary>
    public static string VoiceLogPath => Path.Combine(VoiceDir, "voice.log");
}
