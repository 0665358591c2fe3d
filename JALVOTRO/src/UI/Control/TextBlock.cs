/*
 * Turns a Label into an editable text field. Once focused, it handles typing, deletion, clipboard
 * hotkeys, caret and selection movement, and mouse clicks and drags, and it draws the caret and
 * the selection highlight. Two indices hold the edit state: blinker_position is the caret, and
 * selection_position is the other end of a selection, or -1 when nothing is selected. While
 * selected, Update passes input through Hotkeys, KeyboardNavigate, Remove and Type in that order
 * and stops at the first one that returns true. When multi_line is positive, GetLines,
 * GetLetterPosition, GetPositionMultiLine and DrawMultiLine each repeat the same word-wrap walk,
 * so a change to one must be mirrored in the others to keep caret, hit-testing and drawing in
 * agreement.
 */
using System.Text;
using JALVOTRO.Drawing;
using JALVOTRO.Drawing.FreeType;
using JALVOTRO.Utility;
using PriraVio.Utility;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using KeyState = JALVOTRO.Utility.KeyState;

namespace JALVOTRO.UI.Control;

public class TextBlock : Label {
	/// <summary>
	/// True between Select and Unselect; editing input, the caret and the selection highlight are
	/// only processed while this is set.
	/// </summary>
	private bool is_selected;
	/// <summary>
	/// Used to skip a frame to prevent issues.
	/// </summary>
	private byte selected;
	private Color selected_color;
	/// <summary>
	/// -1 if nothing is selected
	/// </summary>
	private int selection_position = -1;
	/// <summary>
	/// Caret index in text, from 0 to text.Length inclusive; a value of n places the caret before
	/// character n.
	/// </summary>
	private int blinker_position;
	/// <summary>
	/// Length of one full blink cycle in the same units as Frame_time; the caret is shown during
	/// the first half of each cycle.
	/// </summary>
	public float blink_time = 1;
	/// <summary>
	/// Besides driving the blink, negative values mark mouse states: -2 right after Select on
	/// non-empty text, and -1 while a double-click word selection is held.
	/// </summary>
	private float blink_timer;
	/// <summary>
	/// Upper bound on text length, enforced by Type and by paste, but not by Shift+Enter newlines.
	/// </summary>
	public int character_limit = 100;
	/// <summary>
	/// Optional graphics drawn behind selected characters; when null, the selection is shown only
	/// by selected_color on the text.
	/// </summary>
	public ControlGraphics? selection;
	public ControlGraphics? blinker;
	public Color Selection_color {
		get => selected_color;
		set {
			if (selected_color == value) {
				return;
			}
			selected_color = value;
			if (is_selected) {
				MakeDirtyDraw();
			}
		}
	}
	public bool Selected => is_selected;
	/// <summary>
	/// Text captured by Select, restored when Escape cancels the edit.
	/// </summary>
	private string? on_selection;
	/// <summary>
	/// Maximum line width used for wrapping; 0 or less keeps the text on a single line.
	/// </summary>
	public int multi_line;
	/// <summary>
	/// Position of the blinker.
	/// </summary>
	public Vector2 Letter_pos => GetLetterPosition(selection_position == -1 ? blinker_position : selection_position);
	/// <summary>
	/// Accumulated frame time since the last repeated arrow, Delete or Backspace action; these keys
	/// only act once it exceeds 0.05, which throttles key repeat.
	/// </summary>
	private float last_action;
	public ControlEvent OnTypedTextChange = new ();
	public ControlEvent OnEnterPressed = new ();
	/// <summary>
	/// Editable text fields show the mouse and accept focus so that clicks route keyboard input to
	/// them.
	/// </summary>
	public TextBlock(IFont font) : base(font) {
		Mouse_visible = true;
		can_focus = true;
	}
	/// <summary>
	/// Runs the editing logic only while selected and attached to a Ui; otherwise it falls through
	/// to the plain Label update.
	/// </summary>
	internal override void Update() {
		if (!is_selected || Ui == null) {
			selected = 0;
			base.Update();
			return;
		}

		// Skips the first frame after selection so the key or click that gave focus is not also
		// handled as an edit.
		if (selected == 0) {
			selected++;
			return;
		}
		// Guards against text having become shorter than the caret index, for example after Text
		// is assigned from outside; the selection is dropped because its index may also be out of
		// range.
		if (blinker_position > text.Length) {
			blinker_position = text.Length - 1;
			selection_position = -1;
		}
		last_action += Ui.Frame_time;
		// Escape restores the text captured by Select and drops focus, which runs Unselect through
		// LoseFocus.
		if (Ui.input_key.GetKey(Keys.Escape, KeyState.Pressed)) {
			Text = on_selection;
			Ui.Focus(null);
			base.Update();
			return;
		}

		// Shift+Enter inserts a newline at the caret without checking character_limit; a plain
		// Enter ends editing and then fires OnEnterPressed.
		if (Ui.input_key.GetKey(Keys.Enter, KeyState.Pressed)) {
			if (Ui.input_key.Shift) {
				Text = text.Substring(0, blinker_position) + '\n' + text.Substring(blinker_position, text.Length - blinker_position);
				blinker_position++;
			}
			else {
				Ui.Focus(null);
				OnEnterPressed.Invoke();
				base.Update();
				return;
			}
		}
		base.Update();
		// Wraps the timer into the range 0 to blink_time. A negative value stays negative under %,
		// so the mouse marker states survive a few frames.
		blink_timer = (blink_timer + Frame_time) % blink_time;
		// The || chain short-circuits, so once a handler returns true the later ones are not
		// called this frame; any handled action restarts the blink so the caret is visible.
		if (Hotkeys() || KeyboardNavigate() || Remove() || Type()) {
			blink_timer = 0;
		}
		// Keeps the caret within 0..text.Length after navigation such as a plain Left at index 0,
		// which decrements it to -1.
		blinker_position = Math.Clamp(blinker_position, 0, text.Length);
	}
	/// <summary>
	/// Forces the text block to select a character/range of characters
	/// </summary>
	/// <param name="position">position of the last blinker (the one that moves with input)</param>
	/// <param name="selection">the position of the second active cursor (the one with mouse)</param>
	public void SelectText(int position, int selection = -1) {
		// No bounds check here; Update clamps the caret on the next frame, but selection_position
		// is stored as given.
		blinker_position = position;
		selection_position = selection;
	}
	/// <summary>
	/// Handles Ctrl+X, Ctrl+C, Ctrl+V and Ctrl+A through the Windows Forms clipboard. It returns
	/// true only when the clipboard was written or text was pasted.
	/// </summary>
	private bool Hotkeys() {
		if (Ui == null || !Ui.input_key.Ctrl) {
			return false;
		}
		// Cut copies the ordered range start..end and deletes it only if the clipboard write
		// succeeded; a failed write returns false and leaves the text intact.
		if (selection_position != -1 && Ui.input_key.GetKey(Keys.X, KeyState.Pressed)) {
			int start = blinker_position < selection_position ? blinker_position : selection_position;
			int end = blinker_position < selection_position ? selection_position : blinker_position;
			try {
				System.Windows.Forms.Clipboard.SetText(text[start..end], System.Windows.Forms.TextDataFormat.UnicodeText);
			}
			catch {
				return false;
			}
			RemoveSelection();
			return true;
		}
		if (selection_position != -1 && Ui.input_key.GetKey(Keys.C, KeyState.Pressed)) {
			int start = blinker_position < selection_position ? blinker_position : selection_position;
			int end = blinker_position < selection_position ? selection_position : blinker_position;
			try {
				System.Windows.Forms.Clipboard.SetText(text[start..end], System.Windows.Forms.TextDataFormat.UnicodeText);
			}
			catch {
				return false;
			}
			return true;
		}
		// Paste replaces any selection first, then filters the clipboard text through ValidateText
		// so characters that cannot be typed are dropped.
		if (Ui.input_key.GetKey(Keys.V, KeyState.Pressed)) {
			if (selection_position != -1) {
				RemoveSelection();
			}
			string text = "";
			text = ValidateText(System.Windows.Forms.Clipboard.GetText(System.Windows.Forms.TextDataFormat.UnicodeText));
			if (text.Length == 0) {
				return false;
			}
			// Here the local text is the pasted string, while Text and this.text are the field's
			// contents.
			if (Text.Length + text.Length > character_limit) {
				// The expression reduces to character_limit - Text.Length. For example, with a
				// limit of 100, 95 characters present and 10 pasted, possible is 5 and only the
				// first 5 pasted characters are kept.
				int possible = ((text.Length + character_limit) - Text.Length) - text.Length;
				if (possible > 0) {
					text = text[..possible];
				}
				else {
					return false;
				}
			}
			// Inserts at the caret and moves the caret to the end of the inserted text.
			Text = this.text[..blinker_position] + text + this.text[blinker_position..];
			blinker_position += text.Length;
			return true;
		}
		// Select all anchors the caret at 0 and extends the selection to the end. It returns
		// false, so Remove and Type still run this frame, and Type exits early because Ctrl is
		// held.
		if (Ui.input_key.GetKey(Keys.A, KeyState.Pressed)) {
			blinker_position = 0;
			selection_position = text.Length;
		}
		return false;
	}
	/// <summary>
	/// Allows characters/words to be handled before being used in the text box.
	/// </summary>
	/// <param name="text"></param>
	/// <returns></returns>
	protected virtual string ValidateText(string text) {
		// Walks backwards so that removing a character does not shift the indices still to be
		// checked.
		var builder = new StringBuilder(text);
		for (int i = builder.Length - 1; i >= 0; --i) {
			if (!InputKeyCollection.KeyTypeInRange(builder[i])) {
				builder.Remove(i, 1);
			}
		}
		return builder.ToString();
	}
	/// <summary>
	/// Arrow keys, Home and End. Shift moves selection_position while blinker_position stays as the
	/// anchor, and a selection that shrinks back onto the anchor is cleared to -1.
	/// </summary>
	private bool KeyboardNavigate() {
		if (Ui == null) {
			return false;
		}
		// Left collapses an existing selection to its left end; otherwise it moves by one
		// character, or by a word with Ctrl.
		if (Ui.input_key.GetRepeatKey(Keys.Left, 30) && last_action > 0.05f) {
			last_action = 0;
			blink_timer = 1;
			if (Ui.input_key.Shift) {
				if (Ui.input_key.Ctrl) {
					if (selection_position == -1) {
						selection_position = blinker_position;
					}
					selection_position = GetNextWordLeft(selection_position);
				}
				else if (selection_position == -1) {
					selection_position = blinker_position - 1;
				}
				else {
					selection_position--;
				}
				if (selection_position < 0) {
					selection_position = 0;
				}
				if (selection_position == blinker_position) {
					selection_position = -1;
				}
			}
			else if (selection_position != -1) {
				// Without Shift, Left drops the selection and puts the caret at its smaller end,
				// matching the usual text-box behaviour.
				blinker_position = Math.Min(blinker_position, selection_position);
				selection_position = -1;
			}
			else if (Ui.input_key.Ctrl) {
				blinker_position = GetNextWordLeft(blinker_position);
			}
			else {
				blinker_position--;
			}
			return true;
		}
		if (Ui.input_key.GetRepeatKey(Keys.Right, 30) && last_action > 0.05f) {
			last_action = 0;
			blink_timer = 1;
			if (Ui.input_key.Shift) {
				if (Ui.input_key.Ctrl) {
					if (selection_position == -1) {
						selection_position = blinker_position;
					}
					selection_position = GetNextWordRight(selection_position);
				}
				else if (selection_position == -1) {
					selection_position = blinker_position + 1;
				}
				else {
					selection_position++;
				}
				if (selection_position > text.Length) {
					selection_position = text.Length;
				}
				if (selection_position == blinker_position) {
					selection_position = -1;
				}
			}
			else if (selection_position != -1) {
				blinker_position = Math.Max(blinker_position, selection_position);
				selection_position = -1;
			}
			else if (Ui.input_key.Ctrl) {
				blinker_position = GetNextWordRight(blinker_position);
			}
			else {
				blinker_position++;
			}
			return true;
		}
		// Up and Down only exist in multi-line mode. They convert the caret to screen coordinates
		// and then hit-test a point on the neighbouring line.
		if (multi_line > 0 && Ui.input_key.GetRepeatKey(Keys.Up, 30) && last_action > 0.05f) {
			last_action = 0;
			blink_timer = 1;
			var raw_pos = GetLetterPosition(blinker_position);
			// GetLetterPosition returns the top of the caret's line, so half a line height up
			// lands in the middle of the previous line; Down uses 1.5 line heights to reach the
			// middle of the next one.
			var pos = new Point((int)raw_pos.X, (int)(raw_pos.Y - (font.Size + font.Line_spacing) * rectangle.global.zoom * 0.5f));
			if (Ui.input_key.Shift) {
				if (selection_position == -1) {
					selection_position = GetPositionMultiLine(pos);
				}
				else {
					raw_pos = GetLetterPosition(selection_position);
					pos = new Point((int)raw_pos.X, (int)(raw_pos.Y - (font.Size + font.Line_spacing) * rectangle.global.zoom * 0.5f));
					selection_position = GetPositionMultiLine(pos);
				}
				if (selection_position == blinker_position) {
					selection_position = -1;
				}
			}
			else if (selection_position != -1) {
				blinker_position = Math.Min(blinker_position, selection_position);
				selection_position = -1;
			}
			else {
				blinker_position = GetPositionMultiLine(pos);
			}
		}
		if (multi_line > 0 && Ui.input_key.GetRepeatKey(Keys.Down, 30) && last_action > 0.05f) {
			last_action = 0;
			blink_timer = 1;
			var raw_pos = GetLetterPosition(blinker_position);
			var pos = new Point((int)raw_pos.X, (int)(raw_pos.Y + (font.Size + font.Line_spacing) * rectangle.global.zoom * 1.5f));
			if (Ui.input_key.Shift) {
				if (selection_position == -1) {
					selection_position = GetPositionMultiLine(pos);
				}
				else {
					raw_pos = GetLetterPosition(selection_position);
					pos = new Point((int)raw_pos.X, (int)(raw_pos.Y + (font.Size + font.Line_spacing) * rectangle.global.zoom * 1.5f));
					selection_position = GetPositionMultiLine(pos);
				}
				if (selection_position == blinker_position) {
					selection_position = -1;
				}
			}
			else if (selection_position != -1) {
				blinker_position = Math.Max(blinker_position, selection_position);
				selection_position = -1;
			}
			else {
				blinker_position = GetPositionMultiLine(pos);
			}
		}
		// Home and End act on the whole text when Ctrl is held or the field is single-line, and on
		// the wrapped line otherwise.
		if (Ui.input_key.GetKey(Keys.Home, KeyState.Pressed)) {
			if (Ui.input_key.Ctrl || multi_line <= 0) {
				if (Ui.input_key.Shift) {
					if (blinker_position > 0) {
						selection_position = 0;
					}
				}
				else {
					blinker_position = 0;
					selection_position = -1;
				}
			}
			else if (Ui.input_key.Shift) {
				if (selection_position == -1) {
					selection_position = GetLineStart(blinker_position);
				}
				else {
					selection_position = GetLineStart(selection_position);
				}
				if (selection_position == blinker_position) {
					selection_position = -1;
				}
			}
			else {
				blinker_position = GetLineStart(blinker_position);
				selection_position = -1;
			}
			return true;
		}
		if (Ui.input_key.GetKey(Keys.End, KeyState.Pressed)) {
			if (Ui.input_key.Ctrl || multi_line <= 0) {
				if (Ui.input_key.Shift) {
					if (blinker_position < text.Length) {
						selection_position = text.Length;
					}
				}
				else {
					blinker_position = text.Length;
					selection_position = -1;
				}
			}
			else if (Ui.input_key.Shift) {
				if (selection_position == -1) {
					selection_position = GetLineEnd(blinker_position);
				}
				else {
					selection_position = GetLineEnd(selection_position);
				}
				if (selection_position == blinker_position) {
					selection_position = -1;
				}
			}
			else {
				blinker_position = GetLineEnd(blinker_position);
				selection_position = -1;
			}
			return true;
		}
		return false;
	}
	/// <summary>
	/// Returns the start of the word left of from. It skips spaces directly left of from, then
	/// non-spaces, and stops just after the next space. In "ab cd" it goes from 5 to 3 and from 3
	/// to 0.
	/// </summary>
	private int GetNextWordLeft(int from) {
		bool has_passed = false;
		for (; from > 0; --from) {
			if (text[from - 1] != ' ') {
				has_passed = true;
				continue;
			}
			if (text[from - 1] == ' ' && has_passed) {
				return from;
			}
		}
		return from;
	}
	/// <summary>
	/// Returns the first non-space after a run of spaces to the right of from, or text.Length if
	/// none. In "ab cd" it goes from 0 to 3.
	/// </summary>
	private int GetNextWordRight(int from) {
		bool has_passed = false;
		for (; from < text.Length; ++from) {
			if (text[from] == ' ') {
				has_passed = true;
				continue;
			}
			if (text[from] != ' ' && has_passed) {
				return from;
			}
		}
		return from;
	}
	/// <summary>
	/// Delete removes the character after the caret, or up to the next word start with Ctrl.
	/// Backspace removes the one before, or back to the word start. An existing selection is
	/// removed instead in both cases.
	/// </summary>
	private bool Remove() {
		if (Ui == null) {
			return false;
		}
		if (Ui.input_key.GetRepeatKey(Keys.Delete, 30) && last_action > 0.05f) {
			last_action = 0;
			if (blinker_position < text.Length) {
				if (selection_position != -1) {
					RemoveSelection();
				}
				else if (Ui.input_key.Ctrl) {
					// The caret stays put because the removed text lies after it.
					int end = GetNextWordRight(blinker_position) ;
					Text = text.Substring(0, blinker_position) + text.Substring(end, text.Length - end);
				}
				else {
					Text = text.Substring(0, blinker_position) + text.Substring(blinker_position + 1, text.Length - blinker_position - 1);
				}
			}
			else if (selection_position != -1) {
				RemoveSelection();
			}
			// Reports handled even when nothing was deleted, for example Delete at the end, so
			// Type is not run for the same key press.
			return true;
		}
		if (Ui.input_key.GetRepeatKey(Keys.Back, 30) && last_action > 0.05f) {
			last_action = 0;
			if (blinker_position > 0) {
				if (selection_position != -1) {
					RemoveSelection();
				}
				else if (Ui.input_key.Ctrl) {
					int start = GetNextWordLeft(blinker_position);
					Text = text[..start] + text[blinker_position..];
					blinker_position = start;
				}
				else {
					Text = text[..(blinker_position - 1)] + text[blinker_position..];
					blinker_position--;
				}
			}
			else if (selection_position != -1) {
				RemoveSelection();
			}
			return true;
		}
		return false;
	}
	/// <summary>
	/// Orders the two ends, cuts the range and leaves the caret at its start. For example, in
	/// "hello world" with caret 7 and selection 3, it leaves "hellorld" with the caret at 3.
	/// </summary>
	private void RemoveSelection() {
		int start = blinker_position < selection_position ? blinker_position : selection_position;
		int end = blinker_position < selection_position ? selection_position : blinker_position;
		Text = text.Substring(0, start) + text.Substring(end, text.Length - end);
		selection_position = -1;
		blinker_position = start;
	}
	/// <summary>
	/// Inserts one typed character at the caret. It returns false without typing when Ctrl or Alt
	/// is held, or when the text is full and there is no selection to overwrite.
	/// </summary>
	private bool Type() {
		if (Ui == null) {
			return false;
		}
		PressedKeyData? key = Ui.input_key.GetTypeKey(KeyState.Pressed, 30);
		if (key == null || Ui.input_key.Ctrl || Ui.input_key.Alt || (character_limit <= text.Length && selection_position == -1)) {
			return false;
		}
		// The selection is removed before the key checks below, so a rejected key still deletes
		// selected text.
		if (selection_position != -1) {
			RemoveSelection();
		}
		// Backspace and Delete are left to Remove; Delete is only let through when its Char is
		// '.'.
		if (key.Key == Keys.Back || (key.Key == Keys.Delete && key.Char != '.')) {
			return false;
		}
		switch (blinker_position > text.Length) {
			case true: {
				blinker_position = text.Length;
				break;
			}
			case false when blinker_position < 0: {
				blinker_position = 0;
				break;
			}
		}
		char c = GetChar(key.Key);
		if (!CharValid(c)) {
			return false;
		}
		// Builds the new string from spans around the caret with the single character in between.
		Text = string.Concat(text.AsSpan(0, blinker_position), new ReadOnlySpan<char>(in c), text.AsSpan(blinker_position, text.Length - blinker_position));
		blinker_position++;
		return true;
	}
	/// <summary>
	/// Relies on the Keys enum value of a letter key equalling the code of its uppercase character.
	/// </summary>
	private char GetChar(Keys key) {
		if (key == Keys.Space) {
			return ' ';
		}
		var c = (char)key;
		// Adding ' ' (32) turns an uppercase letter into lowercase, for example 'A' (65) into 'a'
		// (97); this happens when Caps Lock and Shift agree, so either one alone gives uppercase.
		if (c is >= 'A' and <= 'Z' && Ui.input_key.Caps_lock == Ui.input_key.Shift) {
			c += ' ';
		}
		return c;
	}
	protected virtual bool CharValid(char c) => true;
	/// <summary>
	/// Maps the mouse x position to a caret index on a single line by summing glyph advances.
	/// Multi-line fields delegate to GetPositionMultiLine.
	/// </summary>
	private int GetMousePosition() {
		if (text == null || text.Length == 0) {
			return 0;
		}
		if (multi_line > 0) {
			return GetPositionMultiLine(Ui!.Mouse.Position);
		}
		var global = GetRectangleGlobal();
		var position = global.global.Location;
		var size = GetSizeText * Zoom;
		if (horizontal_alignment == HorizontalAlignment.Stretch) {
			position.X += rectangle.global.Size.X / 2 - size.X / 2;
		}
		if (vertical_alignment == VerticalAlignment.Stretch) {
			position.Y += rectangle.global.Size.Y / 2 - size.Y / 2;
		}

		// Clicks left of the text give index 0 and clicks at or past its measured width give
		// text.Length.
		if (Ui == null || Ui.Mouse.Position.X <= position.X || text.Length == 0) {
			return 0;
		}
		if (Ui.Mouse.Position.X >= position.X + size.X) {
			return text.Length;
		}
		// The first glyph's advance also includes its left side bearing; every advance is scaled
		// by Zoom and divided by font.Resolution.
		float distance = (font[text[0]].Width + font[text[0]].LeftSideBearing + font[text[0]].RightSideBearing) * Zoom;
		distance /= font.Resolution;
		float pos = position.X + distance;
		for (int i = 1; i < text.Length; i++) {
			if (Ui.Mouse.Position.X <= pos) {
				// Picks the nearer boundary of the glyph under the mouse. With 10-unit glyphs
				// starting at 0, a mouse x of 13 falls in the left half of glyph 1 (10..20) and
				// returns 1, and 17 returns 2.
				if (Ui.Mouse.Position.X <= pos - (distance / 2)) {
					return i - 1;
				}
				return i;
			}
			// Later glyphs use width plus right bearing, plus the font's letter spacing unless the
			// character is a space.
			distance = font[text[i]].Width + font[text[i]].RightSideBearing;
			distance = distance * Zoom / font.Resolution;
			if (text[i] != ' ') {
				distance += font.Spacing * Zoom;
			}
			pos += distance;
		}
		return text.Length;
	}
	/// <summary>
	/// Gets the start of the line of the character at or before the position.
	/// </summary>
	/// <param name="pos"></param>
	/// <returns></returns>
	public int GetLineStart(int pos) {
		// Returns the largest line start that is not after pos. With line starts [0, 6, 12] and
		// pos 8, it returns 6.
		var lines = GetLines();
		_ = lines[0];
		for (int i = 1; i < lines.Count; ++i) {
			if (pos < lines[i]) {
				return lines[i - 1];
			}
		}
		return lines[^1];
	}
	/// <summary>
	/// Returns the start of the line after the one containing pos, or the last line's start when
	/// pos is on the last line.
	/// </summary>
	public int GetNextLine(int pos) {
		var lines = GetLines();
		_ = lines[0];
		for (int i = 1; i < lines.Count; ++i) {
			if (pos < lines[i]) {
				return lines[i];
			}
		}
		return lines[^1];
	}
	/// <summary>
	/// Gets one past the last letter in the line.
	/// </summary>
	/// <param name="pos"></param>
	/// <returns></returns>
	public int GetLineEnd(int pos) {
		// Returns one before the next line's start, which is the newline or break character; on
		// the last line it returns text.Length. With starts [0, 6, 12], pos 8 gives 11.
		var lines = GetLines();
		_ = lines[0];
		for (int i = 1; i < lines.Count; ++i) {
			if (pos < lines[i]) {
				return lines[i] - 1;
			}
		}
		return text.Length;
	}
	/// <summary>
	/// For each line, store the location where the line starts. The first time this will be the start of the text, so 0.
	/// </summary>
	/// <returns></returns>
	private GrowArray<int> GetLines() {
		// Only positions where FreeFontSystem allows a break are considered. At each one, the
		// segment since the previous break is measured, and a new line starts after a newline or
		// when the segment would overflow multi_line scaled by zoom.
		var lines = new GrowArray<int>(8);
		lines.Add(0);
		if (text.Length == 0) {
			return lines;
		}
		float height = (font.Size + font.Line_spacing) * rectangle.global.zoom;
		float pos_y = 0;
		float width = 0;
		int split = 0;
		float word_width = 0;
		for (int i = 0; i < text.Length; ++i) {
			if (!FreeFontSystem.CanSplitAfter(text[i], false)) {
				continue;
			}
			word_width = font.MeasureLimitedString(text.AsSpan(split, i - split), multi_line, rectangle.global.zoom, true, markup).X;
			if (text[i] == '\n') {
				lines.Add(i + 1);
				pos_y += height;
				width = 0;
			} else if (width + word_width > multi_line * rectangle.global.zoom) {
				// On overflow the new line starts right after the previous break point, so the
				// word that did not fit moves down whole.
				lines.Add(split + 1);
				pos_y += height;
				width = 0;
			}
			width += word_width;
			split = i;
		}
		return lines;
	}
	/// <summary>
	/// Replicates the text draw logic for multiline to get the current blinker position.
	/// </summary>
	/// <param name="id"></param>
	/// <returns></returns>
	private Vector2 GetLetterPosition(int id) {
		// Mirrors the wrap walk of GetLines and DrawMultiLine and stops on the line that contains
		// id, then adds the measured width of that line's text up to id. The result is the
		// top-left of the caret on screen.
		var global = GetRectangleGlobal();
		var position = global.global.Location;
		var size = Font.MeasureLimitedString(text, multi_line, global.global.zoom, true, true);
		// Stretch alignment centres the measured text block in the rectangle, as Draw does, so the
		// caret lines up with the drawn text.
		if (horizontal_alignment == HorizontalAlignment.Stretch) {
			position.X += rectangle.global.Size.X / 2 - size.X / 2;
		}
		if (vertical_alignment == VerticalAlignment.Stretch) {
			position.Y += rectangle.global.Size.Y / 2 - size.Y / 2;
		}
		if (text == "") {
			return position;
		}
		float height = (font.Size + font.Line_spacing) * rectangle.global.zoom;
		float pos_y = 0;
		float width = 0;
		int last_letter = 0;
		int split = 0;
		float word_width = 0;
		for (int i = 0; i < text.Length; ++i) {
			if (!FreeFontSystem.CanSplitAfter(text[i], false)) {
				continue;
			}
			word_width = font.MeasureLimitedString(text.AsSpan(split, i - split), multi_line, rectangle.global.zoom, true, markup).X;
			// Check if the new word will fit on the current line
			if (text[i] == '\n') {
				if (id < i + 1) {
					// Letter is on current line
					if (id - last_letter > 0) {
						position.X += font.MeasureString(text.AsSpan(last_letter, id - last_letter), rectangle.global.zoom, true, markup).X;
					}
					return position;
				}
				// Add to next line.
				last_letter = i + 1;
				position.Y += height;
				pos_y += height;
				width = 0;
			} else if (width + word_width > multi_line * rectangle.global.zoom) {
				// A line ended by wrapping covers up to split, so id belongs to it when it is not
				// past split.
				if (id < split + 1) {
					if (id - last_letter > 0) {
						position.X += font.MeasureString(text.AsSpan(last_letter, id - last_letter), rectangle.global.zoom, true, markup).X;
					}
					return position;
				}
				last_letter = split + 1;
				position.Y += height;
				pos_y += height;
				width = 0;
			}
			width += word_width;
			split = i;
		}
		if (id - last_letter > 0) {
			position.X += font.MeasureString(text.AsSpan(last_letter, id - last_letter), rectangle.global.zoom, true, markup).X;
		}
		return position;
	}

	/// <summary>
	/// Inverse of GetLetterPosition: finds the wrapped line under the point's y, then the first
	/// letter on it whose horizontal midpoint lies right of the point's x.
	/// </summary>
	private int GetPositionMultiLine(Point pos) {
		var global = GetRectangleGlobal();
		var position = global.global.Location;
		var size = Font.MeasureLimitedString(text, multi_line, global.global.zoom, true, true);
		if (horizontal_alignment == HorizontalAlignment.Stretch) {
			position.X += rectangle.global.Size.X / 2 - size.X / 2;
		}
		if (vertical_alignment == VerticalAlignment.Stretch) {
			position.Y += rectangle.global.Size.Y / 2 - size.Y / 2;
		}
		// Points above the text or an empty text give 0.
		if (Ui == null || pos.Y <= position.Y || text.Length == 0) {
			return 0;
		}
		float height = (font.Size + font.Line_spacing) * rectangle.global.zoom;
		float pos_y = 0;
		float width = 0;
		int last_letter = 0;
		int split = 0;
		float word_width = 0;
		for (int i = 0; i < text.Length; ++i) {
			if (!FreeFontSystem.CanSplitAfter(text[i], false)) {
				continue;
			}
			word_width = font.MeasureLimitedString(text.AsSpan(split, i - split), multi_line, rectangle.global.zoom, true, markup).X;

			// Check if the new word will fit on the current line
			if (text[i] == '\n') {
				// When the point is on this line but right of every letter, no index is returned
				// here; after the line advances, the check below returns split, the line's end.
				if (pos.Y < position.Y + height) {
					// Letter is on current line
					for (int l = last_letter; l < i + 1; ++l) {
						float wpos = 0;
						if (l > last_letter) {
							wpos = font.MeasureString(text.AsSpan(last_letter, l - last_letter), rectangle.global.zoom, true, markup).X;
						}
						float letter_width = font.MeasureString(text.AsSpan(l, 1), rectangle.global.zoom, true, markup).X;
						if (pos.X < position.X + wpos + (letter_width / 2)) {
							return l;
						}
					}
				}
				// Add to next line.
				last_letter = i + 1;
				position.Y += height;
				pos_y += height;
				width = 0;
				if (pos.Y < position.Y) {
					return split;
				}
			} else if (width + word_width > multi_line * rectangle.global.zoom) {
				if (pos.Y < position.Y + height) {
					for (int l = last_letter; l < split + 1; ++l) {
						float pos_w = 0;
						if (l > last_letter) {
							pos_w = font.MeasureString(text.AsSpan(last_letter, l - last_letter), rectangle.global.zoom, true, markup).X;
						}
						float letter_width = font.MeasureString(text.AsSpan(l, 1), rectangle.global.zoom, true, markup).X;
						if (pos.X < position.X + pos_w + (letter_width / 2)) {
							return l;
						}
					}
				}
				last_letter = split + 1;
				position.Y += height;
				pos_y += height;
				width = 0;
				if (pos.Y < position.Y) {
					return split;
				}
			}
			width += word_width;
			split = i;
		}
		// The last line has no terminating break, so its letters are tested here; a point past
		// them gives text.Length.
		for (int l = last_letter; l < split + 1; ++l) {
			float wpos = 0;
			if (l > last_letter) {
				wpos = font.MeasureString(text.AsSpan(last_letter, l - last_letter), rectangle.global.zoom, true, markup).X;
			}
			float letter_width = font.MeasureString(text.AsSpan(l, 1), rectangle.global.zoom, true, markup).X;
			if (pos.X < position.X + wpos + (letter_width / 2)) {
				return l;
			}
		}
		return text.Length;
	}
	internal override void GetFocus() {
		base.GetFocus();
		Select();
	}
	/// <summary>
	/// A single click places the caret, and a second click within 0.2 selects the word under the
	/// mouse. Focusing the field runs Select, which selects all.
	/// </summary>
	internal override void MousePress(Mouse mouse) {
		base.MousePress(mouse);
		Ui!.Focus(this);
		// When blink_timer is still -2 from Select, this click only keeps the select-all Select
		// made; setting -1 also stops MouseHold from replacing it this frame.
		if (blink_timer == -2) {
			blink_timer = -1;
			// Allow for 1 frame to still be selected.
			return;
		}
		blink_timer = 0;
		// Clicked twice.
		if (mouse.Last_pressed_time < 0.2f && text.Length > 0) {
			blink_timer = -1;
			blinker_position = GetMousePosition();
			selection_position = blinker_position;
			// Clicking past the end steps back one so the word scan starts on the last character
			// rather than at text.Length.
			if (blinker_position == text.Length) {
				blinker_position--;
			}
			// Moves the caret left to just after the previous space, then extends the selection
			// right up to the next space or the end.
			while (blinker_position > 0) {
				if (text[blinker_position - 1] != ' ') {
					blinker_position--;
				}
				else {
					break;
				}
			}
			while (selection_position < text.Length) {
				if (text[selection_position] == ' ') {
					break;
				}
				selection_position++;
			}
		}
		else {
			blinker_position = GetMousePosition();
		}
	}
	/// <summary>
	/// Dragging moves the selection end to the character under the mouse; returning to the anchor
	/// clears the selection.
	/// </summary>
	internal override void MouseHold(Mouse mouse) {
		base.MouseHold(mouse);
		if (blink_timer < 0) {
			// Selecting whole word.
			return;
		}
		int pos = GetMousePosition();
		if (pos == blinker_position) {
			selection_position = -1;
		}
		else {
			selection_position = pos;
		}
	}
	/// <summary>
	/// Releases focus first so that Unselect runs before the control is closed.
	/// </summary>
	public override void Close(bool keep_parent = false) {
		if (Ui != null && Ui.Focused == this) {
			Ui.Focus(null);
		}
		base.Close(keep_parent);
	}
	internal override void LoseFocus() {
		Unselect();
		base.LoseFocus();
	}
	/// <summary>
	/// Turns off markup and resizes for the raw text, remembers it for Escape, and selects it all
	/// with the caret at 0. For empty text both ends are 0, so nothing is highlighted.
	/// </summary>
	public void Select() {
		markup = false;
		is_selected = true;
		on_selection = text;
		CalculateSize();
		blink_timer = text.Length > 0 ? -2 : 0;
		blinker_position = 0;
		selection_position = text.Length;
	}
	public virtual void Unselect() {
		markup = true;
		is_selected = false;
		selection_position = -1;
		CalculateSize();
		// Fires on every Unselect, including after Escape has restored the original text.
		OnTypedTextChange.Invoke();
	}
	/// <summary>
	/// In single-line mode, unselected text is drawn by Label. Selected text is drawn in runs,
	/// advancing position by the width DrawString returns, so the highlight and caret sit at run
	/// boundaries.
	/// </summary>
	public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset) {
		if (opacity * this.opacity <= 0) {
			return;
		}
		if (blinker_position > text.Length) {
			blinker_position = text.Length - 1;
			selection_position = -1;
		}
		if (multi_line > 0) {
			DrawMultiLine(layer, opacity, offset);
			return;
		}
		var position = rectangle.global.Location + offset;
		position = position.ToPoint().ToVector2();
		if (!is_selected) {
			base.Draw(layer, opacity, offset);
			return;
		}
		if (!Font.Loaded && Font.New != null) {
			Font = Font.New;
		}
		opacity *= Opacity;
		if (Absolute_position) {
			position = rectangle.global.Location;
		}
		var size = GetSizeTextAbs * Zoom;
		if (horizontal_alignment == HorizontalAlignment.Stretch) {
			position.X += (rectangle.global.width / 2) - (size.X / 2);
		}
		if (vertical_alignment == VerticalAlignment.Stretch) {
			position.Y += (rectangle.global.height / 2) - (size.Y / 2);
		}
		// Draws three runs: text before the selection in the normal color, the selection
		// background, the selected run in selected_color, then the rest in the normal color.
		if (selection_position != -1 && selection_position != blinker_position) {
			int start = blinker_position < selection_position ? blinker_position : selection_position;
			int end = blinker_position < selection_position ? selection_position : blinker_position;
			float width = font.MeasureString(text.AsSpan(start, end - start), Zoom, start == 0, markup).X;
			if (text != "") {
				position += font.DrawString(layer, text.AsSpan(0, start), position, color * opacity, rectangle.global.zoom, true, markup);
			}
			if (selection != null) {
				var r = new VectorRectangle(position.X, position.Y, position.X + width, position.Y + size.Y);
				selection.Draw(layer, r, opacity, Zoom);
			}
			if (text != "") {
				position += font.DrawString(layer, text.AsSpan(start, end - start), position, selected_color * opacity, rectangle.global.zoom, start == 0, markup);
				position += font.DrawString(layer, text.AsSpan(end, text.Length - end), position, color * opacity, rectangle.global.zoom, false, markup);
			}
		}
		else {
			if (text != "") {
				position += font.DrawString(layer, text.AsSpan(0, blinker_position), position, color * opacity, rectangle.global.zoom, true, markup);
				font.DrawString(layer, text.AsSpan(blinker_position, text.Length - blinker_position), position, color * opacity, rectangle.global.zoom, blinker_position == 0, markup);
			}
			// The caret is a 2-wide bar ending at the caret x and as tall as "A". It shows while
			// the timer is in the first half of the cycle, which includes negative values.
			if (blink_timer < blink_time / 2) {
				size = font.MeasureString("A", rectangle.global.zoom, true, true);
				var r = new VectorRectangle(position.X - 2, position.Y, position.X, position.Y + size.Y);
				blinker?.Draw(layer, r, opacity, Zoom);
			}
		}
	}
	/// <summary>
	/// Walks the same wraps as GetLines and passes each finished line to DrawSelectedString, with
	/// the selection range normalised to start and end.
	/// </summary>
	private void DrawMultiLine(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset) {
		var position = rectangle.global.Location + offset;
		position = position.ToPoint().ToVector2();
		if (!Font.Loaded && Font.New != null) {
			Font = Font.New;
		}
		opacity *= Opacity;
		if (Absolute_position) {
			position = rectangle.global.Location;
		}
		var size = GetSizeTextAbs * Zoom;
		if (horizontal_alignment == HorizontalAlignment.Stretch) {
			position.X += (rectangle.global.width / 2) - (size.X / 2);
		}
		if (vertical_alignment == VerticalAlignment.Stretch) {
			position.Y += (rectangle.global.height / 2) - (size.Y / 2);
		}
		size = font.MeasureString("A", rectangle.global.zoom, true, true);
		if (text != "") {
			int start = blinker_position < selection_position ? blinker_position : selection_position;
			int end = blinker_position < selection_position ? selection_position : blinker_position;
			// Setting start and end to -1 makes DrawSelectedString's overlap test fail, so every
			// line is drawn without a highlight.
			if (selection_position == -1 || selection_position == blinker_position || !is_selected) {
				start = end = -1;
			}
			float height = (font.Size + font.Line_spacing) * rectangle.global.zoom;
			float pos_y = 0;
			float width = 0;
			int last_letter = 0;
			int split = 0;
			float word_width = 0;
			for (int i = 0; i < text.Length; ++i) {
				if (!FreeFontSystem.CanSplitAfter(text[i], false)) {
					continue;
				}
				word_width = font.MeasureLimitedString(text.AsSpan(split, i - split), multi_line, rectangle.global.zoom, true, markup).X;
				// Check if the new word will fit on the current line
				if (text[i] == '\n') {
					DrawSelectedString(last_letter, i + 1, start, end, layer, position, size.Y, opacity);
					last_letter = i + 1;
					position.Y += height;
					pos_y += height;
					width = 0;
				} else if (width + word_width > multi_line * rectangle.global.zoom) {
					DrawSelectedString(last_letter, split, start, end, layer, position, size.Y, opacity);
					last_letter = split + 1;
					position.Y += height;
					pos_y += height;
					width = 0;
				}
				width += word_width;
				split = i;
			}
			// After the loop, the final word may still overflow; it is wrapped if needed, then the
			// remaining line up to text.Length is drawn.
			word_width = font.MeasureLimitedString(text.AsSpan(split, text.Length - 1 - split), multi_line, rectangle.global.zoom, true, markup).X;
			if (width + word_width > multi_line * rectangle.global.zoom) {
				DrawSelectedString(last_letter, split, start, end, layer, position, size.Y, opacity);
				last_letter = split + 1;
				position.Y += height;
				pos_y += height;
				width = 0;
			}
			width += word_width;
			split = text.Length;
			DrawSelectedString(last_letter, split, start, end, layer, position, size.Y, opacity);
		}
		if (is_selected) {
			// Here the caret is drawn whenever there is no selection; the blink test applies only
			// when selection_position equals blinker_position.
			if (selection_position == -1 || (selection_position == blinker_position && blink_timer < blink_time / 2)) {
				position = GetLetterPosition(blinker_position);
				var r = new VectorRectangle(position.X - 2, position.Y, position.X, position.Y + size.Y);
				blinker?.Draw(layer, r, opacity, Zoom);
			}
		}
	}

	/// <summary>
	/// Draws characters last..last_space of one line at position, highlighting the part that
	/// overlaps start..end.
	/// </summary>
	private void DrawSelectedString(int last, int last_space, int start, int end, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 position, float scale, float opacity) {
		// Example: a line covering 10..20 with a selection of 15..30 gives a highlighted part of
		// 15..20, with the highlight spanning from the width of 10..15 to the width of 10..20.
		if (last < end && last_space > start) {
			int b_start = Math.Max(start, last);
			int b_end = Math.Min(end, last_space);
			float from = position.X;
			if (start - last > 0) {
				// The limit of ten times multi_line keeps a segment that already fits one line
				// from being wrapped again while it is measured or drawn.
				from += font.MeasureLimitedString(text.AsSpan(last, b_start - last), multi_line * 10, rectangle.global.zoom, true, markup).X;
			}
			float to = position.X + font.MeasureLimitedString(text.AsSpan(last, b_end - last), multi_line * 10, rectangle.global.zoom, true, markup).X;
			var r = new VectorRectangle(from, position.Y, to, position.Y + scale);
			selection?.Draw(layer, r, opacity, Zoom);

			if (b_start - last > 0) {
				font.DrawLimitedString(layer, text.AsSpan(last, b_start - last), position, color, multi_line * 10, rectangle.global.zoom, markup: markup);
			}

			font.DrawLimitedString(layer, text.AsSpan(b_start, b_end - b_start), new Vector2(from, position.Y), selected_color * opacity * this.opacity, multi_line * 10, rectangle.global.zoom, markup: markup);

			if (last_space - b_end > 0) {
				font.DrawLimitedString(layer, text.AsSpan(b_end, last_space - b_end), new Vector2(to, position.Y), color, multi_line * 10, rectangle.global.zoom, markup: markup);
			}
		}
		else {
			font.DrawLimitedString(layer, text.AsSpan(last, last_space - last), position, color, multi_line * 10, rectangle.global.zoom, markup: markup);
		}
	}

	/// <summary>
	/// Multi-line fields size to the wrapped text measured at zoom 1 with markup on; single-line
	/// fields use Label's sizing.
	/// </summary>
	public override void CalculateSize() {
		if (multi_line > 0) {
			Size_local = font.MeasureLimitedString(text, multi_line, 1, true, true);
			return;
		}
		base.CalculateSize();
	}
}
