using System.Reflection;
using System.Text.Json;

namespace CyvaZa.Tui.Themes;

/// <summary>
/// Static helper that resolves <c>~/.cyvaza/theme.json</c> into an <see cref="ITheme"/>.
/// Returns null on any failure (file absent, parse error, schema mismatch); the caller is
/// expected to fall back to <see cref="DefaultTheme.Instance"/>.
/// </summary>
internal static class ThemeLoader
{
    /// <summary>
    /// Forward slash is accepted as a separator by Path.Combine on both Windows and Unix.
    /// </summary>
    private const string ConfigRelPath = ".cyvaza/theme.json";

    /// <summary>
    /// Case-insensitive so "accent" or "ACCENT" in the file still bind to Accent.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Reads <c>~/.cyvaza/theme.json</c> and, on success, returns a custom theme with
    /// every token resolved. Returns null when the file is absent, unreadable, or
    /// schema-invalid — callers should treat null as "use defaults".
    /// </summary>
    public static ITheme? TryLoadFromHomeConfig()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // No home folder means no config path to build, so defaults are used without writing any
        // diagnostic.
        if (string.IsNullOrEmpty(home))
        {
            return null;
        }

        var path = Path.Combine(home, ConfigRelPath);
        return TryLoadFromFile(path);
    }

    /// <summary>
    /// Loads a theme from an arbitrary path. Returns null on any failure mode and writes a one-line
    /// diagnostic to stderr so misconfigurations aren't silent.
    /// </summary>
    public static ITheme? TryLoadFromFile(string path)
    {
        // An absent file is the normal case and returns null silently; only present-but-bad files
        // produce a stderr line.
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(path);
            // Deserialize returns null for the JSON literal "null"; malformed or empty text throws
            // and is handled by the catch.
            var dto = JsonSerializer.Deserialize<ThemeJsonDto>(json, JsonOpts);
            if (dto is null)
            {
                Console.Error.WriteLine("[theme.json] invalid: empty or unparseable JSON. Using default theme.");
                return null;
            }

            // Every field must be present; a partial file is rejected as a whole rather than
            // merged with defaults.
            if (!ValidateAllFieldsPresent(dto, out var missing))
            {
                Console.Error.WriteLine($"[theme.json] invalid: missing field '{missing}'. Using default theme.");
                return null;
            }

            return CustomTheme.FromDto(dto);
        }
        catch (Exception ex)
        {
            // Catches everything, including read errors and whatever FromDto throws, so a bad
            // theme file never stops startup.
            Console.Error.WriteLine($"[theme.json] load failed: {ex.Message}. Using default theme.");
            return null;
        }
    }

    private static bool ValidateAllFieldsPresent(ThemeJsonDto dto, out string? missing)
    {
        missing = null;
        // Reflection over all public properties, so any property added to the DTO becomes
        // mandatory automatically.
        foreach (PropertyInfo prop in typeof(ThemeJsonDto).GetProperties())
        {
            var value = prop.GetValue(dto);
            if (value is null)
            {
                // Reports only the first missing field in declaration order, not the full list.
                missing = prop.Name;
                return false;
            }
        }

        return true;
    }
}

/// <summary>
/// JSON DTO mirroring the 16 <see cref="ITheme"/> color tokens. Every property is nullable so
/// the loader can detect missing fields and fall back rather than throwing during deserialise.
/// </summary>
internal sealed class ThemeJsonDto
{
    public string? Accent { get; set; }
    public string? AccentSoft { get; set; }
    public string? User { get; set; }
    public string? Tool { get; set; }
    public string? ToolSuccess { get; set; }
    public string? Error { get; set; }
    public string? DiffAdded { get; set; }
    public string? DiffRemoved { get; set; }
    public string? Heading { get; set; }
    public string? Code { get; set; }
    public string? System { get; set; }
    public string? Dim { get; set; }
    public string? Text { get; set; }
    public string? Rule { get; set; }
    public string? VoiceHighlight { get; set; }
    public string? PlanMode { get; set; }
}
