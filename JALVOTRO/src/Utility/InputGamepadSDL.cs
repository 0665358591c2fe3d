/*
 * Reads raw SDL joystick data into four MonoGame GamePadState slots. Update resets every slot to a
 * default state, then opens each joystick SDL reports. For those SDL recognises as game
 * controllers, it fills the slot matching the device index with dead-zoned stick and trigger
 * values and a button mask. The mask comes from one of two fixed layouts, chosen by the joystick's
 * name. Reading the buttons also rebuilds the debug string.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using SDL2;
using System;

namespace JALVOTRO.Utility {
#pragma warning disable IDE1006 // Naming Styles
	internal class InputGamepadSDL {
#pragma warning restore IDE1006 // Naming Styles
		/// <summary>
		/// Static so that SDL_Init runs once per process, however many instances are created.
		/// </summary>
		private static bool initialized;
		/// <summary>
		/// Stick values strictly inside plus or minus 0.15 are zeroed; trigger values must exceed
		/// it to count.
		/// </summary>
		private float dead_zone = 0.15f;

		private GamePadState[] states;

		/// <summary>
		/// SDL device index of the joystick currently being read by Update(IntPtr).
		/// </summary>
		private int device_index;

		/// <summary>
		/// Overwritten for each joystick that is read, so after Update it describes the last one
		/// processed.
		/// </summary>
		public string debug;

		public int Devices {
			get {
				// Always the slot count (4), not the number of connected controllers.
				return states.Length;
			}
		}

		public InputGamepadSDL() {
			if (!initialized) {
				SDL.SDL_Init(SDL.SDL_INIT_JOYSTICK | SDL.SDL_INIT_GAMECONTROLLER);
				initialized = true;
			}
			states = new GamePadState[4];
		}

		public GamePadState GetState(int id) {
			return states[id];
		}

		public void Update() {
			for(int i = 0; i < states.Length; i++) {
				// Default states report IsConnected as false, so slots not refilled below read as
				// disconnected this frame.
				states[i] = new GamePadState();
			}
			SDL.SDL_JoystickUpdate();
			int joysticks = SDL.SDL_NumJoysticks();

			for (int i = 0; i < joysticks; i++) {
				// Stored in a field because the private Update overload reads the slot from it
				// instead of taking a parameter.
				device_index = i;
				Update(SDL.SDL_JoystickOpen(i));
			}
		}

		private void Update(IntPtr id) {
			int gamepad_id = device_index;
			// The SDL device index is used as the slot index, so indices below zero or past the last
			// slot are skipped, as are devices SDL does not treat as game controllers.
			if (gamepad_id < 0 || gamepad_id >= states.Length || SDL.SDL_IsGameController(gamepad_id) == SDL.SDL_bool.SDL_FALSE) {
				return;
			}

			states[gamepad_id] = new GamePadState(
				GetLeftThumbStick(id),
				GetRightThumbStick(id),
				GetLeftTrigger(id),
				GetRightTrigger(id),
				GetButtons(id)
				);
		}

		private Vector2 GetLeftThumbStick(IntPtr id) {
			// Raw axes are 16-bit, so dividing by 32767 gives roughly -1 to 1; a raw 4000 becomes
			// about 0.122 and falls inside the dead zone.
			float x = SDL.SDL_JoystickGetAxis(id, 0) / 32767.0f;
			if (x < dead_zone && x > -dead_zone) {
				x = 0;
			}
			float y = SDL.SDL_JoystickGetAxis(id, 1) / 32767.0f;
			if (y < dead_zone && y > -dead_zone) {
				y = 0;
			}
			// Y is negated, so a raw -32767 comes out as +1.
			return new Vector2(x, -y);
		}
		private Vector2 GetRightThumbStick(IntPtr id) {
			float x = SDL.SDL_JoystickGetAxis(id, 2) / 32767.0f;
			if (x < dead_zone && x > -dead_zone) {
				x = 0;
			}
			float y = SDL.SDL_JoystickGetAxis(id, 3) / 32767.0f;
			if (y < dead_zone && y > -dead_zone) {
				y = 0;
			}
			return new Vector2(x, -y);
		}

		private float GetLeftTrigger(IntPtr id) {
			float value = SDL.SDL_JoystickGetAxis(id, 4) / 32767.0f;

			// Values at or below the dead zone, including any negative reading, return 0.
			if (value > dead_zone) return value;
			return 0;
		}
		private float GetRightTrigger(IntPtr id) {
			float value = SDL.SDL_JoystickGetAxis(id, 5) / 32767.0f;

			if (value > dead_zone) return value;
			return 0;
		}

		private Buttons GetButtons(IntPtr id) {
			string name = SDL.SDL_JoystickName(id).ToLower();
			GetDebugData(id);
			// Names containing any of these substrings use the PlayStation layout; every other
			// name falls back to the Xbox layout.
			if (name.Contains("dual") || name.Contains("sony") || name.Contains("playstation")) {
				return GetPlaystationButtons(id);
			}
			return GetXBOXButtons(id);
		}
		/// <summary>
		/// Maps fixed SDL button indices to MonoGame buttons; in this layout the dpad is read from
		/// buttons, not from a hat.
		/// </summary>
		private Buttons GetPlaystationButtons(IntPtr id) {
			Buttons buttons = 0;

			int control_count = SDL.SDL_JoystickNumButtons(id);
			if (SDL.SDL_JoystickGetButton(id, 0) > 0) {
				buttons |= Buttons.A;
			}
			if (SDL.SDL_JoystickGetButton(id, 1) > 0) {
				buttons |= Buttons.B;
			}
			if (SDL.SDL_JoystickGetButton(id, 2) > 0) {
				buttons |= Buttons.X;
			}
			if (SDL.SDL_JoystickGetButton(id, 3) > 0) {
				buttons |= Buttons.Y;
			}
			if (SDL.SDL_JoystickGetButton(id, 4) > 0) {
				buttons |= Buttons.Back;
			}
			if (SDL.SDL_JoystickGetButton(id, 6) > 0) {
				buttons |= Buttons.Start;
			}
			if (SDL.SDL_JoystickGetButton(id, 7) > 0) {
				buttons |= Buttons.LeftStick;
			}
			if (SDL.SDL_JoystickGetButton(id, 8) > 0) {
				buttons |= Buttons.RightStick;
			}
			if (SDL.SDL_JoystickGetButton(id, 9) > 0) {
				buttons |= Buttons.LeftShoulder;
			}
			if (SDL.SDL_JoystickGetButton(id, 10) > 0) {
				buttons |= Buttons.RightShoulder;
			}
			if (SDL.SDL_JoystickGetButton(id, 15) > 0) {
				buttons |= Buttons.BigButton;
			}
			if (SDL.SDL_JoystickGetButton(id, 11) > 0) {
				buttons |= Buttons.DPadUp;
			}
			if (SDL.SDL_JoystickGetButton(id, 12) > 0) {
				buttons |= Buttons.DPadDown;
			}
			if (SDL.SDL_JoystickGetButton(id, 13) > 0) {
				buttons |= Buttons.DPadLeft;
			}
			if (SDL.SDL_JoystickGetButton(id, 14) > 0) {
				buttons |= Buttons.DPadRight;
			}
			return buttons;
		}
		private Buttons GetXBOXButtons(IntPtr id) {
			Buttons buttons = 0;

			
			int control_count = SDL.SDL_JoystickNumButtons(id);
			if (SDL.SDL_JoystickGetButton(id, 0) > 0) {
				buttons |= Buttons.A;
			}
			if (SDL.SDL_JoystickGetButton(id, 1) > 0) {
				buttons |= Buttons.B;
			}
			if (SDL.SDL_JoystickGetButton(id, 2) > 0) {
				buttons |= Buttons.X;
			}
			if (SDL.SDL_JoystickGetButton(id, 3) > 0) {
				buttons |= Buttons.Y;
			}
			if (SDL.SDL_JoystickGetButton(id, 4) > 0) {
				buttons |= Buttons.LeftShoulder;
			}
			if (SDL.SDL_JoystickGetButton(id, 5) > 0) {
				buttons |= Buttons.RightShoulder;
			}
			if (SDL.SDL_JoystickGetButton(id, 6) > 0) {
				buttons |= Buttons.Back;
			}
			if (SDL.SDL_JoystickGetButton(id, 7) > 0) {
				buttons |= Buttons.Start;
			}
			if (SDL.SDL_JoystickGetButton(id, 8) > 0) {
				buttons |= Buttons.LeftStick;
			}
			if (SDL.SDL_JoystickGetButton(id, 9) > 0) {
				buttons |= Buttons.RightStick;
			}
			
			// Only an exact match with one of these four values sets a dpad flag, so any other hat
			// value sets none.
			byte dpad = SDL.SDL_JoystickGetHat(id, 0);
			if (dpad == 1) {
				buttons |= Buttons.DPadUp;
			}
			if (dpad == 2) {
				buttons |= Buttons.DPadRight;
			}
			if (dpad == 8) {
				buttons |= Buttons.DPadLeft;
			}
			if (dpad == 4) {
				buttons |= Buttons.DPadDown;
			}
			return buttons;
		}
		/// <summary>
		/// Appends each pressed button, each axis with magnitude above 1000 and each non-zero hat,
		/// scanning indices 0 to 63, to the joystick's lower-cased name, one entry per line.
		/// </summary>
		private void GetDebugData(IntPtr id) {
			debug = SDL.SDL_JoystickName(id).ToLower();
			for (int i = 0; i < 64; i++) {
				if (SDL.SDL_JoystickGetButton(id, i) > 0){
					debug += "\n Button " + i;
				}
			}
			for (int i = 0; i < 64; i++) {
				short value = SDL.SDL_JoystickGetAxis(id, i);
				if (value < 0) {
					value = (short)-value;
				}
				if (value > 1000) {
					debug += "\n Axis " + i + " " + value;
				}
			}
			for (int i = 0; i < 64; i++) {
				if (SDL.SDL_JoystickGetHat(id, i) != 0) {
					debug += "\n Hat " + i + " " + SDL.SDL_JoystickGetHat(id, i);
				}
			}
		}
	}
}
