using System;
using PriraVio.Utility;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Utility;
using Microsoft.Xna.Framework;
using JALVOTRO.UI.Control;

namespace JALVOTRO.UI.Utility;
using Image = JALVOTRO.UI.Control.Image;

/// <summary>
/// Builds a scroll view and hands back only its main control; the preset object lives on through
/// the event handlers that capture it.
/// </summary>
public class ScrollPreset
{
	/// <summary>
	/// Flags, so Get combines both axes into one value and GetSliders tests each bit.
	/// </summary>
	[Flags]
	public enum ScrollType : byte { Vertical = 1, Horizontal = 2 }

	internal ControlContainer main_control;

	internal IControl child;

	internal int step;

	private readonly ScrollType type;

	private ScrollSlider vertical;


	private ScrollSlider horizontal;

	private IControl arrow_up, arrow_down, arrow_left, arrow_right;

	private ScrollPreset(ContentRectangle rectangle, IControl child, ScrollSettings settings, ScrollType type, Action on_scroll)
	{
		this.type = type;

		this.child = child;

		step = settings.scroll_step;

		// Set child to draw only on parent. in order to enable scissoring 
		if (child is ControlCollection collection) collection.draw_only_on_parent = true;

		// The main control must exist before the sliders, because they move its content into a new
		// collection.
		GetMainControl(rectangle);

		GetSliders(settings, on_scroll);
	}

	/// <summary>
	/// Scroll value on y axis
	/// </summary>
	public static IControl GetVertical(ContentRectangle rectangle, IControl child, ScrollSettings settings, Action on_scroll = null) =>
		new ScrollPreset(rectangle, child, settings, ScrollType.Vertical, on_scroll).main_control;
	/// <summary>
	/// Scroll value on x axis
	/// </summary>
	public static IControl GetHorizontal(ContentRectangle rectangle, IControl child, ScrollSettings settings, Action on_scroll = null) =>
		new ScrollPreset(rectangle, child, settings, ScrollType.Horizontal, on_scroll).main_control;

	public static IControl Get(ContentRectangle rectangle, IControl child, ScrollSettings settings, Action on_scroll = null)
		=> new ScrollPreset(rectangle, child, settings, ScrollType.Vertical | ScrollType.Horizontal, on_scroll).main_control;

	private void GetMainControl(ContentRectangle rectangle)
	{
		main_control = new ControlContainer(rectangle);

		// Disable drawing outside of the view area
		main_control.Use_scissors = true;

		// This makes sure that pinch to scroll works
		main_control.mouse_pass = false;

		// Setup a resize and scroll event call
		main_control.OnMouseActionHold += OnMouseActionInverse;
		main_control.OnMouseActionScroll += OnMouseScroll;
		main_control.OnSizeChange += OnSizeChange;
	}

	private void GetSliders(ScrollSettings settings, Action on_scroll)
	{
		// Wrap the content in a new collection inside the main control

		ControlCollection new_collection = new ControlCollection(ContentRectangle.Stretched);

		main_control.TransferContent(new_collection);


		// Stack child in the new collection
		new_collection.Transfer(child);

		// Scroll prop
		if (on_scroll == null) on_scroll = UpdateArrows;
		else
		{
			// Copied into a local so the lambda calls the caller's action and not itself once
			// on_scroll is reassigned.
			var _action = on_scroll;
			on_scroll = () =>
			{
				UpdateArrows();
				_action();
			};
		}

		// With both axes, each slider's far end margin grows by scroll_width + margin_ends, so the
		// two bars do not overlap in the corner.
		if (type == (ScrollType.Vertical | ScrollType.Horizontal))
		{
			// v - margin to split the space between both sliders

			horizontal = new ScrollSlider(this, new_collection, false, settings, on_scroll, settings.scroll_width + settings.margin_ends);
			vertical = new ScrollSlider(this, new_collection, true, settings, on_scroll, settings.scroll_width + settings.margin_ends);

			// Setting focus here writes it back into the shared settings object, so the last
			// preset built with these settings owns it.
			settings.focus = c =>
			{
				horizontal.Focus(c);
				vertical.Focus(c);
			};

			// Arrows are transferred after the sliders, so they end up later in the collection
			// than the bars.
			GetVerticalArrows(new_collection, settings);
			GetHorizontalArrows(new_collection, settings);
		}
		else if ((type & ScrollType.Horizontal) > 0)
		{
			horizontal = new ScrollSlider(this, new_collection, false, settings, on_scroll);
			settings.focus = c => horizontal.Focus(c);
			GetHorizontalArrows(new_collection, settings);
		}

		else if ((type & ScrollType.Vertical) > 0)
		{
			vertical = new ScrollSlider(this, new_collection, true, settings, on_scroll);
			settings.focus = c => vertical.Focus(c);
			GetVerticalArrows(new_collection, settings);
		}
	}

	/// <summary>
	/// Arrows start fully transparent; UpdateArrows fades them in or out once sizes are known.
	/// </summary>
	private void GetHorizontalArrows(ControlCollection collection, ScrollSettings settings)
	{
		if (settings.arrow_left != null)
		{
			arrow_left = new Image(settings.arrow_left);
			arrow_left.vertical_alignment = VerticalAlignment.Center;
			arrow_left.Opacity = 0;
			collection.Transfer(arrow_left);
		}

		if (settings.arrow_right != null)
		{
			arrow_right = new Image(settings.arrow_right);
			arrow_right.horizontal_alignment = HorizontalAlignment.Right;
			arrow_right.vertical_alignment = VerticalAlignment.Center;
			arrow_right.Opacity = 0;

			collection.Transfer(arrow_right);
		}
	}

	private void GetVerticalArrows(ControlCollection collection, ScrollSettings settings)
	{
		if (settings.arrow_down != null)
		{
			arrow_down = new Image(settings.arrow_down);
			arrow_down.horizontal_alignment = HorizontalAlignment.Center;
			arrow_down.vertical_alignment = VerticalAlignment.Bottom;
			arrow_down.Opacity = 0;

			collection.Transfer(arrow_down);
		}
		if (settings.arrow_up != null)
		{
			arrow_up = new Image(settings.arrow_up);
			arrow_up.horizontal_alignment = HorizontalAlignment.Center;
			arrow_up.Opacity = 0;

			collection.Transfer(arrow_up);
		}
	}

	/// <summary>
	/// Sliders recalculate their range before the arrows read the child's clamped position.
	/// </summary>
	public void OnSizeChange()
	{
		horizontal?.OnSizeChange();
		vertical?.OnSizeChange();

		UpdateArrows();
	}

	private void OnMouseActionInverse()
	{
		// Middle-button panning is ignored while there is no UI or the control is closing.
		if (main_control.Ui == null) return; // This should normally not happen

		if (main_control.Closing) return;

		horizontal?.OnMouseActionInverse();
		vertical?.OnMouseActionInverse();
	}

	private void OnMouseScroll()
	{
		if (main_control.Ui == null) return;

		if (main_control.Closing) return;

		// Not worth scrolling if both are needed
		if (horizontal != null && vertical != null) return;

		horizontal?.OnMouseScroll();
		vertical?.OnMouseScroll();
	}







	/// <summary>
	/// Arrows hide when the content fits the view or the edge is within 10 pixels of the end. An
	/// arrow that is showing runs a looping two-track animation of opacity and position; checking
	/// the keyframe count keeps a running loop from restarting on every call.
	/// </summary>
	private void UpdateArrows()
	{
		// Size in the main control's space, e.g. 400 tall at zoom 1.5 gives 600.
		float height = child.Size_local_total.Y * child.Zoom_local;
		if (height >= main_control.Size_local.Y)
		{
			if (arrow_down != null)
			{
				// Vanish arrow if its over the end
				if (-child.Location_local.Y > height - main_control.Size_local.Y - 10) arrow_down.SetAnimation(AnimationPresets.Opacity(0, .2f));

				// Make it appear and start the animation if it should appear
				else if (arrow_down.Current_animation == null || arrow_down.Current_animation.Keyframes.Length != 2)
				{
					// Starts at half opacity to match the first keyframe of the pulse.
					arrow_down.Opacity = .5f;
					var a = AnimationPresets.Opacity(1, 1);
					a.Keyframes[0].AddKeyframe(new(.5f), 1);
					// The second track moves the arrow 8 pixels toward the edge it points at and
					// back again.
					a.Add(AnimationPresets.Location(new(0, -8), 1));
					a.Keyframes[1].AddKeyframe(new(new Vector2(0, 0)), 1);

					a.loop = true;
					arrow_down.SetAnimation(a);
				}
			}

			if (arrow_up != null)
			{
				// Vanish arrow if its over the end
				if (child.Location_local.Y > -10) arrow_up.SetAnimation(AnimationPresets.Opacity(0, .2f));

				// Make it appear and start the animation if it should appear
				else if (arrow_up.Current_animation == null || arrow_up.Current_animation.Keyframes.Length != 2)
				{
					arrow_up.Opacity = .5f;
					var a = AnimationPresets.Opacity(1, 1);
					a.Keyframes[0].AddKeyframe(new(.5f), 1);
					a.Add(AnimationPresets.Location(new(0, 8), 1));
					a.Keyframes[1].AddKeyframe(new(new Vector2(0, 0)), 1);

					a.loop = true;
					arrow_up.SetAnimation(a);
				}
			}
		}
		// If the child is smaller than the view screen, then dont show the arrows
		else
		{
			arrow_down?.SetAnimation(AnimationPresets.Opacity(0, .2f));
			arrow_up?.SetAnimation(AnimationPresets.Opacity(0, .2f));
		}

		float width = child.Size_local_total.X * child.Zoom_local;
		if (width >= main_control.Size_local.X)
		{
			if (arrow_right != null)
			{
				// Vanish arrow if its over the end
				if (-child.Location_local.X > width - main_control.Size_local.X - 10) arrow_right.SetAnimation(AnimationPresets.Opacity(0, .2f));

				// Make it appear and start the animation if it should appear
				else if (arrow_right.Current_animation == null || arrow_right.Current_animation.Keyframes.Length != 2)
				{
					arrow_right.Opacity = .5f;
					var a = AnimationPresets.Opacity(1, 1);
					a.Keyframes[0].AddKeyframe(new(.5f), 1);
					a.Add(AnimationPresets.Location(new(-8, 0), 1));
					a.Keyframes[1].AddKeyframe(new(new Vector2(0, 0)), 1);

					a.loop = true;
					arrow_right.SetAnimation(a);
				}
			}

			if (arrow_left != null)
			{
				// Vanish arrow if its over the end
				if (child.Location_local.X > -10) arrow_left.SetAnimation(AnimationPresets.Opacity(0, .2f));

				// Make it appear and start the animation if it should appear
				else if (arrow_left.Current_animation == null || arrow_left.Current_animation.Keyframes.Length != 2)
				{
					arrow_left.Opacity = .5f;
					var a = AnimationPresets.Opacity(1, 1);
					a.Keyframes[0].AddKeyframe(new(.5f), 1);
					a.Add(AnimationPresets.Location(new(8, 0), 1));
					a.Keyframes[1].AddKeyframe(new(new Vector2(0, 0)), 1);

					a.loop = true;
					arrow_left.SetAnimation(a);
				}
			}
		}
		// If the child is smaller than the view screen, then dont show the arrows
		else
		{
			arrow_right?.SetAnimation(AnimationPresets.Opacity(0, .2f));
			arrow_left?.SetAnimation(AnimationPresets.Opacity(0, .2f));
		}
	}


}
