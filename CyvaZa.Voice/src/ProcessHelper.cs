using CliWrap;
using CliWrap.Buffered;
using CyvaZa.Core.Config;

namespace CyvaZa.Voice;

internal static class ProcessHelper
{
    /// <summary>
    /// Tools installed by --setup-voice win over system ones, then the usual install folders
    /// (which a GUI-launched process may miss from PATH), then PATH. The bare name comes back when
    /// nothing is found, which callers use as the "not found" signal.
    /// </summary>
    internal static string ResolveBinary(string name)
    {
        string[] names = OperatingSystem.IsWindows() ? [name + ".exe", name] : [name];
        IEnumerable<string> dirs = [
            ConfigPaths.VoiceBinDir, "/usr/local/bin", "/usr/bin", "/opt/homebrew/bin",
            .. (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)];

        foreach (var dir in dirs)
            foreach (var candidate_name in names)
            {
                var candidate = Path.Combine(dir, candidate_name);
                if (File.Exists(candidate))
                    return candidate;
            }
        return name;
    }

    internal static void EnsureVoiceToolsInstalled(string name)
    {
        if (ResolveBinary(name) == name)
            throw new VoiceException($"'{name}' not found. Run: cyvaza --setup-voice");
    }

    /// <summary>
    /// Runs to completion without failing on a non-zero exit, since callers judge the exit code
    /// themselves; running past timeout_ms is reported as a VoiceException so it is not mistaken
    /// for the caller's own cancellation.
    /// </summary>
    internal static async Task<BufferedCommandResult> RunBufferedAsync(string exe, IEnumerable<string> args, int timeout_ms, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout_ms);
        try
        {
            return await Cli.Wrap(exe)
                .WithArguments(args)
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync(cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new VoiceException($"{Path.GetFileName(exe)} timed out after {timeout_ms} ms");
        }
    }
}
