using Spectre.Console;

namespace CyvaZa.Tui.Themes;

/// <summary>
/// The colour tokens a theme supplies. <see cref="Theme"/> delegates to the installed one, so the
/// built-in <see cref="DefaultTheme"/> and a theme.json <see cref="CustomTheme"/> swap freely.
/// </summary>
public interface ITheme
{
    Color Accent { get; }
    Color AccentSoft { get; }
    Color User { get; }
    Color Tool { get; }
    Color ToolSuccess { get; }
    Color Error { get; }
    Color DiffAdded { get; }
    Color DiffRemoved { get; }
    Color Heading { get; }
    Color Code { get; }
    Color System { get; }
    Color Dim { get; }
    Color Text { get; }
    Color Rule { get; }
    Color VoiceHighlight { get; }
    Color PlanMode { get; }

    Style AccentStyle { get; }
    Style DimStyle { get; }
    Style ErrorStyle { get; }
    Style SystemStyle { get; }

    /// <summary>The same tokens as strings to put inside Spectre markup tags.</summary>
    IMarkupColors Markup { get; }
}

/// <summary>
/// A theme's colours as markup strings (e.g. "#f38db7"), for use inside <c>[color]…[/]</c> tags.
/// </summary>
public interface IMarkupColors
{
    string Accent { get; }
    string AccentSoft { get; }
    string User { get; }
    string Tool { get; }
    string ToolSuccess { get; }
    string Error { get; }
    string DiffAdded { get; }
    string DiffRemoved { get; }
    string Heading { get; }
    string Code { get; }
    string System { get; }
    string Dim { get; }
    string Text { get; }
    string Rule { get; }
    string VoiceHighlight { get; }
    string PlanMode { get; }
}
