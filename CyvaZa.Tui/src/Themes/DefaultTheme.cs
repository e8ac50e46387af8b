/*
 * Supplies the built-in colors and styles as a single shared instance. Colors come from property
 * initializers. The private constructor then copies Accent into Heading, builds the four styles
 * from their colors, and wraps the theme in a nested markup adapter. On every read, the adapter
 * formats the theme's current colors as lowercase "#rrggbb" strings through Hex.
 */
using Spectre.Console;

namespace CyvaZa.Tui.Themes;

/// <summary>
/// Hardcoded default theme tokens. Returned by every property when no <c>~/.cyvaza/theme.json</c>
/// file exists or when the loaded file is invalid.
/// </summary>
public sealed class DefaultTheme : ITheme
{
    /// <summary>
    /// The constructor is private, so this is the only DefaultTheme instance.
    /// </summary>
    public static readonly DefaultTheme Instance = new();

    public Color Accent { get; } = Color.FromHex("#f38db7");
    public Color AccentSoft { get; } = Color.FromHex("#fab8d0");
    public Color User { get; } = Color.FromHex("#3b82f6");
    public Color Tool { get; } = Color.FromHex("#94a3b8");
    public Color ToolSuccess { get; } = Color.FromHex("#22c55e");
    public Color Error { get; } = Color.FromHex("#ef4444");
    public Color DiffAdded { get; } = Color.FromHex("#16a34a");
    public Color DiffRemoved { get; } = Color.FromHex("#dc2626");
    /// <summary>
    /// Set in the constructor. Property initializers run before the constructor body, so Accent
    /// already holds its value when it is copied here.
    /// </summary>
    public Color Heading { get; }
    public Color Code { get; } = Color.FromHex("#a78bfa");
    public Color System { get; } = Color.FromHex("#f59e0b");
    public Color Dim { get; } = Color.FromHex("#64748b");
    public Color Text { get; } = Color.FromHex("#f1f5f9");
    public Color Rule { get; } = Color.FromHex("#64748b");
    public Color VoiceHighlight { get; } = Color.FromHex("#2dd4bf");
    /// <summary>
    /// Built from RGB bytes instead of a hex string; Hex still renders it as "#0ea5e9".
    /// </summary>
    public Color PlanMode { get; } = new Color(0x0e, 0xa5, 0xe9);

    public Style AccentStyle { get; }
    public Style DimStyle { get; }
    public Style ErrorStyle { get; }
    public Style SystemStyle { get; }
    public IMarkupColors Markup { get; }

    private DefaultTheme()
    {
        Heading = Accent;
        AccentStyle = new Style(foreground: Accent);
        DimStyle = new Style(foreground: Dim);
        ErrorStyle = new Style(foreground: Error);
        SystemStyle = new Style(foreground: System);
        // Passing this lets the adapter read colors on demand. By this line, every color and style
        // has already been assigned.
        Markup = new DefaultMarkupColors(this);
    }

    /// <summary>
    /// "x2" pads each channel to two lowercase hex digits. For example, R=14 gives "0e", so
    /// Color(0x0e, 0xa5, 0xe9) becomes "#0ea5e9".
    /// </summary>
    internal static string Hex(Color c) => $"#{c.R:x2}{c.G:x2}{c.B:x2}";

    /// <summary>
    /// Each string mirrors the color property of the same name, so Heading yields the same string
    /// as Accent.
    /// </summary>
    private sealed class DefaultMarkupColors : IMarkupColors
    {
        private readonly DefaultTheme _theme;
        public DefaultMarkupColors(DefaultTheme theme) => _theme = theme;

        public string Accent => DefaultTheme.Hex(_theme.Accent);
        public string AccentSoft => DefaultTheme.Hex(_theme.AccentSoft);
        public string User => DefaultTheme.Hex(_theme.User);
        public string Tool => DefaultTheme.Hex(_theme.Tool);
        public string ToolSuccess => DefaultTheme.Hex(_theme.ToolSuccess);
        public string Error => DefaultTheme.Hex(_theme.Error);
        public string DiffAdded => DefaultTheme.Hex(_theme.DiffAdded);
        public string DiffRemoved => DefaultTheme.Hex(_theme.DiffRemoved);
        public string Heading => DefaultTheme.Hex(_theme.Heading);
        public string Code => DefaultTheme.Hex(_theme.Code);
        public string System => DefaultTheme.Hex(_theme.System);
        public string Dim => DefaultTheme.Hex(_theme.Dim);
        public string Text => DefaultTheme.Hex(_theme.Text);
        public string Rule => DefaultTheme.Hex(_theme.Rule);
        public string VoiceHighlight => DefaultTheme.Hex(_theme.VoiceHighlight);
        public string PlanMode => DefaultTheme.Hex(_theme.PlanMode);
    }
}
