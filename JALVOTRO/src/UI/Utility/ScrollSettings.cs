using System;
using Microsoft.Xna.Framework;
using JALVOTRO.UI.Control;

namespace JALVOTRO.UI.Utility;

/// <summary>
/// Style and behaviour for a scroll preset. Null arrow sprites mean no arrow on that side.
/// </summary>
public class ScrollSettings
{
	/// <summary>
	/// Used for the background of the vertical slider
	/// </summary>
	public ISpriteUI vertical_back;
	public ISpriteUI vertical;

	/// <summary>
	/// Used for the background of the horizontal slider
	/// </summary>
	public ISpriteUI horizontal_back;
	public ISpriteUI horizontal;

	public ISpriteUI arrow_up;
	public ISpriteUI arrow_down;
	public ISpriteUI arrow_left;
	public ISpriteUI arrow_right;

	public int margin_sides;
	public int margin_ends;
	public int scroll_step;
	public int scroll_width;

	public Color color_back = Color.White;
	public Color color_front = Color.White;
	public Color color_hover = Color.White;

	/// <summary>
	/// Key prefix for remembered positions; each slider appends 'y' or 'x'. Null means no
	/// remembering.
	/// </summary>
	public string history;

	/// <summary>
	/// Filled in by ScrollPreset; calling it scrolls the view until the given control is visible.
	/// </summary>
	public Action<IControl> focus;
}
