/*
 * Holds multi-line editable text as a list of lines plus a caret given as a line and a UTF-16
 * column. Edits and caret moves step over whole text elements (grapheme clusters) found with
 * StringInfo.GetNextTextElementLength. SnapToBoundary pulls the caret back to an element start
 * after operations that place it by char count. Absolute offsets count one char per line break, so
 * Text, Length, CaretIndex and SetCaret all agree. ReplaceRange edits the joined text and rebuilds
 * the lines through SetText.
 */
using System.Text;

namespace CyvaZa.Tui.Input;

public sealed class InputBuffer {
	/// <summary>
	/// Starts with one line, and Clear and SetText keep at least one, so an empty buffer is a
	/// single empty string; every method indexes _lines[CursorLine] on that basis.
	/// </summary>
	private readonly List<string> _lines = [""];

	public int CursorLine { get; private set; }
	/// <summary>
	/// A UTF-16 index into the current line, from 0 to that line's length inclusive.
	/// </summary>
	public int CursorCol { get; private set; }

	public int LineCount => _lines.Count;

	public string GetLine(int index) => _lines[index];

	public string Text => _lines.Count == 1 ? _lines[0] : string.Join('\n', _lines);

	/// <summary>
	/// Adds one per line separator so the result equals Text.Length; for lines "ab" and "c" it
	/// gives 2 + 1 + 1 = 4, the length of "ab\nc".
	/// </summary>
	public int Length {
		get {
			int len = 0;
			for (int i = 0; i < _lines.Count; i ++) {
				len += _lines[i].Length;
				if (i < _lines.Count - 1) len ++;
			}
			return len;
		}
	}

	public int CaretIndex {
		get {
			int absolute = 0;
			for (int i = 0; i < CursorLine; i ++) absolute += _lines[i].Length + 1;
			return absolute + CursorCol;
		}
	}

	public bool IsEmpty => _lines.Count == 1 && _lines[0].Length == 0;

	public void Clear() {
		_lines.Clear();
		_lines.Add("");
		CursorLine = 0;
		CursorCol = 0;
	}

	/// <summary>
	/// Removing '\r' turns CRLF into a single break; a caret_index of -1 (the default) or one
	/// beyond Length puts the caret at the end of the text.
	/// </summary>
	public void SetText(string text, int caret_index = -1) {
		_lines.Clear();
		if (string.IsNullOrEmpty(text)) {
			_lines.Add("");
		} else {
			string[] split = text.Replace("\r", "").Split('\n');
			foreach (string l in split) _lines.Add(l);
		}
		if (caret_index < 0 || caret_index > Length) {
			CursorLine = _lines.Count - 1;
			CursorCol = _lines[CursorLine].Length;
		} else {
			SetCaret(caret_index);
		}
		SnapToBoundary();
	}

	/// <summary>
	/// The caret advances one char and is then snapped, so if the new char forms one text element
	/// with the char after it, the caret ends at that element's start.
	/// </summary>
	public void Insert(char ch) {
		if (ch == '\n') {
			InsertNewline();
			return;
		}
		string line = _lines[CursorLine];
		_lines[CursorLine] = line.Insert(CursorCol, ch.ToString());
		CursorCol ++;
		SnapToBoundary();
	}

	/// <summary>
	/// Multi-line text splits the current line at the caret; for line "abXY" with the caret at 2
	/// and text "1\n2\n3", the result is "ab1", "2", "3XY", with the caret two lines down at column
	/// 1.
	/// </summary>
	public void Insert(string text) {
		if (string.IsNullOrEmpty(text)) return;
		string[] split = text.Replace("\r", "").Split('\n');
		if (split.Length == 1) {
			string line = _lines[CursorLine];
			_lines[CursorLine] = line.Insert(CursorCol, split[0]);
			CursorCol += split[0].Length;
			SnapToBoundary();
			return;
		}
		string target = _lines[CursorLine];
		string left = target.Substring(0, CursorCol);
		string right = target.Substring(CursorCol);
		_lines[CursorLine] = left + split[0];
		for (int i = 1; i < split.Length - 1; i ++) {
			_lines.Insert(CursorLine + i, split[i]);
		}
		_lines.Insert(CursorLine + split.Length - 1, split[^1] + right);
		CursorLine += split.Length - 1;
		CursorCol = split[^1].Length;
		SnapToBoundary();
	}

	/// <summary>
	/// Text right of the caret moves to a new line below, and the caret goes to the start of that
	/// line.
	/// </summary>
	public void InsertNewline() {
		string line = _lines[CursorLine];
		string left = line.Substring(0, CursorCol);
		string right = line.Substring(CursorCol);
		_lines[CursorLine] = left;
		_lines.Insert(CursorLine + 1, right);
		CursorLine ++;
		CursorCol = 0;
	}

	/// <summary>
	/// Inside a line, removes the whole text element before the caret; at column 0, joins this line
	/// onto the previous one with the caret at the join; at the very start, does nothing.
	/// </summary>
	public void Backspace() {
		if (CursorCol > 0) {
			string line = _lines[CursorLine];
			int prev = PreviousElementStart(line, CursorCol);
			_lines[CursorLine] = line.Remove(prev, CursorCol - prev);
			CursorCol = prev;
		} else if (CursorLine > 0) {
			string prev = _lines[CursorLine - 1];
			string current = _lines[CursorLine];
			int new_col = prev.Length;
			_lines[CursorLine - 1] = prev + current;
			_lines.RemoveAt(CursorLine);
			CursorLine --;
			CursorCol = new_col;
		}
	}

	/// <summary>
	/// The caret stays put: this removes the element after it or, at line end, pulls the next line
	/// up.
	/// </summary>
	public void Delete() {
		string line = _lines[CursorLine];
		if (CursorCol < line.Length) {
			int next = NextElementStart(line, CursorCol);
			_lines[CursorLine] = line.Remove(CursorCol, next - CursorCol);
		} else if (CursorLine < _lines.Count - 1) {
			string next = _lines[CursorLine + 1];
			_lines[CursorLine] = line + next;
			_lines.RemoveAt(CursorLine + 1);
		}
	}

	/// <summary>
	/// Skips whitespace leftward, then word chars; for "foo bar  " with the caret at 9 it deletes
	/// "bar  " and leaves "foo " with the caret at 4. At column 0 it joins lines like Backspace.
	/// </summary>
	public void DeleteWordLeft() {
		if (CursorCol == 0) {
			Backspace();
			return;
		}
		string line = _lines[CursorLine];
		int col = CursorCol;
		int pos = col - 1;
		while (pos > 0 && char.IsWhiteSpace(line[pos]))
			pos --;
		while (pos > 0 && !char.IsWhiteSpace(line[pos - 1]))
			pos --;
		_lines[CursorLine] = line.Remove(pos, col - pos);
		CursorCol = pos;
		SnapToBoundary();
	}

	/// <summary>
	/// Moves one text element, or wraps to the end of the previous line.
	/// </summary>
	public void Left() {
		if (CursorCol > 0) CursorCol = PreviousElementStart(_lines[CursorLine], CursorCol);
		else if (CursorLine > 0) { CursorLine --; CursorCol = _lines[CursorLine].Length; }
	}

	/// <summary>
	/// Moves one text element, or wraps to the start of the next line.
	/// </summary>
	public void Right() {
		string line = _lines[CursorLine];
		if (CursorCol < line.Length) CursorCol = NextElementStart(line, CursorCol);
		else if (CursorLine < _lines.Count - 1) { CursorLine ++; CursorCol = 0; }
	}

	/// <summary>
	/// Returns false on the first line so the caller can tell nothing moved; the column is clamped
	/// to the shorter target line and is not remembered across moves.
	/// </summary>
	public bool Up() {
		if (CursorLine == 0) return false;
		CursorLine --;
		CursorCol = Math.Min(CursorCol, _lines[CursorLine].Length);
		SnapToBoundary();
		return true;
	}

	public bool Down() {
		if (CursorLine >= _lines.Count - 1) return false;
		CursorLine ++;
		CursorCol = Math.Min(CursorCol, _lines[CursorLine].Length);
		SnapToBoundary();
		return true;
	}

	public void Home() => CursorCol = 0;
	public void End() => CursorCol = _lines[CursorLine].Length;
	public void DocumentStart() { CursorLine = 0; CursorCol = 0; }
	public void DocumentEnd() { CursorLine = _lines.Count - 1; CursorCol = _lines[CursorLine].Length; }

	/// <summary>
	/// Uses the same scan as DeleteWordLeft but only moves; at column 0 it goes to the end of the
	/// previous line.
	/// </summary>
	public void WordLeft() {
		if (CursorCol == 0) {
			if (CursorLine > 0) { CursorLine --; CursorCol = _lines[CursorLine].Length; }
			return;
		}
		string line = _lines[CursorLine];
		int col = CursorCol - 1;
		while (col > 0 && char.IsWhiteSpace(line[col])) col --;
		while (col > 0 && !char.IsWhiteSpace(line[col - 1])) col --;
		CursorCol = col;
		SnapToBoundary();
	}

	/// <summary>
	/// Skips the rest of the current word and then whitespace, landing at the next word's start or
	/// at line end; from line end it goes to the start of the next line.
	/// </summary>
	public void WordRight() {
		string line = _lines[CursorLine];
		if (CursorCol >= line.Length) {
			if (CursorLine < _lines.Count - 1) { CursorLine ++; CursorCol = 0; }
			return;
		}
		int col = CursorCol;
		while (col < line.Length && !char.IsWhiteSpace(line[col])) col ++;
		while (col < line.Length && char.IsWhiteSpace(line[col])) col ++;
		CursorCol = col;
		SnapToBoundary();
	}

	/// <summary>
	/// Clamps start into 0..Text.Length and trims length so the range stops at the end; for "hello"
	/// with start 1 and length 10, it removes "ello". The caret lands just after the replacement.
	/// </summary>
	public void ReplaceRange(int start, int length, string replacement) {
		string full = Text;
		if (start < 0) start = 0;
		if (start > full.Length) start = full.Length;
		if (start + length > full.Length) length = full.Length - start;
		string new_full = full.Remove(start, length).Insert(start, replacement);
		SetText(new_full, start + replacement.Length);
	}

	private void SetCaret(int index) {
		int remaining = index;
		for (int i = 0; i < _lines.Count; i ++) {
			int line_len = _lines[i].Length;
			if (remaining <= line_len) {
				CursorLine = i;
				CursorCol = remaining;
				return;
			}
			remaining -= line_len + 1;
		}
		CursorLine = _lines.Count - 1;
		CursorCol = _lines[CursorLine].Length;
	}

	/// <summary>
	/// Only a caret strictly inside a line is checked: walking elements from the line start, an
	/// element that spans the caret moves it to that element's start.
	/// </summary>
	private void SnapToBoundary() {
		string line = _lines[CursorLine];
		if (CursorCol <= 0 || CursorCol >= line.Length) return;
		int char_pos = 0;
		while (char_pos < CursorCol) {
			int element_len = System.Globalization.StringInfo.GetNextTextElementLength(line, char_pos);
			if (element_len <= 0) break;
			int next = char_pos + element_len;
			if (next > CursorCol) {
				CursorCol = char_pos;
				break;
			}
			char_pos = next;
		}
	}

	/// <summary>
	/// Falls back to one char when the element length is not positive, so the caret still advances.
	/// </summary>
	private static int NextElementStart(string line, int char_index) {
		if (char_index >= line.Length) return line.Length;
		int len = System.Globalization.StringInfo.GetNextTextElementLength(line, char_index);
		return len > 0 ? char_index + len : char_index + 1;
	}

	/// <summary>
	/// Walks elements from the line start and returns the start of the element that reaches or
	/// crosses char_index.
	/// </summary>
	private static int PreviousElementStart(string line, int char_index) {
		if (char_index <= 0) return 0;
		if (char_index > line.Length) char_index = line.Length;
		int prev = 0;
		int char_pos = 0;
		while (char_pos < char_index) {
			int element_len = System.Globalization.StringInfo.GetNextTextElementLength(line, char_pos);
			if (element_len <= 0) return char_pos;
			int next = char_pos + element_len;
			if (next >= char_index) return char_pos;
			prev = next;
			char_pos = next;
		}
		return prev;
	}

	public override string ToString() {
		StringBuilder sb = new();
		for (int i = 0; i < _lines.Count; i ++) {
			sb.Append(_lines[i]);
			if (i < _lines.Count - 1) sb.Append('\n');
		}
		return sb.ToString();
	}
}
