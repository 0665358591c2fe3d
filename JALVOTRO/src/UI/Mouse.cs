/*
 * Tracks the pointer over the UI. UpdateControl records which control is under the pointer and
 * switches the focused Control only when nothing holds it. UpdateState runs once per frame and
 * turns the raw button state into an Up, Pressed, Holding, Released cycle. That cycle calls
 * MousePress, MouseHold, MouseRelease and MouseWheel on the Control and raises press, hold and
 * scroll events along its parent chain. Still time and the time since the last press accumulate
 * from the frame time.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using JALVOTRO.Engine;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using System;
using KeyState = JALVOTRO.Utility.KeyState;

namespace JALVOTRO.UI
{
    public class Mouse
    {
        public IControl Control { get; private set; }
        /// <summary>
        /// The control actually under the pointer this frame; it can differ from Control while a
        /// lock or a held button stops the switch.
        /// </summary>
        private IControl actual_control = null;
        public MouseState State { get; private set; }
        public MouseButton Button { get; private set; }
        public bool Mouse_button_holding => State == MouseState.Pressed || State == MouseState.Holding || State == MouseState.Released;
        public int Scroll_value { get; private set; }
        Point position;
        public Point Position
        {
            get => position;
            set
            {
                // Past_position changes only here, so the still-time check compares against the
                // value from the previous set.
                Past_position = position;
                position = value;
            }
        }
        public Point Past_position { get; private set; }
        public Point Pressed_position { get; private set; }
        public float Still_time { get; private set; }
        public float Last_pressed_time { get; private set; }
        bool still_time_invoked = false;
        public bool control_lock = false;

        public void UpdateControl(IControl new_control, bool force = false)
        {
            // OnExit and OnEnter fire only on the change between no control and some control, not
            // when the pointer moves from one control to another.
            if (new_control is null && actual_control is not null)
            {
                OnExit?.Invoke();
            }
            else if (new_control is not null && actual_control is null)
            {
                OnEnter?.Invoke();
            }
            actual_control = new_control;
            if (!force)
            {
                // While a button is held, Control keeps the pressed control even if the pointer
                // leaves it; force overrides this and the lock.
                if (control_lock || Control == new_control || Mouse_button_holding)
                {
                    return;
                }
            }
            Control?.MouseLeave(this);
            Control = new_control;
            Control?.MouseEnter(this);
            still_time_invoked = false;
        }

        bool control_pressed = false;
        public void UpdateState(InputMouse mouse, float time, UIHandler ui, bool active)
        {
            Scroll_value = mouse.scroll_wheel;
            if (active)
            {
                if (Past_position == position)
                {
                    Still_time += time;
                    // OnMouseStillTime fires once per still period; any movement or control change
                    // clears still_time_invoked so it can fire again.
                    if (!still_time_invoked && Control is not null && Still_time > Control.mouse_still_time)
                    {
                        still_time_invoked = true;
                        Control.OnMouseStillTime.Invoke();
                    }
                }
                else
                {
                    Still_time = 0;
                    still_time_invoked = false;
                    Control?.OnMouseMove.Invoke();
                }
            }
            bool button_press = false;
            Button = MouseButton.None;
            if (active)
            {
                // Only one button is recorded per frame: left wins over right and right over
                // middle. The gamepad X button also counts as right.
                if (mouse.left == KeyState.Pressed || mouse.left == KeyState.Holding)
                {
                    Button |= MouseButton.Left;
                    button_press = true;
                }
                else if (mouse.right == KeyState.Pressed || mouse.right == KeyState.Holding ||
                    (GameEngine.Last is not null && GameEngine.Last.Keys.Game_pad.GetButton(Buttons.X, KeyState.Pressed)))
                {
                    Button |= MouseButton.Right;
                    button_press = true;
                }
                else if (mouse.middle == KeyState.Pressed || mouse.middle == KeyState.Holding)
                {
                    Button |= MouseButton.Middle;
                    button_press = true;
                }
            }
            else if (mouse.left == KeyState.Pressed || mouse.right == KeyState.Pressed || mouse.middle == KeyState.Pressed)
            {
                OnMousePress?.Invoke();
            }

            if (button_press) ui.last_mouse = true;

            if (button_press && Control is not null)
            {
                // State still holds last frame's value here, so the press event bubbles only on
                // the first frame of a press, while the hold event below bubbles on every frame
                // the button is down.
                if (State == MouseState.Released || State == MouseState.Up)
                {
                    IControl control = Control;
                    while (control is not null)
                    {
                        control.OnMouseActionPress.Invoke();
                        control = control.Parent;
                    }
                }
                IControl con = Control;
                while (con is not null)
                {
                    con.OnMouseActionHold.Invoke();
                    con = con.Parent;
                }
            }
            if (Control is not null && Scroll_value != 0 && active)
            {
                IControl control = Control;
                while (control is not null)
                {
                    control.OnMouseActionScroll.Invoke();
                    control = control.Parent;
                }
            }

            switch (State)
            {
                case MouseState.Up:
                    if (button_press)
                    {
                        Pressed_position = position;
                        State = MouseState.Pressed;
                        ui.MouseChangeFocus();
                        OnMousePress?.Invoke();
                        if (Control is not null && (Control.button & Button) > 0)
                        {
                            Control.MousePress(this);
                            control_pressed = true;
                        }
                    }
                    break;
                case MouseState.Pressed:
                    if (button_press)
                    {
                        State = MouseState.Holding;
                        if (Control is not null && (Control.button & Button) > 0)
                        {
                            Control.MouseHold(this);
                        }
                    }
                    else
                    {
                        State = MouseState.Released;
                        // Button is None on the release frame, so the bit test alone fails;
                        // control_pressed records that MousePress reached the control, so the
                        // release is still delivered.
                        if (((Control is not null && ((Control.button & Button) > 0))) || (control_pressed))
                        {
                            Control?.MouseRelease(this);
                            control_pressed = false;
                        }
                    }
                    break;
                case MouseState.Holding:
                    if (!button_press)
                    {
                        State = MouseState.Released;
                        if (((Control is not null && ((Control.button & Button) > 0))) || (control_pressed))
                        {
                            if (Control is not null)
                            {
                                // After a hold, the release reaches the pressed control only if
                                // the pointer is still on it, unless the control sets
                                // require_collision_for_mouse_release to false.
                                if (actual_control == Control || !Control.require_collision_for_mouse_release)
                                {
                                    Control.MouseRelease(this);
                                }
                            }
                            control_pressed = false;
                        }
                    }
                    else if (Control is not null && (Control.button & Button) > 0)
                    {
                        Control.MouseHold(this);
                    }
                    break;
                case MouseState.Released:
                    if (button_press)
                    {
                        Pressed_position = position;
                        State = MouseState.Pressed;
                        if (Control is not null && (Control.button & Button) > 0)
                        {
                            Control.MousePress(this);
                            control_pressed = true;
                        }
                    }
                    else
                    {
                        // Released lasts a single frame without a new press; on returning to Up,
                        // MouseEnter is called again on the current Control.
                        State = MouseState.Up;
                        Control?.MouseEnter(this);
                    }
                    break;
            }
            if (Scroll_value != 0 && active)
            {
                Control?.MouseWheel(this);
            }

            if (button_press)
            {
                // Last_pressed_time counts seconds since the last frame with a button down and
                // stays at 0 while any button is held.
                Last_pressed_time = 0f;
            }
            else
            {
                Last_pressed_time += time;
            }
        }

        public event Action OnMousePress;
        public event Action OnEnter;
        public event Action OnExit;
    }
}
