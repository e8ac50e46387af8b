/*
 * Finds audio input devices by running an operating-system tool and parsing its output.
 * ListDevicesAsync picks the macOS, Linux or Windows path at runtime. Each path runs one command
 * through ProcessHelper.RunBufferedAsync and turns its JSON or text output into AudioDevice
 * records. A non-zero exit code gives an empty list, as does a platform other than these three.
 * Any exception along the way, including cancellation through ct, is written to standard error and
 * also becomes an empty list. On macOS and Windows the device name serves as both Name and
 * Identifier.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CyvaZa.Voice.Stt;

/// <summary>
/// Cross-platform microphone device detection.
/// Linux: enumerates via arecord -L.
/// macOS: enumerates via system_profiler SPAudioDataType -json.
/// Windows: enumerates via Get-CimInstance Win32_SoundDevice.
/// </summary>
public static class MicDevice
{
    /// <summary>
    /// Lists available audio input device identifiers (e.g. "hw:0,0").
    /// Returns empty list if enumeration fails.
    /// </summary>
    public static async Task<IReadOnlyList<AudioDevice>> ListDevicesAsync(CancellationToken ct)
    {
        // This catch also takes OperationCanceledException and JSON parse errors, so callers see
        // neither a failure nor a cancellation, only an empty list.
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return await ListMacDevicesAsync(ct);
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return await ListLinuxDevicesAsync(ct);
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return await ListWindowsDevicesAsync(ct);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(
                $"[MicDevice] Device enumeration failed: {ex.Message}");
        }
        // Reached after a failure, or when none of the three platform checks matched.
        return [];
    }

    private static async Task<IReadOnlyList<AudioDevice>> ListMacDevicesAsync(CancellationToken ct)
    {
        var result = await ProcessHelper.RunBufferedAsync(
            "system_profiler", ["SPAudioDataType", "-json"], 10000, ct);
        if (result.ExitCode != 0)
        {
            return [];
        }
        var devices = new List<AudioDevice>();
        using var doc = JsonDocument.Parse(result.StandardOutput);
        // The expected shape is a top-level SPAudioDataType array whose entries each hold an
        // _items array of devices. EnumerateArray, GetString and TryGetInt32 throw when an element
        // has another JSON kind, and that exception ends the whole scan in the catch of
        // ListDevicesAsync.
        if (doc.RootElement.TryGetProperty("SPAudioDataType", out var devices_list))
        {
            foreach (var device in devices_list.EnumerateArray())
            {
                if (device.TryGetProperty("_items", out var items))
                {
                    foreach (var item in items.EnumerateArray())
                    {
                        var name = item.TryGetProperty("_name", out var n) ? n.GetString() : null;
                        // Only items whose coreaudio_device_input is an integer above zero count
                        // as inputs; items without the property, or with zero, are skipped.
                        var is_input = item.TryGetProperty("coreaudio_device_input", out var inp)
                            && inp.TryGetInt32(out var val) && val > 0;
                        if (name is not null && is_input)
                        {
                            devices.Add(new AudioDevice(name, name));
                        }
                    }
                }
            }
        }
        return devices;
    }

    private static async Task<IReadOnlyList<AudioDevice>> ListLinuxDevicesAsync(
        CancellationToken ct)
    {
        // arecord -L output format is device descriptions followed by indented params
        var result = await ProcessHelper.RunBufferedAsync("arecord", ["-L"], 10000, ct);
        if (result.ExitCode != 0)
        {
            return [];
        }

        var devices = new List<AudioDevice>();
        // Lines are split on '\n' alone, so output ending in a newline leaves an empty final
        // entry, which the Length check below drops.
        var lines = result.StandardOutput.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // Device identifiers are unindented; param lines are indented
            if (!line.StartsWith(' ') && !line.StartsWith('\t') && line.Length > 0)
            {
                // Next line should be the human-readable name
                var name = i + 1 < lines.Length ? lines[i + 1].Trim() : line;
                // For example, the lines "default" and "    Playback via server" give
                // AudioDevice("Playback via server", "default"). An identifier on the last line
                // also serves as its own name.
                devices.Add(new AudioDevice(name, line));
            }
        }
        return devices;
    }

    private static async Task<IReadOnlyList<AudioDevice>> ListWindowsDevicesAsync(
        CancellationToken ct)
    {
        var result = await ProcessHelper.RunBufferedAsync(
            "powershell",
            [
                "-Command",
                "Get-CimInstance Win32_SoundDevice | Select-Object Name | ConvertTo-Json",
            ],
            10000, ct);
        if (result.ExitCode != 0)
        {
            return [];
        }

        var devices = new List<AudioDevice>();
        // Empty output makes JsonDocument.Parse throw, and ListDevicesAsync turns that into an
        // empty list.
        using var doc = JsonDocument.Parse(result.StandardOutput);
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in root.EnumerateArray())
            {
                var name = item.TryGetProperty("Name", out var n) ? n.GetString() : null;
                if (name is not null)
                {
                    devices.Add(new AudioDevice(name, name));
                }
            }
        }
        else if (root.ValueKind == JsonValueKind.Object)
        {
            // A single device is serialized as an object rather than an array
            var name = root.TryGetProperty("Name", out var n) ? n.GetString() : null;
            if (name is not null)
            {
                devices.Add(new AudioDevice(name, name));
            }
        }
        return devices;
    }
}
