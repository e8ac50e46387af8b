/*
 * Runs whisper-cli on a WAV file and returns its speech as one line of text. The model is located
 * through a fixed list of folders before the run. A nonzero exit becomes a VoiceException carrying
 * the last stderr line. Output is stripped of any bracketed time ranges, and runs of whitespace
 * are collapsed.
 */
using System.Text.RegularExpressions;

using CyvaZa.Core.Config;

namespace CyvaZa.Voice.Stt;

internal sealed partial class WhisperTranscriber
{
    /// <summary>
    /// Searched in this order, so the setup's own models folder wins over the Homebrew and shared
    /// locations.
    /// </summary>
    private static readonly string[] ModelSearchPaths =
    [
        ConfigPaths.WhisperModelsDir,
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "whisper-cpp"),
        "/opt/homebrew/share/whisper.cpp/models",
        "/usr/local/share/whisper-cpp/models"
    ];

    internal async Task<string> TranscribeAsync(string wav_path, string model_name, int timeout_ms, CancellationToken ct)
    {
        var binary = ProcessHelper.ResolveBinary("whisper-cli");
        ProcessHelper.EnsureVoiceToolsInstalled("whisper-cli");
        var model_path = ResolveModelPath(model_name);
        var result = await ProcessHelper.RunBufferedAsync(binary, ["-m", model_path, "-f", wav_path, "-np", "-nt"], timeout_ms, ct);
        if (result.ExitCode != 0)
        {
            var stderr = result.StandardError.Trim();
            // With empty stderr the message falls back to a fixed text.
            var last_line = stderr.Length > 0 ? stderr.Split('\n')[^1] : "Unknown transcription error";
            throw new VoiceException("Whisper transcription failed: " + last_line);
        }

        var raw_transcript = result.StandardOutput.Trim();
        // "[00:00:00.000 --> 00:00:02.500]  Hi\nthere" becomes "Hi\nthere", then "Hi there".
        var transcript = TimestampPattern().Replace(raw_transcript, "").Trim();
        transcript = ExcessWhitespace().Replace(transcript, " ");
        if (string.IsNullOrWhiteSpace(transcript))
            throw new VoiceException("Transcription produced empty output.");
        return transcript;
    }

    private static string ResolveModelPath(string model_name)
    {
        // A rooted path that does not exist still goes through the loop, where Path.Combine
        // returns it unchanged each time, so it ends in the not-found error.
        if (Path.IsPathRooted(model_name) && File.Exists(model_name))
            return model_name;
        foreach (var search_dir in ModelSearchPaths)
        {
            var candidate = Path.Combine(search_dir, model_name);
            if (File.Exists(candidate))
                return candidate;
        }
        var searched = string.Join("\n", ModelSearchPaths.Select(p => "  " + p + "/" + model_name));
        throw new VoiceException($"Whisper model '{model_name}' not found. Searched:\n{searched}\n\nRun: cyvaza --setup-voice");
    }

    [GeneratedRegex(@"\[[\d:.]+\s*-->\s*[\d:.]+\]\s*")]
    private static partial Regex TimestampPattern();

    [GeneratedRegex(@"\s+")]
    private static partial Regex ExcessWhitespace();
}
