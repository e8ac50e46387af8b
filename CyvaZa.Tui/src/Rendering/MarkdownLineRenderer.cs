using Spectre.Console;
using Spectre.Console.Rendering;

namespace CyvaZa.Tui.Rendering;

/// <summary>Renders inline markdown within a single line: **bold**, `code`, *italic*, codeblocks.</summary>
public static class MarkdownLineRenderer
{
	/// <summary>Render inline markdown within a single line.</summary>
	public static string Render(string line)
	{
		if (string.IsNullOrEmpty(line))
			return "";

		// Code block fence — opening with language hint, or closing.
		if (line.StartsWith("```"))
		{
			// A fence with a language hint draws an opening bar; a bare ``` always draws a closing
			// bar, even when it actually opens a block.
			string lang_hint = line.Length > 3 ? line[3..].Trim() : "";
			if (!string.IsNullOrEmpty(lang_hint))
				return $"[{ThemeColors.Markup.Dim}]┌─ {Escape(lang_hint)} ─[/]";
			return $"[{ThemeColors.Markup.Dim}]└─[/]";
		}

		// Headings
		if (line.StartsWith("### "))
			return $"[bold {ThemeColors.Markup.Heading}]{Escape(line[4..])}[/]";
		// Longer heading prefixes are tested first, so "### " is not caught by "# ".
		if (line.StartsWith("## "))
			return $"[bold {ThemeColors.Markup.Heading}]{Escape(line[3..])}[/]";
		if (line.StartsWith("# "))
			return $"[bold {ThemeColors.Markup.Heading}]{Escape(line[2..])}[/]";

		// Bullet points
		if (line.StartsWith("- ") || line.StartsWith("* "))
			return $"  • {RenderInline(line[2..])}";

		// Numbered list
		if (line.Length > 2 && char.IsDigit(line[0]) && line[1] == '.' && line[2] == ' ')
			return $"  {Escape(line[..2])} {RenderInline(line[3..])}";

		// Indented code block
		if (line.StartsWith("    ") || line.StartsWith("\t"))
			return $"[{ThemeColors.Markup.Dim}]  {Escape(line)}[/]";

		// Quote block
		if (line.StartsWith("> "))
			return $"[{ThemeColors.Markup.Dim}]│ {RenderInline(line[2..])}[/]";

		return RenderInline(line);
	}

	/// <summary>Render inline markdown derivatives (bold, italic, inline code).</summary>
	private static string RenderInline(string text)
	{
		var sb = new System.Text.StringBuilder();
		int i = 0;
		while (i < text.Length)
		{
			// Bold — **text**
			if (i + 1 < text.Length && text[i] == '*' && text[i + 1] == '*')
			{
				int end = text.IndexOf("**", i + 2, StringComparison.Ordinal);
				if (end > 0) {
					sb.Append($"[bold {ThemeColors.Markup.Text}]");
					sb.Append(Escape(text[(i + 2)..end]));
					sb.Append("[/]");
					i = end + 2;
					continue;
				}
			}

			// Inline code — `text`
			if (text[i] == '`' && (i + 1 >= text.Length || text[i + 1] != '`'))
			{
				int end = text.IndexOf('`', i + 1);
				if (end > i) {
					sb.Append($"[{ThemeColors.Markup.Code}]");
					sb.Append(Escape(text[(i + 1)..end]));
					sb.Append("[/]");
					i = end + 1;
					continue;
				}
			}

			// Italic — *text*
			if (text[i] == '*')
			{
				int end = text.IndexOf('*', i + 1);
				if (end > i + 1) {
					var content = text[(i + 1)..end];
					// Content that is empty or only whitespace, such as "* *", stays literal, so
					// stray asterisks are not italicised.
					if (!string.IsNullOrWhiteSpace(content)) {
						sb.Append("[italic]");
						sb.Append(Escape(content));
						sb.Append("[/]");
						i = end + 1;
						continue;
					}
				}
			}

			// Literal [ or ] — escape for Spectre
			if (text[i] == '[')
				sb.Append("[[");
			else if (text[i] == ']')
				sb.Append("]]");
			else
				sb.Append(text[i]);
			i++;
		}
		return sb.ToString();
	}

	/// <summary>Escape square brackets for Spectre markup.</summary>
	public static string Escape(string text)
	{
		return text.Replace("[", "[[").Replace("]", "]]");
	}
}
