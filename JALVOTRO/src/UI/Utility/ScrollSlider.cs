using System;
using Microsoft.Xna.Framework;
using JALVOTRO.UI.Control;
using PriraVio.Utility;

namespace JALVOTRO.UI.Utility;
using Image = JALVOTRO.UI.Control.Image;

/// <summary>
/// One axis of a scroll view. Child positions are kept between distance (negative or zero) and 0,
/// measured in the main control's zoomed space.
/// </summary>
public class ScrollSlider
{
	private readonly ScrollPreset parent;

	private IControl Main_control => parent.main_control;

	private IControl Child => parent.child;
	private int Step => parent.step;

	private readonly bool vertical;
	private Panel slider;
	private Image bar;
	/// <summary>
	/// Either main size minus zoomed child size when the child overflows, or 0 when it fits.
	/// </summary>
	private int distance; // Max Y value for positioning

	private string history;

	private Action on_scroll;
	public ScrollSlider(ScrollPreset parent, ControlCollection collection, bool vertical, ScrollSettings settings, Action on_scroll, int margin_addition = 0)
	{
		this.parent = parent;

		this.vertical = vertical;

		this.on_scroll = on_scroll;

		GetSlider(collection, settings, margin_addition);

		history = settings.history;
		// Without a history key, positions are neither loaded nor stored.
		if(settings.history != null)
		{
			this.history = settings.history + (vertical ? 'y' : 'x');
		}
	}

	private void GetSlider(ControlCollection collection, ScrollSettings settings, int margin_addition)
	{
		if (vertical)
		{
			slider = new Panel(settings.vertical_back);
			slider.horizontal_alignment = HorizontalAlignment.Right;
			slider.vertical_alignment = VerticalAlignment.Stretch;

			// Margins are left, top, right, bottom; the extra margin shortens only the bottom end.
			slider.Margin_local = new FloatSpace(settings.margin_sides, settings.margin_ends, settings.margin_sides, settings.margin_ends + margin_addition);

			bar = new Image(settings.vertical);

			bar.Size_local = new Vector2(settings.scroll_width, bar.Size_local.Y);

			bar.horizontal_alignment = HorizontalAlignment.Center;
		}
		else
		{
			slider = new Panel(settings.horizontal_back);
			slider.horizontal_alignment = HorizontalAlignment.Stretch;
			slider.vertical_alignment = VerticalAlignment.Bottom;

			slider.Margin_local = new FloatSpace(settings.margin_ends, settings.margin_sides, settings.margin_ends + margin_addition, settings.margin_sides);

			bar = new Image(settings.horizontal);

			bar.vertical_alignment = VerticalAlignment.Center;

			bar.Size_local = new Vector2(bar.Size_local.X, settings.scroll_width);
		}

		slider.Size_local = new Vector2(settings.scroll_width);
		slider.Color = settings.color_back;

		bar.Color = settings.color_front;

		// Placement
		collection.Transfer(slider);

		bar.snaps_to_pixel = true;
		slider.TransferContent(bar);


		// Behaviour

		slider.OnMouseHold += OnMouseAction;

		slider.OnMouseEnter += () =>
		{
			// Upscale the bar
			if (vertical)
				bar.Size_local = new Vector2(settings.scroll_width, bar.Size_local.Y);
			else bar.Size_local = new Vector2(bar.Size_local.X, settings.scroll_width);

			bar.Color = settings.color_hover;

			PointerControl.Set(PointerControl.PointerType.Hand);
		};

		slider.OnMouseLeave += () =>
		{
			// Up downscale the bar
			if (vertical)
				bar.Size_local = new Vector2(settings.scroll_width, bar.Size_local.Y);
			else bar.Size_local = new Vector2(bar.Size_local.X, settings.scroll_width);

			bar.Color = settings.color_front;

			PointerControl.Set(PointerControl.PointerType.Default);
		};
	}

	public void OnSizeChange()
	{
		if (vertical)
		{
			distance = (int)(Main_control.Size_local.Y - Child.Size_local_total.Y * Child.Zoom_local);

			//sizeing and positioning
			if (distance >= 0)
			{
				// Clamped to 0 so that the clamp later pins the child at its origin.
				distance = 0;   // So position change doesnt set it off-screen

				// Disable it
				slider.Opacity = 0;
				slider.Mouse_visible = false;
			}
			else
			{
				// Enable it
				slider.Opacity = 1;
				slider.UpdateSize(); // set it to natural size so we can define the bars size with it
									 // Dynamic height
				float extra_height = Main_control.Size_local.Y - slider.Margin_local.Height; // height of the slider not including the margins
				// The bar's share of the track equals the view's share of the content, never under
				// 50. Example: track 300, content 900 gives a bar of 100.
				bar.Size_local = new Vector2(bar.Size_local.X, MathF.Max(extra_height / (Child.Size_local_total.Y * Child.Zoom_local) * extra_height, 50));

				slider.Mouse_visible = true;
			}

			// Setting position to the child
			// Getting the clamped position based on the antique child location

			SetScrollPosY(Math.Clamp(UIHistory.Get(history, Child.Location_local.Y * Child.Zoom_local), distance, 0));
		}
		else
		{
			distance = (int)(Main_control.Size_local.X - Child.Size_local_total.X * Child.Zoom_local);

			//sizeing and positioning
			if (distance >= 0)
			{
				distance = 0;   // So position change doesnt set it off-screen

				// Disable it
				slider.Opacity = 0;
				slider.Mouse_visible = false;
			}
			else
			{
				// Enable it
				slider.Opacity = 1;
				slider.UpdateSize(); // set it to natural size so we can define the bars size with it
									 // Dynamic width
				float extra_width = Main_control.Size_local.X - slider.Margin_local.Width; // width of the slider not including the margins
				bar.Size_local = new Vector2(MathF.Max(extra_width / (Child.Size_local_total.X * Child.Zoom_local) * extra_width, 50), bar.Size_local.Y);

				slider.Mouse_visible = true;
			}

			// Setting position to the child
			// Getting the clamped position based on the antique child location

			SetScrollPosX(Math.Clamp(UIHistory.Get(history, Child.Location_local.X * Child.Zoom_local), distance, 0));
		}
	}

	public void OnMouseAction()
	{
		if (Main_control.Ui == null) return; // This should normally not happen

		if (Main_control.Closing) return;

		// Recalculates range first so the drag clamps against current sizes.
		OnSizeChange();

		// no action available
		if (!slider.Mouse_visible) return;

		var mouse = Main_control.Ui.Mouse;

		// Not dragged
		if (mouse.Button != MouseButton.Left) return;

		// Dragged / Pressed
		if (vertical)
		{
			// Mouse movement is turned into a fraction of the view, then into content units.
			// Example: 10 px on a 400 view over 1200 content moves 30.
			float d = (mouse.Position.Y - mouse.Past_position.Y) / slider.Zoom;

			// Get % size on y axis
			d /= Main_control.Size_local.Y;

			// transfering % size into real size
			d *= Child.Size_local_total.Y * Child.Zoom_local;

			// Making the child move the same amount that the mouse moved
			d = Math.Clamp(Child.Location_local.Y * Child.Zoom_local - d, distance, 0);

			SetScrollPosY(d);

			UIHistory.Add(history, d);
		}
		else
		{
			float d = (mouse.Position.X - mouse.Past_position.X) / slider.Zoom;

			// Get % size on x axis
			d /= Main_control.Size_local.X;

			// transfering % size into real size
			d *= Child.Size_local_total.X * Child.Zoom_local;

			// Making the child move the same amount that the mouse moved
			d = Math.Clamp(Child.Location_local.X * Child.Zoom_local - d, distance, 0);

			SetScrollPosX(d);

			UIHistory.Add(history, d);
		}
	}

	public void OnMouseActionInverse()
	{
		OnSizeChange();

		// no action available
		if (!slider.Mouse_visible) return;

		var mouse = Main_control.Ui.Mouse;

		// Not dragged
		if (mouse.Button != MouseButton.Middle) return;

		// Dragged / Pressed
		if (vertical)
		{
			// Panning moves the content against the mouse, so dragging down shows earlier content.
			float d = -(mouse.Position.Y - mouse.Past_position.Y) / Child.Zoom * Child.Zoom_local;

			d = Math.Clamp(Child.Location_local.Y * Child.Zoom_local - d, distance, 0);

			SetScrollPosY(d);

			UIHistory.Add(history, d);
		}
		else
		{
			float d = -(mouse.Position.X - mouse.Past_position.X) / Child.Zoom * Child.Zoom_local;

			d = Math.Clamp(Child.Location_local.X * Child.Zoom_local - d, distance, 0);

			SetScrollPosX(d);

			UIHistory.Add(history, d);
		}
	}

	public void OnMouseScroll()
	{
		OnSizeChange();

		// no action available
		if (!slider.Mouse_visible) return;

		var mouse = Main_control.Ui.Mouse;

		// Dragged / Pressed
		if (vertical)
		{
			// only changes from mouse wheel
			float d = -Math.Clamp(mouse.Scroll_value, -1, 1) * Step;
			d = Math.Clamp(Child.Location_local.Y * Child.Zoom_local - d, distance, 0);
			SetScrollPosY(d);
			UIHistory.Add(history, d);
		}
		else
		{
			float d = -Math.Clamp(mouse.Scroll_value, -1, 1) * Step;
			d = Math.Clamp(Child.Location_local.X * Child.Zoom_local - d, distance, 0);
			SetScrollPosX(d);
			UIHistory.Add(history, d);
		}
	}


	// y = child pos y
	private void SetScrollPosY(float y)
	{
		// Make the child move
		Child.Location_local = new Vector2(Child.Location_local.X, y / Child.Zoom_local);

		// Making the bar move too

		// we use the clamped distance value as the full child movement
		// And the size of the bar from the margin as the bar movement

		// since youcant go over the distance value here we dont need to pass a clamped value to it


		// The spacing of the start and end margin dont count for the movement range of the bar because its locked on that
		float extra_height = Main_control.Size_local.Y
			- bar.Size_local.Y
			- slider.Margin_local.Height;


		// Maps the child range (distance to 0) onto the bar's free travel. When distance is 0 this
		// divides by zero in float, which gives NaN or infinity.
		bar.Location_local = new Vector2(0, Child.Location_local.Y * Child.Zoom_local / distance * extra_height);

		on_scroll?.Invoke();
	}

	private void SetScrollPosX(float x)
	{
		// Make the child move
		Child.Location_local = new Vector2(x / Child.Zoom_local, Child.Location_local.Y);

		// Making the bar move too

		// we use the clamped distance value as the full child movement
		// And the size of the bar from the margin as the bar movement

		// since youcant go over the distance value here we dont need to pass a clamped value to it


		// The spacing of the start and end margin dont count for the movement range of the bar because its locked on that
		float extra_width = Main_control.Size_local.X
			- bar.Size_local.X
			- slider.Margin_local.Width;


		bar.Location_local = new Vector2(Child.Location_local.X * Child.Zoom_local / distance * extra_width, 0);


		on_scroll?.Invoke();
	}

	public void Focus(IControl control)
	{
		if (vertical)
		{
			// Scrolls only as far as needed: to the control's top when it is above the view, or to
			// align its bottom when it is below.
			float new_scroll = -control.Location_local.Y - Child.Margin_local.top;

			// The Sub control is above you on the view
			if (new_scroll > Child.Location_local.Y) SetScrollPosY(new_scroll);

			// The sub control is not visible on the bottom
			else if (new_scroll - (control.Size_local_total.Y) + Main_control.Size_local.Y < Child.Location_local.Y)
				SetScrollPosY(new_scroll - (control.Size_local_total.Y) + Main_control.Size_local.Y);
		}
		else
		{

			float new_scroll = -control.Location_local.X - Child.Margin_local.left;

			// The Sub control is left of you on the view
			if (new_scroll > Child.Location_local.X) SetScrollPosX(new_scroll);

			// The sub control is not visible on the right
			else if (new_scroll - (control.Size_local_total.X) + Main_control.Size_local.X < Child.Location_local.X)
				SetScrollPosX(new_scroll - (control.Size_local_total.X) + Main_control.Size_local.X);
		}
	}

}
