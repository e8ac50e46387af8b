/*
 * Builds a terminal colour theme from a JSON-loaded DTO, holding each colour in two forms: a
 * Spectre Color for styles and a "#rrggbb" string for markup. FromDto parses every colour first,
 * so one bad value throws before any theme object exists. It then derives the four Style
 * properties from the parsed colours and builds the markup strings from the same DTO. Instances
 * made with a plain object initializer instead keep Style.Plain and the default theme's markup
 * strings for anything not set.
 */
using Spectre.Console;

namespace CyvaZa.Tui.Themes;

internal sealed class CustomTheme : ITheme
{
    public Color Accent { get; init; }
    public Color AccentSoft { get; init; }
    public Color User { get; init; }
    public Color Tool { get; init; }
    public Color ToolSuccess { get; init; }
    public Color Error { get; init; }
    public Color DiffAdded { get; init; }
    public Color DiffRemoved { get; init; }
    public Color Heading { get; init; }
    public Color Code { get; init; }
    public Color System { get; init; }
    public Color Dim { get; init; }
    public Color Text { get; init; }
    public Color Rule { get; init; }
    public Color VoiceHighlight { get; init; }
    public Color PlanMode { get; init; }
    /// <summary>
    /// Style.Plain stands in until FromDto, or an initializer, sets a real style.
    /// </summary>
    public Style AccentStyle { get; init; } = Style.Plain;
    public Style DimStyle { get; init; } = Style.Plain;
    public Style ErrorStyle { get; init; } = Style.Plain;
    public Style SystemStyle { get; init; } = Style.Plain;
    /// <summary>
    /// Falls back to the default theme's markup strings, so a theme built without FromDto still
    /// renders markup.
    /// </summary>
    public IMarkupColors Markup { get; init; } = DefaultTheme.Instance.Markup;

    /// <summary>
    /// Any FormatException from ParseHex ends the whole load; no partly filled theme is returned.
    /// </summary>
    internal static CustomTheme FromDto(ThemeJsonDto dto)
    {
        var accent = ParseHex(dto.Accent);
        var accentSoft = ParseHex(dto.AccentSoft);
        var user = ParseHex(dto.User);
        var tool = ParseHex(dto.Tool);
        var toolSuccess = ParseHex(dto.ToolSuccess);
        var error = ParseHex(dto.Error);
        var diffAdded = ParseHex(dto.DiffAdded);
        var diffRemoved = ParseHex(dto.DiffRemoved);
        var heading = ParseHex(dto.Heading);
        var code = ParseHex(dto.Code);
        var system = ParseHex(dto.System);
        var dim = ParseHex(dto.Dim);
        var text = ParseHex(dto.Text);
        var rule = ParseHex(dto.Rule);
        var voiceHighlight = ParseHex(dto.VoiceHighlight);
        var planMode = ParseHex(dto.PlanMode);

        // Only four of the colours get a prebuilt Style; the rest are exposed as plain Color
        // values.
        return new CustomTheme
        {
            Accent = accent,
            AccentSoft = accentSoft,
            User = user,
            Tool = tool,
            ToolSuccess = toolSuccess,
            Error = error,
            DiffAdded = diffAdded,
            DiffRemoved = diffRemoved,
            Heading = heading,
            Code = code,
            System = system,
            Dim = dim,
            Text = text,
            Rule = rule,
            VoiceHighlight = voiceHighlight,
            PlanMode = planMode,
            AccentStyle = new Style(accent),
            DimStyle = new Style(dim),
            ErrorStyle = new Style(error),
            SystemStyle = new Style(system),
            Markup = new CustomMarkupColors(dto),
        };
    }

    /// <summary>
    /// Holds the same sixteen colours as markup-ready strings, one per Color property of the theme.
    /// </summary>
    private sealed class CustomMarkupColors : IMarkupColors
    {
        public CustomMarkupColors(ThemeJsonDto dto)
        {
            Accent = Hex(dto.Accent);
            AccentSoft = Hex(dto.AccentSoft);
            User = Hex(dto.User);
            Tool = Hex(dto.Tool);
            ToolSuccess = Hex(dto.ToolSuccess);
            Error = Hex(dto.Error);
            DiffAdded = Hex(dto.DiffAdded);
            DiffRemoved = Hex(dto.DiffRemoved);
            Heading = Hex(dto.Heading);
            Code = Hex(dto.Code);
            System = Hex(dto.System);
            Dim = Hex(dto.Dim);
            Text = Hex(dto.Text);
            Rule = Hex(dto.Rule);
            VoiceHighlight = Hex(dto.VoiceHighlight);
            PlanMode = Hex(dto.PlanMode);
        }

        public string Accent { get; }
        public string AccentSoft { get; }
        public string User { get; }
        public string Tool { get; }
        public string ToolSuccess { get; }
        public string Error { get; }
        public string DiffAdded { get; }
        public string DiffRemoved { get; }
        public string Heading { get; }
        public string Code { get; }
        public string System { get; }
        public string Dim { get; }
        public string Text { get; }
        public string Rule { get; }
        public string VoiceHighlight { get; }
        public string PlanMode { get; }

        /// <summary>Markup needs the '#' that ParseHex lets the file leave out, else Spectre reads a colour name.</summary>
        private static string Hex(string? hex) => "#" + hex!.TrimStart('#');
    }

    /// <summary>
    /// Turns a colour such as "#ff8800" or "ff8800" into RGB, here 255, 136 and 0.
    /// </summary>
    private static Color ParseHex(string hex)
    {
        // TrimStart drops every leading '#', so "##ff8800" also passes.
        var clean = hex.TrimStart('#');
        // The length check catches short forms like "#f80" and alpha forms like "#ff8800cc" before
        // any parsing.
        if (clean.Length != 6)
            throw new FormatException($"Expected 6-digit hex color, got '{hex}'.");

        // Each pair is read in base 16, so "88" gives 136; a non-hex pair such as "zz" makes
        // Convert.ToByte throw a FormatException.
        var r = Convert.ToByte(clean.Substring(0, 2), 16);
        var g = Convert.ToByte(clean.Substring(2, 2), 16);
        var b = Convert.ToByte(clean.Substring(4, 2), 16);
        return new Color(r, g, b);
    }
}
