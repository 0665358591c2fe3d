/*
 * Maps a Panel's mouse events onto a four-value State and fires OnButtonPress on either press or
 * release, depending on button_press_on_release. Every actual state change goes through
 * Current_state, which calls StateChange to queue a redraw and raise OnStateChange. Disabling a
 * button hides it from the mouse and resets its state to Enabled before OnDisabled runs.
 */
using System.Numerics;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using PriraVio.Utility;
using SDL2;
using JALVOTRO.Utility;

namespace JALVOTRO.UI.Control;

public class Button : Panel
{
	public enum State
	{
		Enabled = 0, Hover = 1, Pressed = 2, Released = 3,
	}

	private State state = State.Enabled;

	private bool enabled = true;

	public State Current_state
	{
		get => state;
		set
		{
			// Returning on an equal value means StateChange, and so the redraw and event, only
			// runs on a real transition.
			if (state == value) return;
			state = value;
			StateChange();
		}
	}

	public bool Enabled
	{
		get => enabled;
		set
		{
			if (enabled == value) return;
			enabled = value;
			// A disabled button stops receiving mouse events because its mouse visibility follows
			// this flag.
			Mouse_visible = enabled;

			if (enabled) OnEnabled.Invoke();
			else
			{
				Current_state = State.Enabled;     // Fast forward state change
				OnDisabled.Invoke();
			}
		}
	}

	/// <summary>
	/// When true, OnButtonPress fires in MouseRelease; when false, it fires in MousePress, so each
	/// click raises it once.
	/// </summary>
	public bool button_press_on_release = true;

	public ControlEvent OnButtonPress;

	public ControlEvent OnEnabled;
	public ControlEvent OnDisabled;

	public ControlEvent OnStateChange;

	public Button(ContentRectangle rectangle, ISpriteUI graphics) : base(rectangle, graphics)
	{
		// So it doesnt activate when you lift your pen somewhere else
		require_collision_for_mouse_release = true;
	}

	public Button(ISpriteUI graphics) : base(new ContentRectangle(0, 0, graphics.Width, graphics.Width, 1f), graphics)
	{
		// So it doesnt activate when you lift your pen somewhere else
		require_collision_for_mouse_release = true;
	}

	internal override void MouseEnter(Mouse mouse)
	{
		if (!enabled) return;

		Current_state = State.Hover;
		base.MouseEnter(mouse);
	}

	internal override void MouseLeave(Mouse mouse)
	{
		// There is no enabled check here, so leaving always returns the state to Enabled.
		Current_state = State.Enabled;
		base.MouseLeave(mouse);
	}

	internal override void MouseRelease(Mouse mouse)
	{
		if (!enabled) return;

		Current_state = State.Released;
		if (button_press_on_release) OnButtonPress.Invoke();
		base.MouseRelease(mouse);
	}

	internal override void MousePress(Mouse mouse)
	{
		if (!enabled) return;

		Current_state = State.Pressed;
		if (!button_press_on_release) OnButtonPress.Invoke();
		base.MousePress(mouse);
	}

	/// <summary>
	/// Virtual, so subclasses can react to state changes; the redraw is requested before listeners
	/// run.
	/// </summary>
	internal virtual void StateChange()
	{
		MakeDirtyDraw();
		OnStateChange.Invoke();
	}
}
