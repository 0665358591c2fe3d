/*
 * State of one tracked physical key: Char stores the Keys value as a char, and Key casts it back.
 * Press and Release advance State through InputKey.NextState with the key down or up, and both
 * mark the entry valid. Only Press adds frame_time to Frames, so Frames counts held time from the
 * second update onward.
 */
using Microsoft.Xna.Framework.Input;

namespace JALVOTRO.Utility {
    public class PressedKeyData {

        /// <summary>
        /// Is used for validating the key press. Used by InputKeyCollection.
        /// </summary>
        internal bool valid = false;

        public char Char { get; private set; }
        public KeyState State { get; private set; }
        public Keys Key { get => (Keys)Char; }

        public float Frames { get; private set; }

        public PressedKeyData(char character, KeyState state) {
            Char = character;
            State = state;
            valid = true;
        }

        internal void Press(float frame_time) {
            KeyState state = State;
            InputKey.NextState(ref state, true);
            Frames += frame_time;
            State = state;
            valid = true;
        }

        internal void Release() {
            KeyState state = State;
            InputKey.NextState(ref state, false);
            State = state;
            valid = true;
        }

        internal void Invalidate() {
            valid = false;
        }
    }
}
