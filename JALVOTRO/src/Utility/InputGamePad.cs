/*
 * Tracks one game pad across frames. Update takes a state, or reads it from the pad by ID when
 * none is passed. It stores each button's KeyState in an array indexed by position in the cached
 * Buttons enum values. It also shifts stick and trigger readings so the previous frame's values
 * stay available. Every query reads these stored values, so it reflects the last Update call.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace JALVOTRO.Utility {
	public class InputGamePad {

		/// <summary>
		/// Enum values are cached once; a button's slot in the Buttons array is its index here,
		/// found by GetID.
		/// </summary>
		private static readonly Buttons[] values = (Buttons[])typeof(Buttons).GetEnumValues();

		public int ID { get; private set; }

		public KeyState[] Buttons { get; private set; }

		/// <summary>
		/// Set from the state on every Update; the manager clears it before polling and drops pads
		/// that are still false afterwards.
		/// </summary>
		public bool last_connected;
		//Buttons
		//a, b, x, y
		//up, down, left, right
		//trigger(huge shoulder), shoulder
		//joystick left button right button

		//Thumb sticks
		public VectorPast thumb_stick_left;
		public VectorPast thumb_stick_right;
		
		//Trigger
		public FloatPast trigger_left;
		public FloatPast trigger_right;

		public InputGamePad(int id) {
			ID = id;

			Buttons = new KeyState[typeof(Buttons).GetEnumValues().Length];
			thumb_stick_left = new VectorPast();
			thumb_stick_right = new VectorPast();
			trigger_left = new FloatPast();
			trigger_right = new FloatPast();
		}
		public void SetVibration(float left, float right) {
			GamePad.SetVibration(ID, left, right);
		}

		public bool Update(GamePadState? state = null) {
			bool flag = false;
			GamePadState pad_state = state ?? GamePad.GetState(ID);
			last_connected = pad_state.IsConnected;

			flag |= thumb_stick_left.Update(pad_state.ThumbSticks.Left);
			flag |= thumb_stick_right.Update(pad_state.ThumbSticks.Right);
			flag |= trigger_left.Update(pad_state.Triggers.Left);
			flag |= trigger_right.Update(pad_state.Triggers.Right);

			// Any held button makes Update return true, but a release alone does not, unless a
			// stick or trigger also moved.
			for (int i = 0; i < Buttons.Length; i++) {
				bool down = pad_state.IsButtonDown(values[i]);
				if (down) {
					flag = true;
				}
				InputKey.NextState(ref Buttons[i], down);
			}
			return flag;
		}
		public void Clear() {
			for (int i = 0; i < Buttons.Length; i++) {
				Buttons[i] = KeyState.Up;
			}
		}

		public bool GetButton(Buttons button, KeyState state) {
			int id = GetID(button);
			// A Holding query also accepts a stored Pressed state.
			if (Buttons[id] == state || (state == KeyState.Holding && Buttons[id] == KeyState.Pressed)) {
				return true;
			}
			return false;
		}

		public KeyState GetButtonState(Buttons button) {
			return Buttons[GetID(button)];
		}

		private static int GetID(Buttons button) {
			for (int i = 0; i < values.Length; i++) {
				if (values[i] == button) {
					return i;
				}
			}
			// A button not found in the cached values falls back to slot 0 instead of throwing.
			return 0;
		}

		public struct VectorPast {
			public Vector2 current;
			public Vector2 past;

			public Vector2 Delta {
				get {
					return current - past;
				}
			}
			public bool Center {
				get {
					// True when the stick lies within radius 0.5; (0.3, 0.4) has length exactly
					// 0.5 and counts as centred.
					return current.Length() <= 0.5f;
				}
			}
			public bool Center_past {
				get {
					return past.Length() <= 0.5f;
				}
			}

			/// <summary>
			/// Returns true only when the reading changed since the previous Update, so a stick
			/// held still at full tilt reports false.
			/// </summary>
			public bool Update(Vector2 value) {
				past = current;
				current = value;
				return Delta != Vector2.Zero;
			}

			public static implicit operator Vector2(VectorPast value) {
				return value.current;
			}
		}
		public struct FloatPast {
			public float current;
			public float past;

			public float Delta {
				get {
					return current - past;
				}
			}

			public bool Update(float value) {
				past = current;
				current = value;
				return Delta != 0;
			}

			public static implicit operator float(FloatPast value) {
				return value.current;
			}
		}
	}
}
