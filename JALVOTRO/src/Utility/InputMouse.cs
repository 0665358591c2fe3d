/*
 * Converts one mouse snapshot per frame into button transitions, a clamped cursor position, a
 * scroll delta, an idle-frame count and the position where each main button was last pressed.
 * Every public Update overload, including PressLeft, PressRight and Place, ends in Update(state,
 * bounds, is_active). The synthetic overloads build a state at a chosen position, reuse
 * last_scroll_value so the scroll delta is zero, and pass an effectively unbounded rectangle as
 * active. Gamepad 0 also feeds in: its right trigger acts as the left button, and its left
 * thumbstick moves the cursor while gamepad_override is set.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System;

namespace JALVOTRO.Utility {

    /// <summary>
    /// InputMouse wraps Microsoft.Xna.Framework.Input.Mouse implementation into a sort of compact class for our own purposes.
    /// </summary>
    public class InputMouse {

        /// <summary>
        /// Snapshot from the latest Update call; MouseOnWindow reads it rather than polling the
        /// mouse.
        /// </summary>
        private MouseState state;
        /// <summary>
        /// Cumulative wheel value from the previous frame, which the per-frame delta is measured
        /// against.
        /// </summary>
        private int last_scroll_value;

        /// <summary>
        /// Counts consecutive in-window frames with no movement, scrolling or main button down; it
        /// resets to 0 on any activity or when the mouse is released.
        /// </summary>
        public int idle_frames;
        public int scroll_wheel;

        /// <summary>
        /// Set from outside this class; GetScreenPosition clears it once the physical mouse moves.
        /// </summary>
        public bool gamepad_override;

        public KeyState left;
        public KeyState right;
        public KeyState middle;
        public KeyState back;
        public KeyState forward;

        /// <summary>
        /// Latched while left input is suppressed after a right-button hold.
        /// </summary>
        public bool left_cancel;
        public bool left_cancel_this_frame;
        public bool right_cancel;
        public bool middle_cancel;

        /// <summary>
        /// OS position from the previous frame, compared against the current one to detect physical
        /// movement.
        /// </summary>
        private Vector2 mouse_screen_raw_last;

        /// <summary>
        /// The raw value can go out of bounds; mouse_screen is the same point clamped to the window
        /// size.
        /// </summary>
        public Vector2 mouse_screen_raw;
        public Vector2 mouse_screen;

        /// <summary>
        /// Captured only on the Pressed frame, so each value stays fixed while the button is held
        /// and after it is released.
        /// </summary>
        public Vector2 mouse_screen_left;
        public Vector2 mouse_screen_right;
        public Vector2 mouse_screen_middle;

        public InputMouse() {
            state = Mouse.GetState();
            // Seeding this keeps the first Update from reporting the whole accumulated wheel value
            // as a scroll delta.
            last_scroll_value = state.ScrollWheelValue;
        }

        public void PressLeft() {
            // Feeds a left-down state at the current clamped position through the same path as
            // real input.
            Update(new MouseState((int)mouse_screen.X, (int)mouse_screen.Y, last_scroll_value, ButtonState.Pressed, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
        }

        public void PressRight() {
            Update(new MouseState((int)mouse_screen.X, (int)mouse_screen.Y, last_scroll_value, ButtonState.Released, ButtonState.Released, ButtonState.Pressed, ButtonState.Released, ButtonState.Released));
        }

        public void Place(Vector2 position) {
            // Because bounds start at the origin, a negative coordinate fails MouseOnWindow and
            // releases everything.
            Update(new MouseState((int)position.X, (int)position.Y, last_scroll_value, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
        }

        public void Update() {
            Update(new MouseState((int)mouse_screen.X, (int)mouse_screen.Y, last_scroll_value, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
        }

        public void Update(MouseState state) {
            Update(state, new Rectangle(int.MinValue, int.MinValue, int.MaxValue, int.MaxValue), true);
        }

        public void Update(Rectangle bounds, bool is_active) {
            Update(Mouse.GetState(), bounds, is_active);
        }

        /// <summary>
        /// Outside the window or while inactive, all buttons are reset without passing through
        /// Released.
        /// </summary>
        public void Update(MouseState state, Rectangle bounds, bool is_active) {
            // Must be stored first, because MouseOnWindow and every later step read this field.
            this.state = state;

            if (!MouseOnWindow(bounds, is_active)) {
                ReleaseMouse();
                return;
            }

            // The order matters: idle counting needs the new position and button states, and press
            // positions need this frame's button transitions.
            GetScreenPosition(bounds);
            UpdateState(bounds, is_active);
            CalculateIdleFrames();
            GetPressedPositions();

            // Side buttons are skipped by the cancel logic and have no recorded press position.
            InputKey.NextState(ref back, state.XButton1 == ButtonState.Pressed);
            InputKey.NextState(ref forward, state.XButton2 == ButtonState.Pressed);
        }

        private void CalculateIdleFrames() {
            // Compares the clamped position with the raw OS position, so idleness needs the
            // pointer to be inside the window bounds and still.
            if (mouse_screen.X == state.Position.X && mouse_screen.Y == state.Position.Y && scroll_wheel == 0 && left == KeyState.Up && middle == KeyState.Up && right == KeyState.Up) {
                idle_frames++;
            } else {
                idle_frames = 0;
            }
        }

        private void GetScreenPosition(Rectangle bounds) {
            // Starting from the previous raw value lets thumbstick offsets build up across frames.
            Vector2 raw = mouse_screen_raw;

            if (gamepad_override) {

                // The thumbstick drives the cursor at 30 px per frame at full tilt, until the real
                // mouse moves and override is dropped.
                if (mouse_screen_raw_last == state.Position.ToVector2()) {
                    GamePadState gt_state = GamePad.GetState(0);
                    // For example, a stick at X 0.5 moves the cursor 15 px right. Y is subtracted
                    // because stick-up is positive while screen Y grows downward.
                    raw.X += gt_state.ThumbSticks.Left.X * 30f;
                    raw.Y -= gt_state.ThumbSticks.Left.Y * 30f;
                } else {
                    gamepad_override = false;
                    raw = state.Position.ToVector2();
                }

            } else {
                raw = state.Position.ToVector2();
            }

            mouse_screen_raw = new Vector2(raw.X, raw.Y);
            // Clamped to 0..Width inclusive, although MouseOnWindow rejects X == Width.
            mouse_screen.X = Math.Max(Math.Min(mouse_screen_raw.X, bounds.Width), 0f);
            mouse_screen.Y = Math.Max(Math.Min(mouse_screen_raw.Y, bounds.Height), 0f);
            // Records the OS position, not the stick-adjusted one, so only physical movement
            // clears the override.
            mouse_screen_raw_last = state.Position.ToVector2();
        }

        private void GetPressedPositions() {
            if (left == KeyState.Pressed) {
                mouse_screen_left = mouse_screen;
            }
            if (right == KeyState.Pressed) {
                mouse_screen_right = mouse_screen;
            }
            if (middle == KeyState.Pressed) {
                mouse_screen_middle = mouse_screen;
            }
        }

        private void UpdateState(Rectangle bounds, bool is_active) {
            // Reset every frame, so the flag is true on a single frame only.
            left_cancel_this_frame = false;
            CheckForCancel();
            UpdateScrollWheel();
        }

        private void CheckForCancel() {
            GamePadState gamepad_state = GamePad.GetState(0);

            // While the latch is set, left is not advanced and keeps the Up value forced below.
            if (!left_cancel) {
                bool button_left = gamepad_state.IsButtonDown(Buttons.RightTrigger);
                // The gamepad right trigger also acts as the left button.
                InputKey.NextState(ref left, state.LeftButton == ButtonState.Pressed || button_left);
            }

            // Holding right cancels left, which stays Up until the left button is physically
            // released. left_cancel_this_frame marks only the first cancelled frame.
            if (right == KeyState.Holding || (left_cancel && state.LeftButton != ButtonState.Released)) {
                left = KeyState.Up;
                if (!left_cancel) {
                    left_cancel_this_frame = true;
                }
                left_cancel = true;
            } else {
                // When the latch clears, left has not been advanced this frame, so it stays Up
                // until the next frame.
                if (left_cancel && state.LeftButton == ButtonState.Released) {
                    left_cancel = false;
                }
            }

            if (!right_cancel) {
                InputKey.NextState(ref right, state.RightButton == ButtonState.Pressed);
            }
            if (!middle_cancel) {
                InputKey.NextState(ref middle, state.MiddleButton == ButtonState.Pressed);
            }
        }

        private void UpdateScrollWheel() {
            // For example, a wheel going from 360 to 480 gives scroll_wheel 120.
            scroll_wheel = state.ScrollWheelValue - last_scroll_value;
            last_scroll_value = state.ScrollWheelValue;
        }

        private void ReleaseMouse() {
            // Positions are left unchanged, so mouse_screen keeps the last in-window value.
            left = right = middle = back = forward = KeyState.Up;
            left_cancel = false;
            right_cancel = false;
            middle_cancel = false;
            scroll_wheel = 0;
            idle_frames = 0;
            // Resyncing here avoids a large scroll delta when the pointer comes back.
            last_scroll_value = state.ScrollWheelValue;
        }

        /// <summary>
        /// Only Width and Height are used, measured from 0. With Width 800, X 799 is inside and X
        /// 800 is outside.
        /// </summary>
        public bool MouseOnWindow(Rectangle bounds, bool is_active) {
            if (!is_active) {
                return false;
            }
            if (state.Position.X < 0 || state.Position.X >= bounds.Width) {
                return false;
            }
            if (state.Position.Y < 0 || state.Position.Y >= bounds.Height) {
                return false;
            }
            return true;
        }
    }
}
