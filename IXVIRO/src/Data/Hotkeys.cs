/*
 * Central static input layer for the game, and every member except UpdateMouseMode expects the
 * static engine field to be set before it runs. It lets the right stick move the system cursor
 * when mouse mode is on. It builds the default key bindings, saves them to a binary file and reads
 * them back. Every loaded list passes through Validate so that each action id ends up with one or
 * two bindings. Load also registers the UI navigation predicates with UINavigation, and GetDiff
 * with UpdateKeys remaps bindings for some keyboard layouts by swapping key pairs.
 */
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using IXVIRO.UI.MainMenu;
using KeyState = JALVOTRO.Utility.KeyState;
using Mouse = Microsoft.Xna.Framework.Input.Mouse;

namespace IXVIRO.Data
{
	public static class Hotkeys
	{
		/// <summary>
		/// Static access to the game engine.
		/// </summary>
		public static GameEngine engine;

		// --- Use mouse instead of stick ---
		public static bool mouse_mode = false;
		/// <summary>
		/// Keeps the fractional pixels left over after each cursor move, so slow stick motion adds
		/// up over several frames instead of being lost to integer rounding.
		/// </summary>
		private static Vector2 mouse_delta = Vector2.Zero;

		/// <summary>
		/// Indicates whether to currently use the mouse instead of right stick.
		/// </summary>
		public static bool Use_mouse_mode
		{
			// The cursor also follows the stick whenever MainMenuBack.Opened is true, whatever the
			// toggle says.
			get => mouse_mode || MainMenuBack.Opened;
		}

		/// <summary>
		/// Called each frame. A right stick click flips the toggle, and below a stick length of
		/// 0.025 nothing moves. Each axis is multiplied by its own absolute value, which gives a
		/// squared response that keeps the sign. For example, X = 0.5 over a 16 ms frame with
		/// sensitivity 1 adds 0.5 * 0.5 * 16 * 2.5 = 10 pixels.
		/// </summary>
		public static void UpdateMouseMode(GameTime game_time)
		{
			// This is the only member that tolerates an unset engine; it silently does nothing.
			if (engine == null) return;

			// Activate mouse mode.
			if (engine.Gamepad.GetButton(Buttons.RightStick, KeyState.Pressed)) mouse_mode = !mouse_mode;

			// Not using the mouse mode?
			if (!Use_mouse_mode || engine.Gamepad.Thumb_stick_right.current.Length() < 0.025f) return;

			// Get mouse position.
			Point position = Mouse.GetState().Position;

			// Add delta.
			mouse_delta.X += (float)(engine.Gamepad.Thumb_stick_right.current.X * Math.Abs(engine.Gamepad.Thumb_stick_right.current.X) * game_time.ElapsedGameTime.TotalMilliseconds * 2.5f * Main.Settings.mouse_sensitivity);
			// Subtracted because stick Y is positive upward while screen Y grows downward.
			mouse_delta.Y -= (float)(engine.Gamepad.Thumb_stick_right.current.Y * Math.Abs(engine.Gamepad.Thumb_stick_right.current.Y) * game_time.ElapsedGameTime.TotalMilliseconds * 2.5f * Main.Settings.mouse_sensitivity);

			// Set mouse position.
			Mouse.SetPosition(position.X + (int) mouse_delta.X, position.Y + (int)mouse_delta.Y);

			// Adjust delta.
			mouse_delta.X -= (int)mouse_delta.X;
			// Only the whole part was applied to the cursor, so only that part is removed. Casting
			// to int truncates toward zero, so 3.7 moves 3 and keeps 0.7, while -2.4 moves -2 and
			// keeps -0.4.
			mouse_delta.Y -= (int)mouse_delta.Y;
		}

		/// <summary>
		/// Converts the key into its button format.
		/// </summary>
		public static string GetHotkey(GameKeys key) => GetHotkey((int)key);

		/// <summary>
		/// Converts the key into its button format.
		/// </summary>
		public static string GetHotkey(int id)
		{
			// Gamepad bindings become an icon tag built from GetSteamDeckIcon. Keyboard bindings
			// become a key tag holding the localized key name for the same id.
			if (engine.Keys.control_type == ControlType.Gamepad) return "<!c" + GetSteamDeckIcon(engine.Keys.GetGamepadKey(id)) + ">";
			return "<!ck:" + engine.Keys.GetLocalizedKey(Localization.Input, id) + ">";
		}

		/// <summary>
		/// Gets the steam deck version of the key name.
		/// </summary>
		public static string GetSteamDeckIcon(string key)
		{
			// A missing gamepad binding gets the generic "icon" name. A button name with no case
			// falls through to the empty string at the end, which produces the tag "<!c>".
			if (key == null) return "icon";
			switch (key)
			{
				case "DPadUp": return "icon_sd_dpad_up";
				case "DPadDown": return "icon_sd_dpad_down";
				case "DPadLeft": return "icon_sd_dpad_left";
				case "DPadRight": return "icon_sd_dpad_right";
				case "Start": return "icon_sd_menu";
				case "Back": return "icon_sd_view";
				case "LeftStick": return "icon_sd_lstick";
				case "RightStick": return "icon_sd_rstick";
				case "LeftShoulder": return "icon_sd_l1";
				case "RightShoulder": return "icon_sd_r1";
				case "A": return "icon_sd_a";
				case "B": return "icon_sd_b";
				case "X": return "icon_sd_x";
				case "Y": return "icon_sd_y";
				case "LeftThumbstickLeft": return "icon_sd_lstick_left";
				case "RightTrigger": return "icon_sd_r2";
				case "LeftTrigger": return "icon_sd_l2";
				case "RightThumbstickUp": return "icon_sd_rstick_up";
				case "RightThumbstickDown": return "icon_sd_rstick_down";
				case "RightThumbstickRight": return "icon_sd_rstick_right";
				case "RightThumbstickLeft": return "icon_sd_rstick_left";
				case "LeftThumbstickUp": return "icon_sd_lstick_up";
				case "LeftThumbstickDown": return "icon_sd_lstick_down";
				case "LeftThumbstickRight":	return "icon_sd_lstick_right";
				default: break;
			}
			return "";
		}

		/// <summary>
		/// Gets the default controls.
		/// </summary>
		public static KeyData[] Get()
		{
			// Builds a new array on every call, so callers may change it freely. An id may appear
			// more than once to give alternative bindings, for example W and Up for Move_up, or
			// F11 and Alt+Enter for fullscreen. Fields that are not set keep their defaults, so a
			// binding with no button or modifier leaves them at the default value.
			return new KeyData[]
			{
				new KeyData() { id = (int)GameKeys.Move_up,				key = Keys.W														},
				new KeyData() { id = (int)GameKeys.Move_down,			key = Keys.S														},
				new KeyData() { id = (int)GameKeys.Move_left,			key = Keys.A														},
				new KeyData() { id = (int)GameKeys.Move_right,			key = Keys.D														},

				new KeyData() { id = (int)GameKeys.Move_up,				key = Keys.Up														},
				new KeyData() { id = (int)GameKeys.Move_down,			key = Keys.Down														},
				new KeyData() { id = (int)GameKeys.Move_left,			key = Keys.Left														},
				new KeyData() { id = (int)GameKeys.Move_right,			key = Keys.Right													},

				new KeyData() { id = (int)GameKeys.Zoom_in,				key = Keys.Q 														},
				new KeyData() { id = (int)GameKeys.Zoom_out,			key = Keys.E 														},

				new KeyData() { id = (int)GameKeys.Quick_save,			key = Keys.F5														},
				new KeyData() { id = (int)GameKeys.Quick_load,			key = Keys.F9														},
				new KeyData() { id = (int)GameKeys.UI_zoom_in,			key = Keys.OemPlus														},
				new KeyData() { id = (int)GameKeys.UI_zoom_out,			key = Keys.OemMinus														},

				new KeyData() { id = 10,								key = Keys.Y,						button = Buttons.DPadUp							},
				new KeyData() { id = 11,								key = Keys.R,						button = Buttons.Y								},
				new KeyData() { id = 12,								key = Keys.T,						button = Buttons.DPadDown						},
				new KeyData() { id = 13,								key = Keys.F														},

				// New key from update 0.6.0 should be updated for existing saves, be default is compatible with the old control scheme.
				new KeyData() { id = (int)GameKeys.New_road,			key = Keys.D1,						shift = true},
				new KeyData() { id = (int)GameKeys.New_route,			key = Keys.D2,						shift = true},
				new KeyData() { id = (int)GameKeys.New_rails,			key = Keys.D3,						shift = true},
				new KeyData() { id = (int)GameKeys.Focus,				key = Keys.Space					, button = Buttons.LeftStick					},

				// New keys.
				new KeyData() { id = (int)GameKeys.View_normal,			key = Keys.D1,						button = Buttons.None							},
				new KeyData() { id = (int)GameKeys.View_company,		key = Keys.D2,						button = Buttons.None							},
				new KeyData() { id = (int)GameKeys.View_profit,			key = Keys.D3,						button = Buttons.None							},
				new KeyData() { id = (int)GameKeys.Speed_increase,		key = Keys.Add,						button = Buttons.RightShoulder					},
				new KeyData() { id = (int)GameKeys.Speed_decrease,		key = Keys.Subtract,				button = Buttons.LeftShoulder					},
				new KeyData() { id = (int)GameKeys.Accept,				key = Keys.Enter,					button = Buttons.A								},
				new KeyData() { id = (int)GameKeys.Back,				key = Keys.Escape,					button = Buttons.B								},
				new KeyData() { id = (int)GameKeys.Toggle_fullscreen,	key = Keys.F11														},
				new KeyData() { id = (int)GameKeys.Toggle_fullscreen,	key = Keys.Enter,					alt = true							},
				new KeyData() { id = (int)GameKeys.Speed_play,			key = Keys.F1,						button = Buttons.DPadRight						},
				new KeyData() { id = (int)GameKeys.Speed_fast,			key = Keys.F4,						button = Buttons.DPadLeft						},

				new KeyData() { id = 28,								key = Keys.F2														},
				new KeyData() { id = (int)GameKeys.Rename,				key = Keys.X														}
			};
		}

		/// <summary>
		/// Checks whether the close button on the right in the UI was pressed.
		/// </summary>
		public static bool UIClosePressed() => engine.Mouse.right == KeyState.Pressed || engine.Keys.Game_pad.GetButton(Buttons.X, KeyState.Pressed);

		/// <summary>
		/// Checks whether select was pressed: MB1 or RT
		/// </summary>
		public static bool SelectPressed(bool mouse) => (mouse && engine.Mouse.left == KeyState.Pressed) || (engine.Keys.Game_pad.Trigger_right.current >= 0.5f && engine.Keys.Game_pad.Trigger_right.past < 0.5f);

		/// <summary>
		/// Checks whether select was pressed: MB1 or RT
		/// </summary>
		public static bool SelectHolding(bool mouse) => (mouse && engine.Mouse.left == KeyState.Holding) || (engine.Keys.Game_pad.Trigger_right.current >= 0.5f);

		/// <summary>
		/// Checks whether accept was pressed: Select or ENTER
		/// </summary>
		public static bool AcceptPressed() => engine.Keys.GetKey((int)GameKeys.Accept, KeyState.Pressed);

		/// <summary>
		/// Checks whether y was pressed: Key or Y
		/// </summary>
		public static bool GamePadYPressed() => engine.Keys.control_type == ControlType.Gamepad && engine.Gamepad.GetButton(Buttons.Y, KeyState.Pressed);

		/// <summary>
		/// Checks whether x was pressed: Key or X
		/// </summary>
		public static bool GamePadXPressed() => engine.Keys.control_type == ControlType.Gamepad && engine.Gamepad.GetButton(Buttons.X, KeyState.Pressed);

		/// <summary>
		/// Used when changing tab in the UI.
		/// </summary>
		public static bool UISelectPressed()
		{
			// With a gamepad, a fresh right trigger pull also counts as select. Passing false
			// keeps the left mouse button out of it.
			if (engine.Keys.control_type == ControlType.Gamepad) return SelectPressed(false) || AcceptPressed();
			return AcceptPressed();
		}

		/// <summary>
		/// Back.
		/// </summary>
		public static bool BackPressed() => engine.Keys.GetKey((int)GameKeys.Back, KeyState.Pressed);

		/// <summary>
		/// Navigation.
		/// </summary>
		public static bool UiLeft() => engine.Keys.GetKey((int)GameKeys.Move_left, KeyState.Holding)	|| engine.Gamepad.GetButton(Buttons.DPadLeft, KeyState.Holding)		|| engine.Gamepad.Thumb_stick_left.current.X < -0.5f;
		public static bool UiRight() => engine.Keys.GetKey((int)GameKeys.Move_right, KeyState.Holding)	|| engine.Gamepad.GetButton(Buttons.DPadRight, KeyState.Holding)		|| engine.Gamepad.Thumb_stick_left.current.X > 0.5f;
		public static bool UiTop() => engine.Keys.GetKey((int)GameKeys.Move_up, KeyState.Holding)		|| engine.Gamepad.GetButton(Buttons.DPadUp, KeyState.Holding)		|| engine.Gamepad.Thumb_stick_left.current.Y > 0.5f;
		/// <summary>
		/// All four directions accept the bound key, the d-pad or the left stick pushed past half
		/// its range, and all of them report holding rather than a fresh press.
		/// </summary>
		public static bool UiBottom() => engine.Keys.GetKey((int)GameKeys.Move_down, KeyState.Holding)	|| engine.Gamepad.GetButton(Buttons.DPadDown, KeyState.Holding)		|| engine.Gamepad.Thumb_stick_left.current.Y < -0.5f; 
		/// <summary>
		/// Shift+Tab or the left shoulder goes backward.
		/// </summary>
		public static bool UiLast() => ((engine.Keys.GetKey(Keys.LeftShift, KeyState.Holding)		|| engine.Keys.GetKey(Keys.RightShift, KeyState.Holding)) && engine.Keys.GetKey(Keys.Tab, KeyState.Holding)) || engine.Gamepad.GetButton(Buttons.LeftShoulder, KeyState.Holding);
		/// <summary>
		/// Tab counts as forward only while both shift keys are up, so Shift+Tab triggers UiLast
		/// and never both.
		/// </summary>
		public static bool UiNext() => ((engine.Keys.GetKey(Keys.LeftShift, KeyState.Up)		&& engine.Keys.GetKey(Keys.RightShift, KeyState.Up)) && engine.Keys.GetKey(Keys.Tab, KeyState.Holding)) || engine.Gamepad.GetButton(Buttons.RightShoulder, KeyState.Holding);
		
		/// <summary>
		/// Saving controls.
		/// </summary>
		public static void Save() => Save(Main.GetUserDataPath() + "hotkeys.dat");

		/// <summary>
		/// Saving controls.
		/// </summary>
		public static void Save(string path)
		{
			// The file layout is the entry count, then per entry the action name, key, button, and
			// the alt, ctrl and shift flags. Load must read them back in exactly this order and
			// with the same types.
			SavingStream stream = new SavingStream(16);
			KeyData[] overrides = engine.Keys.Key_data;

			stream += overrides.Length;
			for (int i = 0; i < overrides.Length; i++)
			{
				// The id is stored by its GameKeys name, not its number. An id with no named
				// member is written as its number in text, which GetID cannot match on load, so it
				// comes back as -1 and Validate drops it.
				stream += ((GameKeys)overrides[i].id).ToString();
				stream += (int)overrides[i].key;
				stream += (int)overrides[i].button;
				stream += overrides[i].alt;
				stream += overrides[i].ctrl;
				stream += overrides[i].shift;
			}

			// Replaces any existing file completely.
			File.WriteAllBytes(path, stream.GetBytes());
		}

		/// <summary>
		/// Updates controls.
		/// </summary>
		/// <param name="path"></param>
		public static KeyData[] Load(string path)
		{
			// The navigation delegates are set before the file check, so they are registered on
			// every path, including a missing or broken file.
			UINavigation.Select = UISelectPressed;
			UINavigation.Back = BackPressed;
			UINavigation.Left = UiLeft;
			UINavigation.Right = UiRight;
			UINavigation.Top = UiTop;
			UINavigation.Bottom = UiBottom;
			UINavigation.Last = UiLast;
			UINavigation.Next = UiNext;

			// No file was found.
			if (!File.Exists(path)) return Validate(Get());

			// Any failure while reading, such as a truncated or malformed file, discards
			// everything read so far and falls back to the validated defaults.
			try
			{
				// Read the file.
				ReadingStream stream = new ReadingStream(path);

				// Load the data.
				KeyData[] result = new KeyData[(int)stream];
				// The position of a name in this list is used as the id when reading. That lines
				// up with the saved ids only while GameKeys values run 0, 1, 2 and so on.
				string[] ids = typeof(GameKeys).GetEnumNames();
				for (int i = 0; i < result.Length; i++)
				{
					result[i] = new KeyData()
					{
						id = GetID((string)stream, ids),
						key = (Keys)(int)stream,
						button = (Buttons)(int)stream,
						alt = (bool)stream,
						ctrl = (bool)stream,
						shift = (bool)stream,
					};
				}

				// Validate.
				return Validate(result);
			}
			catch
			{
				return Validate(Get());
			}
		}

		/// <summary>
		/// Checks whether there are enough keys and only 2 overrides per key, and the keys are all correct.
		/// </summary>
		public static KeyData[] Validate(KeyData[] keys)
		{
			string[] ids = typeof(GameKeys).GetEnumNames();
			GrowArray<KeyData> list = new GrowArray<KeyData>(keys.Length);
			KeyData[] defaults = Get();
			
			// Make sure no key has an invalid id.
			for(int i = 0; i < keys.Length; i++)
			{
				// Filters out ids below zero, such as the -1 that GetID returns for unknown names,
				// and ids above the name count.
				if (keys[i].id >= 0 && keys[i].id <= ids.Length)
				{
					list.Add(keys[i]);
				}
			}

			// Validate.
			for (int i = 0; i < ids.Length; i++)
			{
				// Counts the bindings for id i. The third and later ones are removed, and j is
				// stepped back so the element that shifts into slot j is still checked.
				int found = 0;
				for(int j = 0; j < list.Count; j++)
				{
					if (list[j].id == i)
					{
						found++;
						if (found > 2)
						{
							list.RemoveAt(j);
							j--;
						}
						continue;
					}
				}

				// Not found?
				if (found == 0)
				{
					// Try and add the default key, but do not add any invalid keys.
					for(int j = 0; j < defaults.Length; j++)
					{
						if (defaults[j].id == i)
						{
							found++;
							list.Add(defaults[j]);
							break;
						}
					}

					// Add empty data.
					if (found == 0)
					{
						list.Add(new KeyData() { id = i });
					}
				}
			}

			// Sort.
			list.Sort((a, b) =>
			{
				int result = a.id.CompareTo(b.id);
				if (result == 0) return a.key.CompareTo(b.key) < 0;
				return result < 0;
			});

			// Done!
			return list.ToArrayOrSelf();
		}

		/// <summary>
		/// Returns the id with the given key.
		/// </summary>
		private static int GetID(string name, string[] names)
		{
			// Linear, exact and case-sensitive match against the enum names; returns -1 when
			// nothing matches.
			for (int i = 0; i < names.Length; i++)
			{
				if (names[i] == name) return i;
			}
			return -1;
		}

		/// <summary>
		/// Updates the keyboard layout once the game starts.
		/// </summary>
		public static void UpdateLayoutFirstTime()
		{
			// Leaves the bindings alone when the current layout needs no swaps.
			GrowArray<Keys> diff = GetDiff(engine.Keys.Layout);
			if (diff.Count > 0) UpdateKeys(diff);
		}

		/// <summary>
		/// Updates the keyboard layout.
		/// </summary>
		public static void UpdateKeys(GrowArray<Keys> diff)
		{
			// Works on a copy and hands the whole array back through OverrideKeys, so the engine's
			// bindings are replaced in one step.
			KeyData[] items = engine.Keys.GetKeysCopy();
			for (int i = 0; i < items.Length; i++)
			{
				items[i] = Update(items[i], diff);
			}

			engine.Keys.OverrideKeys(items);
		}

		/// <summary>
		/// Updates the key overrides if needed.
		/// </summary>
		public static KeyData[] UpdateKeys(KeyData[] keys, GrowArray<Keys> diff)
		{
			// Changes the given array in place and returns that same array.
			for(int i = 0; i < keys.Length; i++)
			{
				keys[i] = Update(keys[i], diff);
			}
			return keys;
		}

		/// <summary>
		/// Updates the data to fit the new key layout.
		/// </summary>
		private static KeyData Update(KeyData key, GrowArray<Keys> diff)
		{
			// The diff is a flat list of (from, to) pairs. The first match wins and the method
			// returns at once, so a swap pair does not undo itself. With the pairs Y→Z then Z→Y, a
			// Y binding meets the first pair and becomes Z. A Z binding skips the first pair and
			// meets the second, becoming Y.
			if (key.key == Keys.None) return key;
			for (int i = 0; i < diff.Count; i += 2)
			{
				if (key.key == diff[i])
				{
					key.key = diff[i + 1];
					return key;
				}
			}
			return key;
		}

		/// <summary>
		/// Gets the diff between the keyboard input and the in-game input. 
		/// </summary>
		public static GrowArray<Keys> GetDiff(int layout)
		{
			// Every entry added below comes in twos, original key then replacement, which is the
			// pairing Update depends on.
			GrowArray<Keys> diff = new GrowArray<Keys>(8);

			// Both the check here and every branch below read engine.Keys.Layout directly.
			if (engine.Keys.Layout == 0x409)
			{
				// EN keyboard layout.
				return diff;
			}

			if (engine.Keys.Layout == 0x407 || engine.Keys.Layout == 0x10407 || engine.Keys.Layout == 0x20407 || engine.Keys.Layout == 0x30407)
			{
				// DE keyboard layout.
				diff.Add(Keys.Y);
				diff.Add(Keys.Z);
				diff.Add(Keys.Z);
				diff.Add(Keys.Y);
				// A binding on OemPlus moves to OemTilde, and one on OemCloseBrackets moves onto
				// OemPlus. Each binding is remapped only once per call, so the first is not moved
				// again.
				diff.Add(Keys.OemPlus);
				diff.Add(Keys.OemTilde);
				diff.Add(Keys.OemCloseBrackets);
				diff.Add(Keys.OemPlus);
			}
			else if (engine.Keys.Layout == 0x1080C || engine.Keys.Layout == 0x0813 || engine.Keys.Layout == 0x080C || engine.Keys.Layout == 0x040C || engine.Keys.Layout == 0x1040C)
			{
				// FR keyboard layout.
				diff.Add(Keys.Q);
				diff.Add(Keys.A);
				diff.Add(Keys.A);
				diff.Add(Keys.Q);
				diff.Add(Keys.W);
				diff.Add(Keys.Z);
				diff.Add(Keys.Z);
				diff.Add(Keys.W);
			}
			else if (engine.Keys.Layout == 0x10415)
			{
				// PL keyboard layout.
				diff.Add(Keys.Y);
				diff.Add(Keys.Z);
				diff.Add(Keys.Z);
				diff.Add(Keys.Y);
			}

			return diff;
		}

		/// <summary>
		/// Gets the name of the given key.
		/// </summary>
		public static string GetName(GameKeys key)
		{
			// Values without a case fall through to an empty string, including any id that has no
			// named GameKeys member.
			switch (key)
			{
				case GameKeys.Move_up:				return Localization.GetHotkeys("Navigation_Up");
				case GameKeys.Move_down:			return Localization.GetHotkeys("Navigation_Down");
				case GameKeys.Move_left:			return Localization.GetHotkeys("Navigation_Left");
				case GameKeys.Move_right:			return Localization.GetHotkeys("Navigation_Right");
				case GameKeys.Zoom_in:				return Localization.GetHotkeys("Navigation_ZoomIn");
				case GameKeys.Zoom_out:				return Localization.GetHotkeys("Navigation_ZoomOut");
				case GameKeys.Quick_save:			return Localization.GetHotkeys("Quick_Save");
				case GameKeys.Quick_load:			return Localization.GetHotkeys("Quick_Load");
				case GameKeys.UI_zoom_in:			return Localization.GetHotkeys("UI_ScaleUp");
				case GameKeys.UI_zoom_out:			return Localization.GetHotkeys("UI_ScaleDown");

				// Infrastructure.
				case GameKeys.New_road:				return Localization.GetInfrastructure("new_road");
				case GameKeys.New_route:			return Localization.GetInfrastructure("new_route");
				case GameKeys.New_rails:			return Localization.GetInfrastructure("new_rails");
				case GameKeys.Focus:				return Localization.GetGeneral("locate");

				// View
				case GameKeys.View_normal:			return Localization.GetInfrastructure("view_normal");
				case GameKeys.View_company:			return Localization.GetInfrastructure("view_company");
				case GameKeys.View_profit:			return Localization.GetInfrastructure("view_profit");

				// Speed
				case GameKeys.Toggle_pause:			return Localization.GetHotkeys("Toggle_Pause");
				case GameKeys.Speed_play:			return Localization.GetHotkeys("Speed_Normal");
				case GameKeys.Speed_fast:			return Localization.GetHotkeys("Speed_Fast1");
				case GameKeys.Speed_fastest:		return Localization.GetHotkeys("Speed_Fastest");
				case GameKeys.Speed_increase:		return Localization.GetHotkeys("Speed_Increase");
				case GameKeys.Speed_decrease:		return Localization.GetHotkeys("Speed_Decrease");

				// Miscellaneous.
				case GameKeys.Accept:				return Localization.GetGeneral("accept");
				case GameKeys.Back:					return Localization.GetGeneral("back");
				case GameKeys.Toggle_fullscreen:	return Localization.GetHotkeys("Fullscreen");
				case GameKeys.Toggle_ui:			return Localization.GetHotkeys("Debug_no_Hud");
				case GameKeys.Cheat_mode:			return Localization.GetHotkeys("Toggle_Cheats");
				case GameKeys.Rename:				return Localization.GetGeneral("rename");
				case GameKeys.Remove_mode:			return Localization.GetInfrastructure("remove_mode");
			}
			return "";
		}
	}
}
