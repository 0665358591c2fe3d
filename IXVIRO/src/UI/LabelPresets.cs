/*
 * Builds labels and long texts from presets that each pick a font from MainData, centre the text
 * vertically and apply a colour. The shorter overloads pass the main colour to the full ones.
 * GetRadio is separate: it wraps a control that is too wide for a given width in a clipping
 * container, and each update slides the control left and back so the hidden part comes into view.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using JALVOTRO.Engine;
using JALVOTRO.UI.Control;
using PriraVio.Utility;

namespace IXVIRO.UI;

public static class LabelPresets {

	/// <summary>
	/// each colour is read from the defaults on every access, so presets made after the defaults
	/// change pick up the new colours.
	/// </summary>
	public static Color Color_main => MainData.Defaults.Color_main;
	public static Color Color_secondary => MainData.Defaults.Color_secondary;
	public static Color Color_positive => MainData.Defaults.Color_positive;
	public static Color Color_negative => MainData.Defaults.Color_negative;
	public static Color Color_stats => MainData.Defaults.Color_stats;
	public static Color Color_link => MainData.Defaults.Color_link;
	public static Color Color_cheat => MainData.Defaults.Color_cheat;

	public static Label GetMainMenu(string text, GameEngine engine) => GetMainMenu(text, engine, Color_main);
	public static Label GetWorld(string text, GameEngine engine) => GetWorld(text, engine, Color_main);
	public static Label GetDefault(string text, GameEngine engine) => GetDefault(text, engine, Color_main);
	public static LongText GetText(string text, GameEngine engine, int desired_width) => GetText(text, engine, Color_main, desired_width);
	public static Label GetBold(string text, GameEngine engine) => GetBold(text, engine, Color_main);

	public static Label GetMainMenu(string text, GameEngine engine, Color color) => new(MainData.Font_main_menu.Get(engine)) {
		vertical_alignment = VerticalAlignment.Center,
		Text = text,
		Color = color
	};
	public static Label GetWorld(string text, GameEngine engine, Color color) => new(MainData.Font_world_text.Get(engine)) {
		vertical_alignment = VerticalAlignment.Center,
		Text = text,
		Color = color
	};
	public static Label GetDefault(string text, GameEngine engine, Color color) => new(MainData.Font_default.Get(engine)) {
		vertical_alignment = VerticalAlignment.Center,
		Text = text,
		Color = color
	};
	public static LongText GetText(string text, GameEngine engine, Color color, int desired_width) => new(MainData.Font_default.Get(engine)) {
		Desired_width = desired_width,
		vertical_alignment = VerticalAlignment.Center,
		Text = text,
		Color = color
	};
	public static Label GetBold(string text, GameEngine engine, Color color) => new(MainData.Font_bold.Get(engine)) {
		vertical_alignment = VerticalAlignment.Center,
		Text = text,
		Color = color
	};

	/// <summary>
	/// returns the control unchanged unless its width plus horizontal margin reaches the given
	/// width or force is set. The margin argument applies only to the wrapping container.
	/// </summary>
	public static IControl GetRadio(IControl control, int width, bool force = false, FloatSpace? margin = null) {
		// labels are measured by their text size rather than their control size.
		Vector2 _size = control is Label _l ? _l.GetSizeText : control.Size_local;
		if (_size.X + control.Margin_local.Width >= width || force) {
			// the container takes over the control's alignment and location and keeps its full
			// height; scissors clip whatever overflows.
			ControlContainer _container = new(new ContentRectangle(0, 0, width, control.Size_local_total.Y)) {
				horizontal_alignment = control.horizontal_alignment,
				vertical_alignment = control.vertical_alignment,
				Location_local = control.Location_local,
				Use_scissors = true,
			};
			if (margin.HasValue)
				_container.Margin_local = margin.Value;
			_container.TransferContent(control);
			// inside the container the control is pinned left, so a zero offset shows its start.
			control.horizontal_alignment = HorizontalAlignment.Left;
			control.vertical_alignment = VerticalAlignment.Center;
			_container.OnUpdate += () => {
				// the width is recomputed from the container's drawn size minus margin, divided by
				// zoom; a zero zoom keeps the old width and avoids dividing by zero.
				if (_container.Zoom > 0)
					width = (int)((_container.Size.X - _container.Margin.Width) / _container.Zoom);
				Vector2 _size_now = control is Label _label ? _label.GetSizeText : control.Size_local;
				// a 10 unit slack counts as fitting, and the offset is reset.
				if (_size_now.X + control.Margin_local.Width <= width + 10) {
					control.Location_local = new();
					return;
				}
				// the move is the overflow, rounded. The period is one second per 20 units with a
				// minimum of 4, so an overflow of 80 gives 4 and an overflow of 300 gives 15.
				int _move = (int)(_size_now.X + control.Margin_local.Width - width + 0.5f);
				int _time = _move / 20;
				if (_time <= 3)
					_time = 4;
				// the phase runs from 0 to 1 over the period. The first quarter holds at the
				// start, the middle half slides linearly, and the last quarter holds at the end
				// before snapping back. With a period of 4 at 2 seconds: (0.5 - 0.25) / 0.5 = 0.5,
				// so an 80 overflow sits at -40.
				float _sin = (float)DateTime.Now.TimeOfDay.TotalSeconds % _time / _time;
				if (_sin < 0.25f)
					_sin = 0;
				else if (_sin > 0.75f)
					_sin = 1;
				else
					_sin = (_sin - 0.25f) / 0.5f;

				control.Location_local = new Vector2(-_move * _sin, 0);
			};
			return _container;
		}
		return control;
	}
}
