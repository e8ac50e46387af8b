/*
 * Installs and checks the external tools and model files that voice input and output depend on.
 * RunAsync creates the install directories, detects the OS and CPU, then runs each installer in a
 * fixed order. Each installer writes tagged progress lines to the given console and reports
 * failure by returning false rather than throwing. Installers skip their work when the binary
 * already resolves or the model file exists, so a repeat run only fetches what is missing. Every
 * download goes through the shared HttpClient and DownloadFileAsync, and a final pass runs each
 * binary once to print its first output line.
 */
namespace CyvaZa.Voice.Setup;

using System.Runtime.InteropServices;

using CliWrap;
using CliWrap.Buffered;

using CyvaZa.Core.Config;

public static class VoiceSetup
{
    /// <summary>
    /// One static client is reused by every call to DownloadFileAsync; its timeout is ten minutes.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Used both in the release download URL and in the names of the temporary archive and extract
    /// folder.
    /// </summary>
    const string WhisperVersion = "v1.8.4";
    const string DefaultWhisperModel = "ggml-large-v3-turbo-q5_0.bin";
    const string DefaultPiperVoice = "en_GB-cori-high.onnx";
    const string DefaultPiperVoiceJson = "en_GB-cori-high.onnx.json";
    const string GermanPiperVoice = "de_DE-thorsten-high.onnx";
    const string GermanPiperVoiceJson = "de_DE-thorsten-high.onnx.json";

    /// <summary>
    /// The VAD model is saved under this name in the VAD models directory, and its existence is
    /// what the skip check looks for.
    /// </summary>
    const string SileroVadModel = "silero_vad.onnx";
    const string SileroVadUrl = "https://github.com/snakers4/silero-vad/raw/master/src/silero_vad/data/silero_vad.onnx";

    /// <summary>
    /// True when every tool and model is in place; the caller turns it into the exit code.
    /// </summary>
    public static async Task<bool> RunAsync(TextWriter console, CancellationToken ct)
    {
        // All four directories are created before any installer runs, so downloads and Homebrew
        // symlinks always have an existing target folder; CreateDirectory does nothing when the
        // folder is already there.
        var bin_dir = ConfigPaths.VoiceBinDir;
        var whisper_models_dir = ConfigPaths.WhisperModelsDir;
        var piper_models_dir = ConfigPaths.PiperModelsDir;
        var vad_models_dir = ConfigPaths.VadModelsDir;

        Directory.CreateDirectory(bin_dir);
        Directory.CreateDirectory(whisper_models_dir);
        Directory.CreateDirectory(piper_models_dir);
        Directory.CreateDirectory(vad_models_dir);

        // DetectPlatform throws VoiceException on an unsupported OS or CPU, and nothing here
        // catches it, so the exception leaves RunAsync before anything is installed.
        var (os, arch) = DetectPlatform();
        console.WriteLine($"Platform: {os}/{arch}");
        console.WriteLine($"Install dir: {ConfigPaths.VoiceDir}");
        console.WriteLine();

        // Steps run one after another, and a failed step does not stop the later ones, so a single
        // run reports on every component.
        var sox_ok = await InstallSoxAsync(console, bin_dir, os, ct);
        var whisper_ok = await InstallWhisperAsync(console, bin_dir, os, arch, ct);
        var piper_ok = await InstallPiperAsync(console, bin_dir, os, arch, ct);
        var model_ok = await DownloadWhisperModelAsync(console, whisper_models_dir, ct);
        var voice_ok = await DownloadPiperVoiceAsync(console, piper_models_dir, ct);
        // The German voice's result is discarded, so a failed German download never makes the run
        // report failure.
        await DownloadGermanPiperVoiceAsync(console, piper_models_dir, ct);
        var vad_ok = await DownloadSileroVadModelAsync(console, vad_models_dir, ct);

        console.WriteLine();
        console.WriteLine("Verifying installations...");
        // Verification only prints; its findings do not feed into the return value.
        await VerifyAsync(console);

        console.WriteLine();
        // All six tracked flags must be true; for example, a missing sox on Linux alone makes the
        // whole run return false.
        if (sox_ok && whisper_ok && piper_ok && model_ok && voice_ok && vad_ok)
        {
            console.WriteLine("Voice setup complete. Use Ctrl+Y (/voice) to dictate and Ctrl+S (/tts) to hear answers.");
            return true;
        }

        console.WriteLine("Some components could not be installed. See messages above for details.");
        console.WriteLine("Re-run --setup-voice after installing missing dependencies.");
        return false;
    }

    /// <summary>
    /// Maps the runtime platform to the lowercase names the installers branch on; an Apple Silicon
    /// Mac gives ("macos", "arm64"), while 32-bit or any other architecture throws.
    /// </summary>
    static (string os, string arch) DetectPlatform()
    {
        var os = RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? "macos"
            : RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                ? "linux"
                : RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? "windows"
                    : throw new VoiceException("Unsupported operating system.");

        var arch = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            _ => throw new VoiceException($"Unsupported architecture: {RuntimeInformation.OSArchitecture}")
        };

        return (os, arch);
    }

    static async Task<bool> InstallSoxAsync(TextWriter console, string bin_dir, string os, CancellationToken ct)
    {
        // A file in bin_dir under the OS-specific name counts as installed, and so does a
        // ResolveBinary result other than the bare name.
        var sox_name = os == "windows" ? "sox.exe" : "sox";
        // A system sox (the package manager's, which the message below asks for) counts too
        if (File.Exists(Path.Combine(bin_dir, sox_name)) || ProcessHelper.ResolveBinary("sox") != "sox")
        {
            console.WriteLine("[sox] Already installed, skipping.");
            return true;
        }

        // On macOS an existing Homebrew install is linked into bin_dir; nothing is installed
        // automatically.
        if (os == "macos")
            return await TryLinkFromHomebrewAsync(console, bin_dir, "sox", ct);

        // Linux and Windows only get printed instructions and a false result, so the run ends
        // reporting incomplete until the user installs sox and runs setup again.
        console.WriteLine("[sox] Install sox via your system package manager:");
        if (os == "linux")
        {
            console.WriteLine("  Ubuntu/Debian: sudo apt install sox libsox-fmt-all");
            console.WriteLine("  Fedora:        sudo dnf install sox");
            console.WriteLine("  Arch:          sudo pacman -S sox");
        }
        else if (os == "windows")
        {
            console.WriteLine("  winget install SoX.SoX");
        }

        return false;
    }

    /// <summary>
    /// Used for both sox and whisper-cpp. Validation is switched off so a nonzero brew exit is
    /// handled here rather than thrown by CliWrap, and any exception, such as brew not being on
    /// PATH, ends in an install hint and false.
    /// </summary>
    static async Task<bool> TryLinkFromHomebrewAsync(TextWriter console, string bin_dir, string formula, CancellationToken ct)
    {
        console.WriteLine($"[{formula}] Checking for Homebrew installation...");
        try
        {
            var list_result = await Cli.Wrap("brew")
                .WithArguments(["list", formula])
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync(ct);
            if (list_result.ExitCode != 0)
            {
                console.WriteLine($"[{formula}] Not installed via Homebrew. Install with: brew install {formula}");
                return false;
            }

            // Trimming strips the trailing newline from brew's output so the prefix can be
            // combined into a path.
            var prefix = (await Cli.Wrap("brew").WithArguments(["--prefix", formula]).WithValidation(CommandResultValidation.None).ExecuteBufferedAsync(ct))
                .StandardOutput.Trim();
            var bin = Path.Combine(prefix, "bin");

            if (!Directory.Exists(bin))
            {
                console.WriteLine($"[{formula}] Installed but no bin directory at {bin}.");
                // Only the first line of the earlier brew list output is shown, as a hint of where
                // the files went.
                console.WriteLine($"[{formula}] Files: {list_result.StandardOutput.Trim().Split('\n')[0]}...");
                return false;
            }

            // Counts only links made in this run; names already in bin_dir are left untouched, so
            // a re-run links 0 files and still returns true.
            var linked = 0;
            foreach (var file in Directory.EnumerateFiles(bin))
            {
                var name = Path.GetFileName(file);
                var dest = Path.Combine(bin_dir, name);
                if (!File.Exists(dest))
                {
                    // The entry in bin_dir is a symbolic link to the Homebrew file, not a copy.
                    File.CreateSymbolicLink(dest, file);
                    linked++;
                }
            }

            console.WriteLine($"[{formula}] Linked {linked} binaries from Homebrew: {bin}");
            return true;
        }
        catch (Exception ex)
        {
            console.WriteLine($"[{formula}] Homebrew check failed: {ex.Message}");
            console.WriteLine($"[{formula}] Install with: brew install {formula}");
            return false;
        }
    }

    /// <summary>
    /// Success depends only on whisper-stream resolving, not on a file in bin_dir. macOS links
    /// Homebrew's whisper-cpp, Linux only prints build instructions and returns false, and Windows
    /// downloads a release archive.
    /// </summary>
    static async Task<bool> InstallWhisperAsync(TextWriter console, string bin_dir, string os, string arch, CancellationToken ct)
    {
        // SttEngine runs whisper-stream, found where WhisperStreamRunner looks for it
        if (ProcessHelper.ResolveBinary("whisper-stream") != "whisper-stream")
        {
            console.WriteLine("[whisper-stream] Already installed, skipping.");
            return true;
        }

        if (os == "macos")
            return await TryLinkFromHomebrewAsync(console, bin_dir, "whisper-cpp", ct);

        if (os == "linux")
        {
            console.WriteLine("[whisper-stream] whisper.cpp does not provide pre-built Linux binaries.");
            console.WriteLine("  Install via package manager or build from source:");
            console.WriteLine("  Ubuntu/Debian: See https://github.com/ggml-org/whisper.cpp#building");
            console.WriteLine("  Or install via Homebrew for Linux: brew install whisper-cpp");
            return false;
        }

        return os == "windows" && await TryDownloadWhisperWindowsAsync(console, bin_dir, ct);
    }

    /// <summary>
    /// Downloads the release zip to the temp folder, extracts it, takes the first
    /// whisper-stream.exe found anywhere in the tree, falling back to stream.exe, and installs it
    /// under one fixed name.
    /// </summary>
    static async Task<bool> TryDownloadWhisperWindowsAsync(TextWriter console, string bin_dir, CancellationToken ct)
    {
        var asset_name = "whisper-bin-x64.zip";
        var download_url = $"https://github.com/ggml-org/whisper.cpp/releases/download/{WhisperVersion}/{asset_name}";

        console.WriteLine($"[whisper-stream] Downloading from {download_url}...");
        try
        {
            // Temp names include the release tag, so archives from different releases do not
            // overwrite each other.
            var archive_path = Path.Combine(Path.GetTempPath(), $"whisper-{WhisperVersion}.zip");
            await DownloadFileAsync(download_url, archive_path, console, ct);

            console.WriteLine("[whisper-stream] Extracting...");
            var extract_dir = Path.Combine(Path.GetTempPath(), $"whisper-{WhisperVersion}-extract");
            // A leftover extract folder is removed first because ExtractToDirectory without an
            // overwrite flag throws when a file it would write already exists.
            if (Directory.Exists(extract_dir))
                Directory.Delete(extract_dir, true);

            System.IO.Compression.ZipFile.ExtractToDirectory(archive_path, extract_dir);

            var whisper_exe = FindFileRecursive(extract_dir, "whisper-stream.exe")
                              ?? FindFileRecursive(extract_dir, "stream.exe");

            if (whisper_exe is null)
            {
                console.WriteLine("[whisper-stream] Could not find whisper binary in archive.");
                CleanupTemp(archive_path, extract_dir);
                return false;
            }

            var dest = Path.Combine(bin_dir, "whisper-stream.exe");
            // The binary is always stored as whisper-stream.exe, even when the archive held
            // stream.exe, and an older copy is overwritten.
            File.Copy(whisper_exe, dest, true);

            // Copy any required DLLs from the same directory
            var exe_dir = Path.GetDirectoryName(whisper_exe);
            if (exe_dir is not null)
            {
                // DLLs beside the executable are copied only when bin_dir lacks a file of that
                // name, so existing DLLs are kept as they are.
                foreach (var dll in Directory.EnumerateFiles(exe_dir, "*.dll"))
                {
                    var dll_dest = Path.Combine(bin_dir, Path.GetFileName(dll));
                    if (!File.Exists(dll_dest))
                        File.Copy(dll, dll_dest);
                }
            }

            CleanupTemp(archive_path, extract_dir);
            console.WriteLine($"[whisper-stream] Installed to {dest}");
            return true;
        }
        catch (Exception ex)
        {
            console.WriteLine($"[whisper-stream] Download failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// A piper binary in bin_dir or anywhere on PATH skips installation; otherwise piper-tts is
    /// installed as a uv tool.
    /// </summary>
    static async Task<bool> InstallPiperAsync(TextWriter console, string bin_dir, string os, string arch, CancellationToken ct)
    {
        var piper_name = os == "windows" ? "piper.exe" : "piper";
        if (File.Exists(Path.Combine(bin_dir, piper_name)) || PiperFoundOnPath())
        {
            console.WriteLine("[piper] Already installed, skipping.");
            return true;
        }

        return await TryInstallPiperViaUvAsync(console, ct);
    }

    /// <summary>
    /// When ResolveBinary returns the bare name, PATH is scanned by hand for both "piper" and
    /// "piper.exe" on every OS. The separator is ';' on Windows and ':' elsewhere, and an unset
    /// PATH counts as not found.
    /// </summary>
    static bool PiperFoundOnPath()
    {
        var tool = ProcessHelper.ResolveBinary("piper");
        if (tool == "piper")
        {
            // If ProcessHelper treats it as bare name (not found in dirs), check PATH
            var path_var = Environment.GetEnvironmentVariable("PATH");
            if (path_var is null) return false;
            var separator = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ';' : ':';
            foreach (var dir in path_var.Split(separator))
            {
                if (File.Exists(Path.Combine(dir, "piper"))) return true;
                if (File.Exists(Path.Combine(dir, "piper.exe"))) return true;
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// uv must be present, or installed by EnsureUvInstalledAsync, before piper can be installed;
    /// otherwise this returns false without trying.
    /// </summary>
    static async Task<bool> TryInstallPiperViaUvAsync(TextWriter console, CancellationToken ct)
    {
        if (!await EnsureUvInstalledAsync(console, ct))
        {
            console.WriteLine("[piper] Cannot install piper without uv. Install uv first, then re-run --setup-voice.");
            return false;
        }

        console.WriteLine("[piper] Installing via: uv tool install piper-tts");
        try
        {
            var result = await Cli.Wrap("uv")
                .WithArguments(["tool", "install", "piper-tts"])
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync(ct);

            if (result.ExitCode == 0)
            {
                console.WriteLine("[piper] Installed via uv.");
                return true;
            }

            // A nonzero exit whose stderr mentions "already installed" is still treated as
            // success, so re-running setup does not fail on piper.
            var stderr = result.StandardError.Trim();

            // Already installed is not an error for our purposes
            if (stderr.Contains("already installed"))
            {
                console.WriteLine("[piper] Already installed via uv.");
                return true;
            }

            console.WriteLine($"[piper] uv install failed (exit {result.ExitCode}): {stderr}");
            return false;
        }
        catch (Exception ex)
        {
            console.WriteLine($"[piper] Install failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Probes uv with --version. A nonzero exit or any exception, such as uv not being on PATH,
    /// falls through to running the official install script: PowerShell on Windows, sh elsewhere.
    /// </summary>
    static async Task<bool> EnsureUvInstalledAsync(TextWriter console, CancellationToken ct)
    {
        try
        {
            var check = await Cli.Wrap("uv")
                .WithArguments(["--version"])
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync(ct);
            if (check.ExitCode == 0) return true;
        }
        catch { }

        console.WriteLine("[uv] uv not found. Installing via: curl -LsSf https://astral.sh/uv/install.sh | sh");
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var r = await Cli.Wrap("powershell")
                    .WithArguments(["-ExecutionPolicy", "ByPass", "-c", "irm https://astral.sh/uv/install.ps1 | iex"])
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteBufferedAsync(ct);
                if (r.ExitCode == 0) { console.WriteLine("[uv] Installed."); return true; }
                console.WriteLine($"[uv] Install failed: {r.StandardError.Trim()}");
                return false;
            }
            else
            {
                // The script is fetched into a variable first, and the && means a failed fetch
                // ends sh with a nonzero exit instead of piping an empty or partial script into
                // sh.
                var r = await Cli.Wrap("sh")
                    .WithArguments(["-c", "s=$(curl -LsSf https://astral.sh/uv/install.sh) && printf '%s\\n' \"$s\" | sh"])
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteBufferedAsync(ct);
                if (r.ExitCode == 0) { console.WriteLine("[uv] Installed."); return true; }
                console.WriteLine($"[uv] Install failed: {r.StandardError.Trim()}");
                return false;
            }
        }
        catch (Exception ex)
        {
            console.WriteLine($"[uv] Auto-install failed: {ex.Message}");
            console.WriteLine("[uv] Install manually: https://docs.astral.sh/uv/getting-started/installation/");
            return false;
        }
    }

    /// <summary>
    /// Only the file's existence is checked, so a failed download deletes the partial file;
    /// otherwise the next run would skip a truncated model.
    /// </summary>
    static async Task<bool> DownloadWhisperModelAsync(TextWriter console, string models_dir, CancellationToken ct)
    {
        var model_path = Path.Combine(models_dir, DefaultWhisperModel);
        if (File.Exists(model_path))
        {
            console.WriteLine("[whisper model] ggml-large-v3-turbo-q5_0.bin already present, skipping.");
            return true;
        }

        var model_url = $"https://huggingface.co/ggerganov/whisper.cpp/resolve/main/{DefaultWhisperModel}";
        console.WriteLine("[whisper model] Downloading ggml-large-v3-turbo-q5_0.bin (~575 MB)...");
        try
        {
            await DownloadFileAsync(model_url, model_path, console, ct);
            console.WriteLine($"[whisper model] Saved to {model_path}");
            return true;
        }
        catch (Exception ex)
        {
            console.WriteLine($"[whisper model] Download failed: {ex.Message}");
            try { File.Delete(model_path); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Only the .onnx file is checked for skipping, and on failure both files are deleted, so a
    /// retry downloads the pair again.
    /// </summary>
    static async Task<bool> DownloadPiperVoiceAsync(TextWriter console, string models_dir, CancellationToken ct)
    {
        var voice_path = Path.Combine(models_dir, DefaultPiperVoice);
        var voice_json_path = Path.Combine(models_dir, DefaultPiperVoiceJson);

        if (File.Exists(voice_path))
        {
            console.WriteLine("[piper voice] en_GB-cori-high.onnx already present, skipping.");
            return true;
        }

        var base_url = "https://huggingface.co/rhasspy/piper-voices/resolve/v1.0.0/en/en_GB/cori/high";

        try
        {
            console.WriteLine("[piper voice] Downloading en_GB-cori-high.onnx...");
            await DownloadFileAsync($"{base_url}/en_GB-cori-high.onnx", voice_path, console, ct);
            console.WriteLine("[piper voice] Downloading en_GB-cori-high.onnx.json...");
            await DownloadFileAsync($"{base_url}/en_GB-cori-high.onnx.json", voice_json_path, console, ct);
            console.WriteLine($"[piper voice] Saved to {models_dir}");
            return true;
        }
        catch (Exception ex)
        {
            console.WriteLine($"[piper voice] Download failed: {ex.Message}");
            try { File.Delete(voice_path); } catch { }
            try { File.Delete(voice_json_path); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Same flow as the default voice with the German files. RunAsync ignores its result, so a
    /// failure here only prints a message.
    /// </summary>
    static async Task<bool> DownloadGermanPiperVoiceAsync(TextWriter console, string models_dir, CancellationToken ct)
    {
        var voice_path = Path.Combine(models_dir, GermanPiperVoice);
        var voice_json_path = Path.Combine(models_dir, GermanPiperVoiceJson);

        if (File.Exists(voice_path))
        {
            console.WriteLine("[piper voice] de_DE-thorsten-high.onnx already present, skipping.");
            return true;
        }

        var base_url = "https://huggingface.co/rhasspy/piper-voices/resolve/v1.0.0/de/de_DE/thorsten/high";

        try
        {
            console.WriteLine("[piper voice] Downloading de_DE-thorsten-high.onnx (German)...");
            await DownloadFileAsync($"{base_url}/de_DE-thorsten-high.onnx", voice_path, console, ct);
            console.WriteLine("[piper voice] Downloading de_DE-thorsten-high.onnx.json...");
            await DownloadFileAsync($"{base_url}/de_DE-thorsten-high.onnx.json", voice_json_path, console, ct);
            console.WriteLine($"[piper voice] German voice saved to {models_dir}");
            return true;
        }
        catch (Exception ex)
        {
            console.WriteLine($"[piper voice] German voice download failed: {ex.Message}");
            try { File.Delete(voice_path); } catch { }
            try { File.Delete(voice_json_path); } catch { }
            return false;
        }
    }

    /// <summary>
    /// A partial model is deleted on failure for the same reason as the Whisper model: the next run
    /// only checks that the file exists.
    /// </summary>
    static async Task<bool> DownloadSileroVadModelAsync(TextWriter console, string models_dir, CancellationToken ct)
    {
        var model_path = Path.Combine(models_dir, SileroVadModel);

        if (File.Exists(model_path))
        {
            console.WriteLine("[silero vad] silero_vad.onnx already present, skipping.");
            return true;
        }

        try
        {
            console.WriteLine("[silero vad] Downloading silero_vad.onnx (~2 MB)...");
            await DownloadFileAsync(SileroVadUrl, model_path, console, ct);
            console.WriteLine($"[silero vad] Saved to {model_path}");
            return true;
        }
        catch (Exception ex)
        {
            console.WriteLine($"[silero vad] Download failed: {ex.Message}");
            try { File.Delete(model_path); } catch { }
            return false;
        }
    }

    /// <summary>
    /// ResponseHeadersRead lets the body stream to disk in 81920-byte chunks instead of being
    /// buffered in memory. A non-success status throws VoiceException, which the calling installer
    /// catches and reports.
    /// </summary>
    static async Task DownloadFileAsync(string url, string destination, TextWriter console, CancellationToken ct)
    {
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
            throw new VoiceException($"HTTP {(int)response.StatusCode} from {url}");

        var total_bytes = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        // File.Create truncates an existing file, so a retry starts from empty rather than
        // appending.
        await using var dest = File.Create(destination);

        var buffer = new byte[81920];
        long downloaded = 0;
        int last_percent = -1;
        int bytes_read;
        while ((bytes_read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await dest.WriteAsync(buffer.AsMemory(0, bytes_read), ct);
            downloaded += bytes_read;

            // Progress is shown only when Content-Length is known and positive; without it the
            // download runs silently.
            if (total_bytes is > 0)
            {
                // A value is printed only when it lands exactly on a multiple of ten and differs
                // from the last one. For a 204800-byte body read in full 81920-byte chunks the
                // values are 40, 80 and 100, all printed, while a chunk ending at 45% prints
                // nothing.
                var percent = (int)(downloaded * 100 / total_bytes.Value);
                if (percent != last_percent && percent % 10 == 0)
                {
                    console.Write($"  {percent}%");
                    if (percent < 100) console.Write(" ");
                    last_percent = percent;
                }
            }
        }
        // The progress line is closed only if at least one percentage was written.
        if (last_percent >= 0) console.WriteLine();
    }

    /// <summary>
    /// Runs each of the three binaries once with a harmless flag. It takes no cancellation token,
    /// so these checks cannot be cancelled.
    /// </summary>
    static async Task VerifyAsync(TextWriter console)
    {
        await VerifyBinaryAsync(console, "sox", ["--version"]);
        await VerifyBinaryAsync(console, "whisper-stream", ["--help"]);
        await VerifyBinaryAsync(console, "piper", ["--version"]);
    }

    /// <summary>
    /// Any exception, including a binary that cannot be started, is reported as NOT FOUND. A
    /// nonzero exit still counts as OK when some output line exists, so whisper-stream --help
    /// printing usage while exiting nonzero passes.
    /// </summary>
    static async Task VerifyBinaryAsync(TextWriter console, string name, string[] args)
    {
        try
        {
            var resolved = ProcessHelper.ResolveBinary(name);
            var result = await Cli.Wrap(resolved)
                .WithArguments(args)
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync();
            var first_line = result.StandardOutput.Split('\n')[0].Trim();
            if (string.IsNullOrEmpty(first_line))
                first_line = result.StandardError.Split('\n')[0].Trim();
            if (result.ExitCode == 0 || first_line.Length > 0)
                console.WriteLine($"  [{name}] OK — {first_line}");
            else
                console.WriteLine($"  [{name}] Found but returned exit code {result.ExitCode}");
        }
        catch
        {
            console.WriteLine($"  [{name}] NOT FOUND");
        }
    }

    /// <summary>
    /// Returns the first match anywhere under directory, in whatever order the file system
    /// enumerates, or null when nothing matches.
    /// </summary>
    static string? FindFileRecursive(string directory, string filename)
    {
        foreach (var file in Directory.EnumerateFiles(directory, filename, SearchOption.AllDirectories))
            return file;
        return null;
    }

    /// <summary>
    /// Recursively recreates the source tree under destination. File.Copy without overwrite throws
    /// if a destination file already exists.
    /// </summary>
    static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
        foreach (var dir in Directory.EnumerateDirectories(source))
            CopyDirectory(dir, Path.Combine(destination, Path.GetFileName(dir)));
    }

    /// <summary>
    /// Best-effort cleanup: each delete swallows its own errors, so a locked archive does not stop
    /// the folder from being removed.
    /// </summary>
    static void CleanupTemp(string archive_path, string extract_dir)
    {
        try { File.Delete(archive_path); } catch { }
        try { Directory.Delete(extract_dir, true); } catch { }
    }
}
