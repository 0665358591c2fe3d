/*
 * Merges every connected pad into one input source. Each Update refreshes the SDL slot states and
 * creates or updates an InputGamePad for each connected slot. It then combines their sticks and
 * triggers into shared aggregate values and discards pads not seen this frame. Button queries
 * succeed if any tracked pad matches.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using PriraVio.Utility;

namespace JALVOTRO.Utility {
	public class InputGamePadManager {
		private InputGamepadSDL sdl;
		private GrowArray<InputGamePad> devices;

		public int Devices {
			get {
				return devices.Count;
			}
		}

		private InputGamePad.VectorPast thumb_stick_left;
		private InputGamePad.VectorPast thumb_stick_right;
		
		private InputGamePad.FloatPast trigger_left;
		private InputGamePad.FloatPast trigger_right;
		
		/// <summary>
		/// These getters return copies of the structs, so calling Update on the result leaves the
		/// manager's values unchanged.
		/// </summary>
		public InputGamePad.VectorPast Thumb_stick_left {
			get {
				return thumb_stick_left;
			}
		}
		public InputGamePad.VectorPast Thumb_stick_right {
			get {
				return thumb_stick_right;
			}
		}
		public InputGamePad.FloatPast Trigger_left {
			get {
				return trigger_left;
			}
		}
		public InputGamePad.FloatPast Trigger_right {
			get {
				return trigger_right;
			}
		}
		public InputGamePadManager() {
			devices = new GrowArray<InputGamePad>(8);
			sdl = new InputGamepadSDL();
		}
		public bool Update() {
			bool flag = false;
			for (int i = 0; i < devices.Count; i++) {
				// Reset first, so only pads whose InputGamePad.Update runs below end up marked as
				// connected.
				devices[i].last_connected = false;
			}
			sdl.Update();
			for (int i = 0; i < sdl.Devices; i++) {
				GamePadState state = GetState(i);
				if (state.IsConnected) {
					flag |= UpdateDevice(i, state);
				}
			}
			// Runs before the removal loop, so a pad that disconnected this frame still
			// contributes its previous readings once.
			GetSumOfInputs();

			// Walks backwards so that RemoveAt cannot shift an unvisited pad into the index just
			// checked.
			for (int i = devices.Count - 1; i >= 0; i--) {
				if (!devices[i].last_connected) {
					devices.RemoveAt(i);
				}
			}
			return flag;
		}
		public void Clear() {
			for (int i = 0; i < devices.Count; i++) {
				devices[i].Clear();
			}
		}

		public bool GetButton(Buttons button, KeyState state) {
			for (int i = 0; i < devices.Count; i++) {
				if (devices[i].GetButton(button, state)) {
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Looks the pad up by slot id and creates one when that slot has none yet, so a newly
		/// connected controller joins on its first connected frame.
		/// </summary>
		private bool UpdateDevice(int id, GamePadState state) {
			for (int i = 0; i < devices.Count; i++) {
				if (devices[i].ID == id) {
					return devices[i].Update(state);
				}
			}
			devices.Add(new InputGamePad(id));
			return devices.Last.Update(state);
		}

		/// <summary>
		/// Per axis, same-signed readings keep the largest magnitude (0.5 then 0.9 gives 0.9).
		/// Opposite signs let the later pad in the list win (0.8 then -0.3 gives -0.3), and zero
		/// readings change nothing. Triggers take the maximum, starting from 0.
		/// </summary>
		private void GetSumOfInputs() {
			Vector2 left_stick = Vector2.Zero;
			Vector2 right_stick = Vector2.Zero;
			float left_trigger = 0;
			float right_trigger = 0;
			for (int i = 0; i < devices.Count; i++) {
				if (devices[i].thumb_stick_left.current.X < 0) {
					left_stick.X = MathF.Min(left_stick.X, devices[i].thumb_stick_left.current.X);
				} else if(devices[i].thumb_stick_left.current.X > 0) {
					left_stick.X = MathF.Max(left_stick.X, devices[i].thumb_stick_left.current.X);
				}
				if (devices[i].thumb_stick_left.current.Y < 0) {
					left_stick.Y = MathF.Min(left_stick.Y, devices[i].thumb_stick_left.current.Y);
				} else if (devices[i].thumb_stick_left.current.Y > 0) {
					left_stick.Y = MathF.Max(left_stick.Y, devices[i].thumb_stick_left.current.Y);
				}
				if (devices[i].thumb_stick_right.current.X < 0) {
					right_stick.X = MathF.Min(right_stick.X, devices[i].thumb_stick_right.current.X);
				} else if (devices[i].thumb_stick_right.current.X > 0) {
					right_stick.X = MathF.Max(right_stick.X, devices[i].thumb_stick_right.current.X);
				}
				if (devices[i].thumb_stick_right.current.Y < 0) {
					right_stick.Y = MathF.Min(right_stick.Y, devices[i].thumb_stick_right.current.Y);
				} else if (devices[i].thumb_stick_right.current.Y > 0) {
					right_stick.Y = MathF.Max(right_stick.Y, devices[i].thumb_stick_right.current.Y);
				}

				left_trigger = MathF.Max(left_trigger, devices[i].trigger_left.current);
				right_trigger = MathF.Max(right_trigger, devices[i].trigger_right.current);
			}

			// Updated once per manager Update, so Delta here is the frame-to-frame change of the
			// combined value.
			thumb_stick_left.Update(left_stick);
			thumb_stick_right.Update(right_stick);
			trigger_left.Update(left_trigger);
			trigger_right.Update(right_trigger);
		}

		private GamePadState GetState(int id) {
			return sdl.GetState(id);
		}
	}
}
