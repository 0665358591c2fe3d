/*
 * Maps keyboard keys and gamepad buttons to numbered actions and turns each frame's raw input into
 * per-action KeyState values. Update polls the keyboard and refreshes the InputKeyCollection and
 * the optional KeyTyping. For each binding whose key (with exact modifiers) or button is down, it
 * marks the action pressed, advances every action through NextState, and suppresses fresh presses
 * that share a physical key with a just-released binding. The other members are queries: action
 * states by id, raw key states passed to the collection or KeyTyping, and display strings. Update
 * must run each frame before the queries.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using JALVOTRO.Engine;
using PriraVio.DefReader;
using PriraVio.Utility;
using System;

namespace JALVOTRO.Utility {

    public class InputKey {

        /// <summary>
        /// Binding array; several entries may share an action id, and each entry's array_id is kept
        /// equal to its position by the constructor, OverrideKeys, RevertKeys and SetKeyData.
        /// </summary>
        protected KeyData[] keys;

        /// <summary>
        /// Per-action state indexed by KeyData.id, not by binding position; it is sized to the
        /// binding count, so ids must stay within 0 to keys.Length - 1.
        /// </summary>
        protected KeyState[] states;
        /// <summary>
        /// Per-action flag for the current Update: ORed across every binding of the action, then
        /// cleared at the end of Update.
        /// </summary>
        protected bool[] pressed;

        /// <summary>
        /// Array positions of bindings whose action reached Released while their physical key is
        /// still down; kept until that key goes up and used to block other bindings on the same
        /// key.
        /// </summary>
        private GrowArray<int> released;

        private InputKeyCollection input_collection;
        private KeyTyping typing;
        /// <summary>
        /// Last device seen: set to Gamepad when Game_pad.Update returns true and to Keyboard when
        /// any bound key is down, with keyboard winning within a frame because it is checked after.
        /// </summary>
        public ControlType control_type;

        public InputGamePadManager Game_pad { get; private set; }
        public KeyData[] Key_data { get => keys; }

        public bool Shift { get => input_collection.Shift; }
        public bool Alt { get => input_collection.Alt; }
        public bool Ctrl { get => input_collection.Ctrl; }
        public bool Caps_lock { get => input_collection.Caps_lock; }

        /// <summary>
        /// Reads from KeyTyping, so InitialiseTyping must have run first.
        /// </summary>
        public int Layout { get => typing.Layout; }

        /// <summary>
        /// Numbers each binding's array_id by position; the caller's array is kept, not copied, so
        /// those writes show in it.
        /// </summary>
        public InputKey(KeyData[] keys) {
            this.keys = keys;
            states = new KeyState[keys.Length];
            pressed = new bool[states.Length];

            released = new GrowArray<int>(8);
            Game_pad = new InputGamePadManager();

            for (int i = 0; i < keys.Length; i++) {
                keys[i].array_id = i;
            }

            input_collection = new InputKeyCollection();
        }

        /// <summary>
        /// Until this runs, typing is null: Update skips it and the typed-key queries fall back to
        /// InputKeyCollection.
        /// </summary>
        public void InitialiseTyping(Game game) {
            typing = new KeyTyping(game);
        }

        /// <summary>
        /// KeyData is a struct, so the copy holds separate values; editing it leaves the live
        /// bindings untouched until it is passed back through OverrideKeys or RevertKeys.
        /// </summary>
        public KeyData[] GetKeysCopy() {
            KeyData[] copy = new KeyData[keys.Length];
            for (int i = 0; i < copy.Length; i++) {
                copy[i] = keys[i];
            }
            return copy;
        }

        /// <summary>
        /// Adopts the given array itself and renumbers its array_id fields; states and pressed keep
        /// their current size.
        /// </summary>
        public void OverrideKeys(KeyData[] keys) {
            this.keys = keys;
            for (int i = 0; i < keys.Length; i++) {
                keys[i].array_id = i;
            }
        }

        /// <summary>
        /// Copies entries into the existing array position by position, also writing array_id into
        /// the source array.
        /// </summary>
        public void RevertKeys(KeyData[] keys) {
            for (int i = 0; i < keys.Length; i++) {
                keys[i].array_id = i;
                this.keys[i] = keys[i];
            }
        }

        /// <summary>
        /// Returns the repeat-th match, counting from zero, for an action id, so repeat 1 gives the
        /// action's second binding. Falls back to a default KeyData when there are too few matches.
        /// </summary>
        public KeyData GetKeyData(int id, int repeat = 0) {
            for (int i = 0; i < keys.Length; i++) {
                if (keys[i].id == id) {
                    if (repeat == 0) {
                        return keys[i];
                    }
                    repeat--;
                }
            }
            return new KeyData();
        }

        public KeyData GetKeyDataByArrayid(int id) {
            return keys[id];
        }

        /// <summary>
        /// Replaces the repeat-th binding of data.id; with too few matches, data is appended in a
        /// new array one entry longer, with its array_id set to the old length.
        /// </summary>
        public void SetKeyData(KeyData data, int repeat = 0) {
            for (int i = 0; i < keys.Length; i++) {
                if (keys[i].id == data.id) {
                    if (repeat == 0) {
                        keys[i] = data;
                        return;
                    }
                    repeat--;
                }
            }

            KeyData[] array = new KeyData[keys.Length + 1];
            keys.CopyTo(array, 0);
            data.array_id = keys.Length;
            array[keys.Length] = data;
            keys = array;
        }

        /// <summary>
        /// frame_time is handed to the collection, where it accumulates into PressedKeyData.Frames
        /// for repeat checks. With is_active false, every action is forced to Up without a Released
        /// step and the gamepad is cleared.
        /// </summary>
        public void Update(bool is_active, float frame_time) {
            KeyboardState state = Keyboard.GetState();
            input_collection.Update(state, frame_time);

            typing?.Update();

            // Runs before this frame's releases are added, so an entry lasts at least until the
            // next frame; it iterates backwards so RemoveAt does not skip entries.
            for (int i = released.Count - 1; i >= 0; i--) {
                if (!state.IsKeyDown(keys[released[i]].key)) {
                    released.RemoveAt(i);
                }
            }

            if (is_active) {
                if (Game_pad.Update()) {
                    control_type = ControlType.Gamepad;
                }

                for (int j = 0; j < keys.Length; j++) {
                    // A binding with no keyboard key is checked only for its button.
                    if (keys[j].key != 0) {
                        bool flag = state.IsKeyDown(keys[j].key);
                        if (flag) {
                            control_type = ControlType.Keyboard;
                        }
                        if (flag) {
                            // Modifiers must match exactly, since the negated XORs equal shift ==
                            // Shift and ctrl == Ctrl; an S bound without modifiers does not fire
                            // while Ctrl is held.
                            flag = !(keys[j].shift ^ Shift) && !(keys[j].ctrl ^ Ctrl) && keys[j].alt == Alt;
                        }
                        // The button is consulted only when the keyboard side fails, and results
                        // are ORed into the action, so either device can drive it.
                        if (!flag && keys[j].button != 0) {
                            pressed[keys[j].id] |= Game_pad.GetButton(keys[j].button, KeyState.Holding);
                        } else {
                            pressed[keys[j].id] |= flag;
                        }
                    } else if (keys[j].button != 0) {
                        pressed[keys[j].id] |= Game_pad.GetButton(keys[j].button, KeyState.Holding);
                    }
                }
                // Every action advances once per frame, whether or not any binding touched it.
                for (int k = 0; k < states.Length; k++) {
                    NextState(ref states[k], pressed[k]);
                }

                // Records binding positions rather than action ids, so the physical key can be
                // looked up in the pruning and suppression loops.
                for (int l = 0; l < keys.Length; l++) {
                    if (states[keys[l].id] == KeyState.Released) {
                        released.Add(l);
                    }
                }

                // Example: Ctrl+S is bound to action 1 and S to action 2. Letting go of Ctrl while
                // S stays down releases action 1 and makes action 2 Pressed; this loop forces
                // action 2 back to Up. The entry stays in released while S is down, so action 2 is
                // reset every frame and queries after Update never see it down.
                for (int m = 0; m < released.Count; m++) {
                    for (int n = 0; n < keys.Length; n++) {
                        if (n != released[m] && keys[n].key == keys[released[m]].key && states[keys[n].id] == KeyState.Pressed) {
                            states[keys[n].id] = KeyState.Up;
                        }
                    }
                }

            } else {
                Game_pad.Clear();
                for (int n = 0; n < keys.Length; n++) {
                    states[keys[n].id] = KeyState.Up;
                }
            }
            // Clears the per-frame accumulation, so a binding must be down again in the next
            // Update to count.
            for (int i = 0; i < pressed.Length; i++) {
                pressed[i] = false;
            }
        }

        /// <summary>
        /// Describes the action's first binding with capitalised modifiers; returns "?" when no
        /// binding has the id.
        /// </summary>
        public string GetKey(int id) {
            for (int i = 0; i < keys.Length; i++) {
                if (keys[i].id == id) {
                    return GetKeyString(keys[i], true);
                }
            }
            return "?";
        }

        /// <summary>
        /// Indexes bindings by array position, not by action id. The button is left in place, so a
        /// gamepad binding there still works.
        /// </summary>
        public void RemoveKey(int id) {
            keys[id].key = 0;
        }

        /// <summary>
        /// The enum names digit keys D0 to D9, so character 1 is the digit. Each modifier is
        /// prepended in turn, giving Ctrl, Alt, Shift order: Ctrl and Shift with S read "Ctrl +
        /// Shift + S".
        /// </summary>
        public static string GetKeyString(KeyData key, bool capital = false) {
            string key_string = key.key.ToString();
            if (key.key >= Keys.D0 && key.key <= Keys.D9) {
                key_string = key_string[1].ToString();
            }
            if (capital) {
                if (key.shift) {
                    key_string = "Shift + " + key_string;
                }
                if (key.alt) {
                    key_string = "Alt + " + key_string;
                }
                if (key.ctrl) {
                    key_string = "Ctrl + " + key_string;
                }
            } else {
                if (key.shift) {
                    key_string = "shift + " + key_string;
                }
                if (key.alt) {
                    key_string = "alt + " + key_string;
                }
                if (key.ctrl) {
                    key_string = "ctrl + " + key_string;
                }
            }
            return key_string;
        }

        /// <summary>
        /// Returns the Buttons enum name of the action's first binding that has a button, or null
        /// if none does.
        /// </summary>
        public string GetGamepadKey(int id) {
            for (int i = 0; i < keys.Length; i++) {
                if (keys[i].id == id && keys[i].button != 0) {
                    return keys[i].button.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns an empty string when no binding has the id.
        /// </summary>
        public string GetLocalizedKey(DefValueArray definition, int id) {
            for (int i = 0; i < keys.Length; i++) {
                if (keys[i].id == id) {
                    return GetLocalizedKeyString(definition, keys[i], true);
                }
            }
            return "";
        }

        /// <summary>
        /// Named keys take their text from definition through a key_ entry, punctuation keys get a
        /// literal symbol, and unlisted keys keep their enum name. Modifiers are prepended as in
        /// GetKeyString, but with localized names.
        /// </summary>
        public static string GetLocalizedKeyString(DefValueArray definition, KeyData key, bool capital = false) {

            string key_string = key.key.ToString();

            if (key.key == Keys.OemTilde) {

                key_string = "~";

            } else if (key.key == Keys.None) {

                key_string = definition.GetString("key_none", "");

            } else if (key.key == Keys.Up) {

                key_string = definition.GetString("key_up", "");

            } else if (key.key == Keys.Down) {

                key_string = definition.GetString("key_down", "");

            } else if (key.key == Keys.Left) {

                key_string = definition.GetString("key_left", "");

            } else if (key.key == Keys.Right) {

                key_string = definition.GetString("key_right", "");

            } else if (key.key == Keys.Enter) {

                key_string = definition.GetString("key_enter", "");

            } else if (key.key == Keys.CapsLock) {

                key_string = definition.GetString("key_caps", "");

            } else if (key.key == Keys.Insert) {

                key_string = definition.GetString("key_insert", "");

            } else if (key.key == Keys.Delete) {

                key_string = definition.GetString("key_delete", "");

            } else if (key.key == Keys.PageUp) {

                key_string = definition.GetString("key_page_up", "");

            } else if (key.key == Keys.PageDown) {

                key_string = definition.GetString("key_page_down", "");

            } else if (key.key == Keys.End) {

                key_string = definition.GetString("key_end", "");

            } else if (key.key == Keys.Space) {

                key_string = definition.GetString("key_space", "");

            } else if (key.key == Keys.Pause) {

                key_string = definition.GetString("key_pause", "");

            } else if (key.key == Keys.Tab) {

                key_string = definition.GetString("key_tab", "");

            } else if (key.key == Keys.Pause) {

                key_string = definition.GetString("key_pause", "");

            } else if (key.key == Keys.Back) {

                key_string = definition.GetString("key_back", "");

            } else if (key.key == Keys.Escape) {

                key_string = definition.GetString("key_escape", "");

            } else if (key.key >= Keys.D0 && key.key <= Keys.D9) {

                key_string = key_string[1].ToString();

            } else if (key.key >= Keys.NumPad0 && key.key <= Keys.NumPad9) {

                // Numpad keys are named NumPad0 to NumPad9, so character 6 is the digit, which
                // fills the {key} placeholder of the key_numpad text; NumPad4 puts 4 there.
                key_string = definition.GetString("key_numpad", "").Replace("{key}", key_string[6].ToString());

            } else if (key.key == Keys.OemSemicolon) {

                key_string = ";";

            } else if (key.key == Keys.OemPlus) {

                key_string = "+";

            } else if (key.key == Keys.OemComma) {

                key_string = ",";

            } else if (key.key == Keys.OemMinus) {

                key_string = "-";

            } else if (key.key == Keys.OemMinus) {

                key_string = "-";

            } else if (key.key == Keys.OemPeriod) {

                key_string = ".";

            } else if (key.key == Keys.OemQuestion) {

                key_string = "?";

            } else if (key.key == Keys.OemQuotes) {

                key_string = "\"";

            }

            if (key.shift) {
                key_string = definition.GetString("key_shift", "") + " + " + key_string;
            }
            if (key.alt) {
                key_string = definition.GetString("key_alt", "") + " + " + key_string;
            }
            if (key.ctrl) {
                key_string = definition.GetString("key_ctrl", "") + " + " + key_string;
            }
            return key_string;
        }

        /// <summary>
        /// Up goes to Pressed when down. Pressed becomes Holding or Released. Holding stays until
        /// the key goes up, then becomes Released. Released goes to Pressed or Up. So Pressed and
        /// Released each last one call: down, down, up, up gives Pressed, Holding, Released, Up.
        /// </summary>
        public static void NextState(ref KeyState key_state, bool down) {
            switch (key_state) {
                case KeyState.Pressed:
                    if (down) {
                        key_state = KeyState.Holding;
                    } else {
                        key_state = KeyState.Released;
                    }
                    break;

                case KeyState.Up:
                    if (down) {
                        key_state = KeyState.Pressed;
                    }
                    break;

                case KeyState.Holding:
                    if (!down) {
                        key_state = KeyState.Released;
                    }
                    break;

                case KeyState.Released:
                    if (down) {
                        key_state = KeyState.Pressed;
                    } else {
                        key_state = KeyState.Up;
                    }
                    break;
            }
        }

        /// <summary>
        /// Looks up states by action id. A Holding query also succeeds on the Pressed frame, so the
        /// first frame counts as held.
        /// </summary>
        public bool GetKey(int id, KeyState state) {
            if (states[id] == state || (state == KeyState.Holding && states[id] == KeyState.Pressed)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when the action is down and some binding of it, with exactly the current modifiers,
        /// has a physical key that passes the raw-key repeat test.
        /// </summary>
        public bool GetRepeatKey(int id, int frames = 30) {
            if (states[id] == KeyState.Holding || states[id] == KeyState.Pressed) {
                for (int i = 0; i < keys.Length; i++) {
                    if (keys[i].id == id && keys[i].ctrl == Ctrl && keys[i].alt == Alt && keys[i].shift == Shift && GetRepeatKey(keys[i].key, frames)) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks both collection lists, since a key lives in only one of them, chosen by its code.
        /// </summary>
        public bool GetKey(Keys key, KeyState state) {
            return input_collection.GetKeyState(key) == state || input_collection.GetTypeKeyState(key) == state;
        }

        /// <summary>
        /// KeyTyping is queried with the key's enum value cast to char; without KeyTyping, the
        /// collection's typed list answers.
        /// </summary>
        public bool GetTypeKey(Keys key, KeyState state) {
            if (typing != null) {
                return typing.GetKeyState((char)(int)key) == state;
            }
            return input_collection.GetTypeKeyState(key) == state;
        }

        public bool GetTypeKey(char key, KeyState state) {
            if (typing != null) {
                return typing.GetKeyState(key) == state;
            }
            return input_collection.GetTypeKeyState(key) == state;
        }

        /// <summary>
        /// True on the first frame of a press, then false until the key's accumulated Frames reach
        /// frames. With frame_time 1 and frames 30, Frames is 0 on the first frame and reaches 30
        /// on the 31st, returning true every frame after.
        /// </summary>
        public bool GetRepeatKey(Keys key, int frames = 30) {
            PressedKeyData data = input_collection.GetKey(key);
            if (data == null) {
                data = input_collection.GetTypeKey(key);
            }
            return data != null && (data.State == KeyState.Pressed || data.Frames >= frames);
        }

        /// <summary>
        /// Searches the lower-code list before the typed list; an entry qualifies by state or by
        /// having been held for or_frames.
        /// </summary>
        public PressedKeyData GetKey(KeyState state, int or_frames = 30) {
            PressedKeyData data = input_collection.GetKey(state, or_frames);
            if (data == null) {
                return input_collection.GetTypeKey(state, or_frames);
            }
            return data;
        }

        /// <summary>
        /// Takes the first collected key that passes ValidInputKey, scanning typed-range keys
        /// before the others.
        /// </summary>
        public PressedKeyData GetInputKey(KeyState state, int or_frames = 30) {
            GrowArray<PressedKeyData> data = GetKeys(state, or_frames);
            for (int i = 0; i < data.Count; i++) {
                if (ValidInputKey(data[i].Key)) {
                    return data[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Rejects None, the Shift, Alt, Control and Windows keys, Enter, Escape, the NumLock to
        /// LaunchApplication2 and LeftWindows to Sleep ranges, and every code at or below
        /// ImeNoConvert.
        /// </summary>
        public static bool ValidInputKey(Keys key) {
            if (key == Keys.None || key == Keys.LeftShift || key == Keys.RightShift || key == Keys.LeftAlt || key == Keys.RightAlt || key == Keys.LeftWindows || key == Keys.RightWindows || key == Keys.LeftControl || key == Keys.RightControl || key == Keys.Enter || key == Keys.Escape || (key >= Keys.NumLock && key <= Keys.LaunchApplication2) || (key >= Keys.LeftWindows && key <= Keys.Sleep) || key <= Keys.ImeNoConvert) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads KeyTyping when present, otherwise the collection's typed list.
        /// </summary>
        public PressedKeyData GetTypeKey(KeyState state, int or_frames = 30) {
            if (typing != null) {
                return typing.GetKey(state, or_frames);
            }
            return input_collection.GetTypeKey(state, or_frames);
        }

        /// <summary>
        /// Typed-range keys come first in the result, and each call builds a new list.
        /// </summary>
        public GrowArray<PressedKeyData> GetKeys(KeyState state, int or_frames = 30) {
            return input_collection.GetKeys(state, or_frames);
        }
    }
}
