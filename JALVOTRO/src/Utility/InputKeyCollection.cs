/*
 * Records each keyboard key that is down, or was just let go, as a PressedKeyData, and keeps the
 * Shift, Alt, Ctrl and Caps Lock flags. Keys are split by code: values of 32 and up go to
 * type_keys, lower ones such as Back or Tab go to keys. Update marks every entry invalid, advances
 * or adds an entry for each down key, then releases those left invalid. A key that is let go
 * therefore shows Released for one update and is removed on the next, once it reaches Up.
 */
using Microsoft.Xna.Framework.Input;
using PriraVio.Utility;

namespace JALVOTRO.Utility {
    public class InputKeyCollection {

        private GrowArray<PressedKeyData> type_keys;
        private GrowArray<PressedKeyData> keys;

        public bool Shift { get; private set; }

        public bool Alt { get; private set; }

        public bool Ctrl { get; private set; }

        public bool Caps_lock { get; private set; }

        public InputKeyCollection() {
            type_keys = new GrowArray<PressedKeyData>(8);
            keys = new GrowArray<PressedKeyData>(8);
        }

        public void Update(KeyboardState state, float frame_time) {
            Caps_lock = state.CapsLock;
            Shift = state.IsKeyDown(Keys.LeftShift) | state.IsKeyDown(Keys.RightShift);
            Alt = state.IsKeyDown(Keys.LeftAlt) | state.IsKeyDown(Keys.RightAlt);
            Ctrl = state.IsKeyDown(Keys.LeftControl) | state.IsKeyDown(Keys.RightControl);

            // Order matters: invalidating first lets UpdatePressedKeys re-mark the keys still
            // down, so UpdateInvalidKeys sees only keys that are no longer down.
            InvalidateKeys();
            UpdatePressedKeys(state, frame_time);
            UpdateInvalidKeys();
        }

        /// <summary>
        /// Searches only the lower-code list; keys with codes of 32 and up are found through
        /// GetTypeKeyState.
        /// </summary>
        public KeyState GetKeyState(Keys key) {
            return GetKeyState((char)key);
        }

        public KeyState GetTypeKeyState(Keys key) {
            return GetTypeKeyState((char)key);
        }

        /// <summary>
        /// Returns Up for any key without an entry.
        /// </summary>
        public KeyState GetKeyState(char key) {
            for (int i = 0; i < keys.Count; i++) {
                if (keys[i].Char == key) {
                    return keys[i].State;
                }
            }
            return KeyState.Up;
        }

        public KeyState GetTypeKeyState(char key) {
            for (int i = 0; i < type_keys.Count; i++) {
                if (type_keys[i].Char == key) {
                    return type_keys[i].State;
                }
            }
            return KeyState.Up;
        }

        public PressedKeyData GetKey(Keys key) {
            for (int i = 0; i < keys.Count; i++) {
                if (keys[i].Key == key) {
                    return keys[i];
                }
            }
            return null;
        }

        public PressedKeyData GetTypeKey(Keys key) {
            for (int i = 0; i < type_keys.Count; i++) {
                if (type_keys[i].Key == key) {
                    return type_keys[i];
                }
            }
            return null;
        }

        /// <summary>
        /// An entry matches on state, or on having been held for or_frames or longer, whatever its
        /// state; the default here is 50, while InputKey passes 30.
        /// </summary>
        public PressedKeyData GetKey(KeyState state, int or_frames = 50) {
            for (int i = 0; i < keys.Count; i++) {
                if (keys[i].State == state || keys[i].Frames >= or_frames) {
                    return keys[i];
                }
            }
            return null;
        }

        public PressedKeyData GetTypeKey(KeyState state, int or_frames = 50) {
            for (int i = 0; i < type_keys.Count; i++) {
                if (type_keys[i].State == state || type_keys[i].Frames >= or_frames) {
                    return type_keys[i];
                }
            }
            return null;
        }

        public GrowArray<PressedKeyData> GetKeys(KeyState state, int or_frames = 50) {
            // Capacity covers both lists, and typed entries are added first.
            GrowArray<PressedKeyData> result = new GrowArray<PressedKeyData>(keys.Count + type_keys.Count);
            for (int i = 0; i < type_keys.Count; i++) {
                if (type_keys[i].State == state || type_keys[i].Frames >= or_frames) {
                    result.Add(type_keys[i]);
                }
            }
            for (int i = 0; i < keys.Count; i++) {
                if (keys[i].State == state || keys[i].Frames >= or_frames) {
                    result.Add(keys[i]);
                }
            }
            return result;
        }

        private void UpdatePressedKeys(KeyboardState state, float frame_time) {
            foreach (Keys key_actual in state.GetPressedKeys()) {
                char key = (char)key_actual;
                if (KeyTypeInRange(key)) {
                    UpdateKeys(type_keys, key, frame_time);
                } else {
                    UpdateKeys(keys, key, frame_time);
                }
            }
        }

        /// <summary>
        /// Keys.A (65) and Keys.Space (32) pass; Keys.Back (8) and Keys.Tab (9) do not.
        /// </summary>
        public static bool KeyTypeInRange(char key) {
            return key >= ' ';
        }

        /// <summary>
        /// An existing entry advances through Press; a new key starts Pressed, with Frames at zero,
        /// and is valid from its constructor.
        /// </summary>
        private void UpdateKeys(GrowArray<PressedKeyData> keys, char key, float frame_time) {
            for (int i = 0; i < keys.Count; i++) {

                if (keys[i].Char == key) {
                    keys[i].Press(frame_time);
                    return;
                }

            }
            keys.Add(new PressedKeyData(key, KeyState.Pressed));
        }

        private void InvalidateKeys() {
            InvalidateKeys(keys);
            InvalidateKeys(type_keys);
        }

        private void InvalidateKeys(GrowArray<PressedKeyData> keys) {
            for (int i = 0; i < keys.Count; i++) {
                keys[i].Invalidate();
            }
        }

        private void UpdateInvalidKeys() {
            UpdateInvalidKeys(keys);
            UpdateInvalidKeys(type_keys);
        }

        /// <summary>
        /// Iterates backwards so RemoveAt does not skip entries. A Holding key that is let go
        /// becomes Released here and stays; on the next update it becomes Up and is dropped. If
        /// pressed again while Released, Press turns it straight back to Pressed.
        /// </summary>
        private void UpdateInvalidKeys(GrowArray<PressedKeyData> keys) {
            for (int i = keys.Count - 1; i >= 0; i--) {

                if (!keys[i].valid) {
                    keys[i].Release();
                    if (keys[i].State == KeyState.Up) {
                        keys.RemoveAt(i);
                    }
                }

            }
        }
    }
}
