using CliWrap;
using Microsoft.Extensions.Logging;

namespace CyvaZa.Tui.Clipboard;

/// <summary>
/// A clipboard image read from the OS clipboard. Bytes are the raw image
/// data (typically PNG); <see cref="MediaType"/> is the MIME type for the
/// <see cref="Microsoft.Extensions.AI.DataContent"/> wrap-up.
/// </summary>
public sealed record ClipboardImage(byte[] Bytes, string MediaType);

/// <summary>
/// Reads image data from the OS clipboard. Bound per-OS by
/// <see cref="ClipboardImageReaderFactory"/>.
/// </summary>
public interface IClipboardImageReader
{
    /// <summary>
    /// Try to read image data from the OS clipboard. Returns
    /// <c>null</c> when the clipboard is empty or contains no image.
    /// Implementations never throw for "no image available" — that
    /// is the normal idle state pressed on every Ctrl+V when there is
    /// nothing to paste.
    /// </summary>
    /// <param name="cancellation_token">
    /// Cancellation propagates to subprocess kill on Linux.
    /// </param>
    Task<ClipboardImage?> TryReadImageAsync(CancellationToken cancellation_token);
}

/// <summary>
/// Per-OS reader factory. Branches on
/// <see cref="System.OperatingSystem.IsMacOS"/>,
/// <see cref="System.OperatingSystem.IsWindows"/>, and
/// <see cref="System.OperatingSystem.IsLinux"/>; on Linux also branches
/// on the <c>WAYLAND_DISPLAY</c> env var to choose between the Wayland
/// (<c>wl-paste</c>) and X11 (<c>xclip</c>) reader paths. Falls back to
/// a no-op reader on other platforms.
/// </summary>
public static class ClipboardImageReaderFactory
{
    /// <param name="logger_factory">
    /// Optional logger factory. Readers fall back to a no-op logger when
    /// <c>null</c> so tests do not need to wire one.
    /// </param>
    public static IClipboardImageReader Create(ILoggerFactory? logger_factory = null)
    {
        // The logger stays null when no factory is given, and every reader guards its log calls
        // with ?.
        var logger = logger_factory?.CreateLogger("ClipboardImageReader");

        if (OperatingSystem.IsMacOS())
            return new MacosClipboardImageReader(logger);
        if (OperatingSystem.IsWindows())
            return new WindowsClipboardImageReader(logger);
        if (OperatingSystem.IsLinux())
        {
            // Branch on WAYLAND_DISPLAY (set by the Wayland compositor at
            // session start) vs DISPLAY (X11). On modern distros both can
            // be set under XWayland; WAYLAND_DISPLAY wins because it
            // means the user is on a native Wayland session and can talk
            // to wl-paste directly.
            var wayland_display = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY");
            // An empty WAYLAND_DISPLAY is treated as unset, which selects the X11 reader.
            if (!string.IsNullOrEmpty(wayland_display))
                return new LinuxWaylandClipboardImageReader(logger);
            return new LinuxX11ClipboardImageReader(logger);
        }

        return new UnsupportedClipboardImageReader(logger);
    }
}

/// <summary>
/// Fallback reader for platforms the per-OS bindings can't reach
/// (FreeBSD, illumos, …). Always returns <c>null</c> with a debug log.
/// </summary>
internal sealed class UnsupportedClipboardImageReader(ILogger? _logger) : IClipboardImageReader
{
    public Task<ClipboardImage?> TryReadImageAsync(CancellationToken cancellation_token)
    {
        _logger?.LogDebug("Clipboard image reading is not supported on this platform.");
        return Task.FromResult<ClipboardImage?>(null);
    }
}

/// <summary>
/// Linux Wayland reader. Shells out to <c>wl-paste --type image/png</c>.
/// PNG bytes come back raw on stdout, no base64 round-trip.
/// </summary>
internal sealed class LinuxWaylandClipboardImageReader(ILogger? _logger) : IClipboardImageReader
{
    public async Task<ClipboardImage?> TryReadImageAsync(CancellationToken cancellation_token)
    {
        try
        {
            // The 5-second cap keeps a hung clipboard tool from blocking Ctrl+V. The linked token
            // fires on either user cancellation or timeout, and cancelling kills the process.
            using var timeout_cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var linked_cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation_token, timeout_cts.Token);
            using var stdout = new MemoryStream();

            // With validation off, a non-zero exit does not throw and is treated below as "no
            // image".
            var result = await Cli.Wrap("wl-paste")
                .WithArguments(["--type", "image/png"])
                .WithValidation(CommandResultValidation.None)
                .WithStandardOutputPipe(PipeTarget.ToStream(stdout))
                .ExecuteAsync(linked_cts.Token);

            // A non-zero exit or empty output means the clipboard has no
            // matching image — the normal idle state for Ctrl+V when the
            // user has just typed prose, so log at debug rather than warning.
            if (result.ExitCode != 0 || stdout.Length == 0)
            {
                _logger?.LogDebug(
                    "wl-paste returned exit={Exit} bytes={Bytes} — no image on clipboard.",
                    result.ExitCode, stdout.Length);
                return null;
            }

            // ToArray copies the bytes out before the stream is disposed at the end of the using
            // scope.
            return new ClipboardImage(stdout.ToArray(), "image/png");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Logged at information rather than warning so repeated
            // Ctrl+V presses don't spam warnings.
            _logger?.LogInformation(
                "wl-paste not found on PATH. Install wl-clipboard (e.g. `apt install wl-clipboard`) to enable clipboard image paste under Wayland.");
            // Process start throws Win32Exception when wl-paste is not on PATH, so the missing
            // tool is reported as "no image" rather than a failure.
            return null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // OperationCanceledException is excluded, so both user cancellation and the 5-second
            // timeout propagate to the caller instead of returning null.
            _logger?.LogWarning(e, "wl-paste invocation failed");
            return null;
        }
    }
}

/// <summary>
/// Linux X11 reader. Shells out to
/// <c>xclip -selection clipboard -t image/png -o</c>. PNG bytes come back
/// raw on stdout.
/// </summary>
internal sealed class LinuxX11ClipboardImageReader(ILogger? _logger) : IClipboardImageReader
{
    public async Task<ClipboardImage?> TryReadImageAsync(CancellationToken cancellation_token)
    {
        try
        {
            using var timeout_cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var linked_cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation_token, timeout_cts.Token);
            using var stdout = new MemoryStream();

            // -t image/png requests the PNG target and -o writes the clipboard selection to
            // stdout.
            var result = await Cli.Wrap("xclip")
                .WithArguments(["-selection", "clipboard", "-t", "image/png", "-o"])
                .WithValidation(CommandResultValidation.None)
                .WithStandardOutputPipe(PipeTarget.ToStream(stdout))
                .ExecuteAsync(linked_cts.Token);

            // This uses the same rule as the Wayland reader: a non-zero exit or empty output means
            // the clipboard holds no PNG, logged at debug level.
            if (result.ExitCode != 0 || stdout.Length == 0)
            {
                _logger?.LogDebug(
                    "xclip returned exit={Exit} bytes={Bytes} — no image on clipboard.",
                    result.ExitCode, stdout.Length);
                return null;
            }

            return new ClipboardImage(stdout.ToArray(), "image/png");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // A Win32Exception here means xclip could not be started, typically because it is not
            // on PATH. It is logged at information level so repeated presses don't produce
            // warnings.
            _logger?.LogInformation(
                "xclip not found on PATH. Install with `apt install xclip` (or distro equivalent) to enable clipboard image paste.");
            return null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation and timeout skip this catch and propagate. Any other failure is logged
            // as a warning and reported as "no image".
            _logger?.LogWarning(e, "xclip invocation failed");
            return null;
        }
    }
}

/// <summary>
/// macOS reader. <c>osascript</c> ships with the OS and writes the clipboard's PNG flavour
/// (<c>«class PNGf»</c>) into a temp file; AppleScript cannot write raw bytes to stdout.
/// </summary>
internal sealed class MacosClipboardImageReader(ILogger? _logger) : IClipboardImageReader
{
    public Task<ClipboardImage?> TryReadImageAsync(CancellationToken cancellation_token) =>
        TempFileClipboardTool.ReadPngAsync("osascript", path =>
        [
            "-e", $"set f to open for access POSIX file \"{path}\" with write permission",
            "-e", "write (the clipboard as «class PNGf») to f",
            "-e", "close access f",
        ], _logger, cancellation_token);
}

/// <summary>
/// Windows reader. Windows PowerShell's <c>Get-Clipboard -Format Image</c> yields a bitmap,
/// which is saved as PNG into a temp file.
/// </summary>
internal sealed class WindowsClipboardImageReader(ILogger? _logger) : IClipboardImageReader
{
    public Task<ClipboardImage?> TryReadImageAsync(CancellationToken cancellation_token) =>
        TempFileClipboardTool.ReadPngAsync("powershell", path =>
        [
            "-NoProfile", "-NonInteractive", "-Command",
            "Add-Type -AssemblyName System.Drawing; $img = Get-Clipboard -Format Image; "
                + $"if ($null -eq $img) {{ exit 1 }}; $img.Save('{path.Replace("'", "''")}', [System.Drawing.Imaging.ImageFormat]::Png)",
        ], _logger, cancellation_token);
}

/// <summary>
/// Shared run for tools that can only save the clipboard image to a file: the same 5-second cap,
/// "no image" on a non-zero exit or empty file, and missing-tool handling as the Linux readers.
/// </summary>
internal static class TempFileClipboardTool
{
    public static async Task<ClipboardImage?> ReadPngAsync(
        string tool, Func<string, string[]> arguments_for_path, ILogger? logger, CancellationToken cancellation_token)
    {
        var path = Path.Combine(Path.GetTempPath(), $"cyvaza-clip-{Guid.NewGuid():N}.png");
        try
        {
            using var timeout_cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var linked_cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation_token, timeout_cts.Token);
            var result = await Cli.Wrap(tool)
                .WithArguments(arguments_for_path(path))
                .WithValidation(CommandResultValidation.None)
                .ExecuteAsync(linked_cts.Token);

            if (result.ExitCode != 0 || !File.Exists(path) || new FileInfo(path).Length == 0)
            {
                logger?.LogDebug("{Tool} returned exit={Exit} — no image on clipboard.", tool, result.ExitCode);
                return null;
            }
            return new ClipboardImage(await File.ReadAllBytesAsync(path, cancellation_token), "image/png");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            logger?.LogInformation("{Tool} not found on PATH; clipboard image paste is unavailable.", tool);
            return null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger?.LogWarning(e, "{Tool} invocation failed", tool);
            return null;
        }
        finally
        {
            try { File.Delete(path); } catch { /* temp file cleanup is best-effort */ }
        }
    }
}
