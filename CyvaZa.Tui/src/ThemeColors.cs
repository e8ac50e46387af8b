/*
 * Exposes the active theme's colour tokens under one static name, as Spectre Color values for
 * renderables, as Style values for four common looks, and as markup strings in the nested Markup
 * class. Each member passes straight through to Theme and nothing is cached here, so callers never
 * hold a stale colour. A token added to ITheme or IMarkupColors needs a matching getter here
 * before code using this facade can reach it.
 */
using CyvaZa.Tui.Themes;

namespace CyvaZa.Tui;

/// <summary>
/// Static facade over the active Theme. Every getter reads Theme on each call, so a theme switch
/// shows up in the next render without re-fetching anything.
/// </summary>
public static class ThemeColors
{
    /// <summary>
    /// The sixteen colour getters mirror ITheme one for one, in the same order as the Markup
    /// strings below, which makes a missing token easy to spot when comparing the lists.
    /// </summary>
    public static Spectre.Console.Color Accent => Theme.Accent;
    public static Spectre.Console.Color AccentSoft => Theme.AccentSoft;
    public static Spectre.Console.Color User => Theme.User;
    public static Spectre.Console.Color Tool => Theme.Tool;
    public static Spectre.Console.Color ToolSuccess => Theme.ToolSuccess;
    public static Spectre.Console.Color Error => Theme.Error;
    public static Spectre.Console.Color DiffAdded => Theme.DiffAdded;
    public static Spectre.Console.Color DiffRemoved => Theme.DiffRemoved;
    public static Spectre.Console.Color Heading => Theme.Heading;
    public static Spectre.Console.Color Code => Theme.Code;
    public static Spectre.Console.Color System => Theme.System;
    public static Spectre.Console.Color Dim => Theme.Dim;
    public static Spectre.Console.Color Text => Theme.Text;
    public static Spectre.Console.Color Rule => Theme.Rule;
    public static Spectre.Console.Color VoiceHighlight => Theme.VoiceHighlight;
    public static Spectre.Console.Color PlanMode => Theme.PlanMode;

    /// <summary>
    /// Only these four tokens come as ready-made Style values; every other token is offered here
    /// only as a Color or a markup string.
    /// </summary>
    public static Spectre.Console.Style AccentStyle => Theme.AccentStyle;
    public static Spectre.Console.Style DimStyle => Theme.DimStyle;
    public static Spectre.Console.Style ErrorStyle => Theme.ErrorStyle;
    public static Spectre.Console.Style SystemStyle => Theme.SystemStyle;

    /// <summary>
    /// Markup strings used inside Spectre markup tags. For custom themes these are the raw hex
    /// strings from the theme file.
    /// </summary>
    public static class Markup
    {
        /// <summary>
        /// The names match the Color getters above, so one token can be used either as a Color
        /// object or as text inside a markup tag.
        /// </summary>
        public static string Accent => Theme.Markup.Accent;
        public static string AccentSoft => Theme.Markup.AccentSoft;
        public static string User => Theme.Markup.User;
        public static string Tool => Theme.Markup.Tool;
        public static string ToolSuccess => Theme.Markup.ToolSuccess;
        public static string Error => Theme.Markup.Error;
        public static string DiffAdded => Theme.Markup.DiffAdded;
        public static string DiffRemoved => Theme.Markup.DiffRemoved;
        public static string Heading => Theme.Markup.Heading;
        public static string Code => Theme.Markup.Code;
        public static string System => Theme.Markup.System;
        public static string Dim => Theme.Markup.Dim;
        public static string Text => Theme.Markup.Text;
        public static string Rule => Theme.Markup.Rule;
        public static string VoiceHighlight => Theme.Markup.VoiceHighlight;
        public static string PlanMode => Theme.Markup.PlanMode;
    }
}
