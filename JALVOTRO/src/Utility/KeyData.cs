/*
 * One binding of an action id to a keyboard key with exact modifiers and/or a gamepad button;
 * array_id is its position in InputKey's array. Same ignores only array_id, and SameKeyboard also
 * ignores the button and id.
 */
using Microsoft.Xna.Framework.Input;
using System;

namespace JALVOTRO.Utility {

    [Serializable]
    public struct KeyData {
        public int array_id;
        public Keys key;
        public Buttons button;
        public int id;
        public bool alt;
        public bool ctrl;
        public bool shift;

        public bool Same(KeyData other) {
            return key == other.key && button == other.button && id == other.id && alt == other.alt && ctrl == other.ctrl && shift == other.shift;
        }

        public bool SameKeyboard(KeyData other) {
            return key == other.key && alt == other.alt && ctrl == other.ctrl && shift == other.shift;
        }
    }
}
