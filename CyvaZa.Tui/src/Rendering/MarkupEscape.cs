namespace CyvaZa.Tui.Rendering;

/// <summary>
/// Escape user-supplied text for use inside Spectre markup tags.
/// Different from <see cref="MarkdownLineRenderer.Escape"/> which
/// is used while rendering markdown; this escapes raw model content
/// before wrapping it in a markup tag like
/// <c>[bold]escaped_arg[/]</c> — without escape, any unbalanced
/// bracket (e.g. <c>Skill(skill: "x", args: "[investigate")</c>)
/// throws "Invalid tag closing sequence found" from Spectre's
/// parser.
/// </summary>
public static class MarkupEscape
{
	/// <summary>Escape text for Spectre markup.</summary>
	public static string For(string text)
	{
		// Same rule as the markdown escape: every bracket is doubled, so "a[b]" becomes "a[[b]]"
		// and renders as the original text.
		return text.Replace("[", "[[").Replace("]", "]]");
	}
}
