using Spectre.Console;

namespace CyvaZa.Tui.Themes;

/// <summary>
/// Process-wide theme accessor. Callers reference <c>Theme.Accent</c>, <c>Theme.User</c>,
/// <c>Theme.Rule</c>, etc. The currently-installed <see cref="ITheme"/> is mutable via
/// <see cref="LoadFromConfig"/> (which resolves <c>~/.cyvaza/theme.json</c> with
/// fall-back to <see cref="DefaultTheme"/>).
/// </summary>
public static class Theme
{
    /// <summary>
    /// The currently-active theme. Defaults to <see cref="DefaultTheme.Instance"/>; updated
    /// by <see cref="LoadFromConfig"/> at startup and readable from any thread.
    /// </summary>
    public static ITheme Current
    {
        get
        {
            // Lock pairs with the writers below so readers on other threads see the latest
            // installed theme.
            lock (_lock)
            {
                return _current;
            }
        }
    }

    /// <summary>
    /// Loads the theme from <c>~/.cyvaza/theme.json</c> if present, otherwise installs
    /// the built-in default. Idempotent — calling twice re-reads the file.
    /// </summary>
    public static void LoadFromConfig()
    {
        // File I/O and parsing run outside the lock, so readers are not blocked while the file is
        // read.
        var loaded = ThemeLoader.TryLoadFromHomeConfig();
        lock (_lock)
        {
            // A null from the loader always means fall back to the built-in default; Current is
            // never left null by this path.
            _current = loaded ?? DefaultTheme.Instance;
        }
    }

    /// <summary>
    /// Test-only seam: overrides the current theme with the supplied value.
    /// Tests that exercise <see cref="ThemeLoader.TryLoadFromFile"/> already return an
    /// <see cref="ITheme"/> directly; this exists for tests that need to install a custom
    /// theme without going through the loader.
    /// </summary>
    internal static void SetCurrent(ITheme theme)
    {
        lock (_lock)
        {
            // No null check, so a test passing null would make every delegating accessor throw.
            _current = theme;
        }
    }

    // --- Delegating accessors. Existing callers (Theme.Accent, Theme.Markup.X, etc.) keep
    // working even after the theme is replaced — every read goes through Current. ---

    public static Color Accent => Current.Accent;
    /// <summary>
    /// Each accessor re-reads Current, so callers must not cache the returned colour if they want
    /// later theme changes to apply.
    /// </summary>
    public static Color AccentSoft => Current.AccentSoft;
    public static Color User => Current.User;
    public static Color Tool => Current.Tool;
    public static Color ToolSuccess => Current.ToolSuccess;
    public static Color Error => Current.Error;
    public static Color DiffAdded => Current.DiffAdded;
    public static Color DiffRemoved => Current.DiffRemoved;
    public static Color Heading => Current.Heading;
    public static Color Code => Current.Code;
    public static Color System => Current.System;
    public static Color Dim => Current.Dim;
    public static Color Text => Current.Text;
    public static Color Rule => Current.Rule;
    public static Color VoiceHighlight => Current.VoiceHighlight;
    public static Color PlanMode => Current.PlanMode;

    public static Style AccentStyle => Current.AccentStyle;
    public static Style DimStyle => Current.DimStyle;
    public static Style ErrorStyle => Current.ErrorStyle;
    public static Style SystemStyle => Current.SystemStyle;

    public static IMarkupColors Markup => Current.Markup;

    /// <summary>
    /// Starts as the default so accessors work before LoadFromConfig is called.
    /// </summary>
    private static ITheme _current = DefaultTheme.Instance;
    private static readonly object _lock = new();
}
