/*
 * Keeps the game's preferences in public fields and stores them in two INI files. The user file at
 * GetUserPath holds language, currency, input, audio and the last company choices. The system file
 * at GetSystemPath holds display, frame timing, graphics quality and the saved window bounds. Load
 * reads both files, fills in first-run defaults when either file is missing, and then rewrites
 * both. Copy and Same let a caller clone and compare settings. Apply moves a changed copy back
 * into this instance, does engine work only for the values that differ, and then saves. Some
 * fields are also mirrored into static state held elsewhere.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using IXVIRO.UI.MainMenu;
using JALVOTRO.Engine;
using JALVOTRO.Utility;
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Color = Microsoft.Xna.Framework.Color;
using Point = Microsoft.Xna.Framework.Point;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using PriraVio.IO;

namespace IXVIRO.Data
{
	public class UserSettings
	{
		/// <summary>
		/// Accepted language codes. ValidateLanguage replaces any language not in this static array
		/// with "en", and AddLanguage is the only member here that grows it.
		/// </summary>
		public static string[] Languages = new string[] { "de", "en", "es", "fr", "it", "nl", "ja", "ko", "lt", "pl", "pt", "ru", "tr", "uk", "zhs", "zht" };
		/// <summary>
		/// Load sets this to true when either settings file was missing. Nothing in this class
		/// clears it.
		/// </summary>
		public static bool first_time = false;
		public bool vsync = false;
		/// <summary>
		/// Frame cap used when vsync is off. LoadResolution treats 0 or less as uncapped, while
		/// Apply treats 10 or less as uncapped.
		/// </summary>
		public int fps_cap;
		public bool run_in_background;
		public string changelog;
		public bool zoom_to_cursor;
		public bool edge_scrolling = false;
		public float camera_speed;
		public bool lock_cursor = false;
		public float mouse_sensitivity;
		public byte mouse_movement = 0;
		/// <summary>
		/// Either "WIDTHxHEIGHT" or empty. GetResolution reads empty, or a value without an 'x', as
		/// the display size.
		/// </summary>
		public string resolution = "";
		public string language = "en";
		public string currency = "currency_dollar";
		/// <summary>
		/// A null value here is left out by Save, so the next LoadUser reads it back as null again.
		/// </summary>
		public string date_format = "";
		public bool metric;
		public bool borderless;
		public bool fullscreen = false;
		public float ui_zoom;
		public float ui_zoom_mouse;
		public bool custom_cursor;
		public bool custom_cursor_color;
		public bool analytics;
		public bool tutorial;
		public bool real_clock;
		public bool tooltip_delay;
		public bool screen_blink;
		public int autosaves;
		public int autosaves_interval;
		public byte world_quality;
		/// <summary>
		/// SetWorldResolution maps 0 to the low preset, 1 to medium and any other value to high.
		/// </summary>
		public byte world_resolution;
		public byte road_rail_quality;
		public float road_rail_draw_distance;
		public byte vehicles_quality;
		public float vehicles_scale;
		public byte day_night;
		public byte fireworks;
		public bool chromatic;
		public float audio;
		public float audio_ui;
		public float music;
		public float ambience;
		public float cruise;
		public string last_company_name;
		public string last_color_main;
		public string last_color_secondary;
		public string last_logo;
		
		/// <summary>
		/// Sets only the locale and display fields. Everything else keeps its default zero, false
		/// or null until Load, ApplyFirstTimeSettings or an object initializer such as Copy fills
		/// it.
		/// </summary>
		public UserSettings()
		{
			language = "en";
			currency = "currency_dollar";
			date_format = "";
			metric = true;
			fullscreen = false;
			resolution = "";
		}

		/// <summary>
		/// Does nothing if the code is already listed. Otherwise it replaces the static array with
		/// a new one that is one element longer, so code holding the old array reference does not
		/// see the addition.
		/// </summary>
		public void AddLanguage(string code)
		{
			for (int i = 0; i < Languages.Length; i++)
			{
				if (Languages[i] == code) return;
			}
			string[] new_arr = new string[Languages.Length + 1];
			Array.Copy(Languages, new_arr, Languages.Length);
			new_arr[Languages.Length] = code;
			Languages = new_arr;
		}

		/// <summary>
		/// Reads the saved window bounds from the system file, using -1 for missing keys, and
		/// configures the window and frame timing. It relies on fullscreen, borderless, vsync and
		/// fps_cap already being loaded, so Load has to run first.
		/// </summary>
		public void LoadResolution(GameEngine engine)
		{
			var sys = new IniIO(GetSystemPath());
			var rect = new Rectangle(
				sys.ReadInt("window_position_x", -1),
				sys.ReadInt("window_position_y", -1),
				sys.ReadInt("window_width", -1),
				sys.ReadInt("window_height", -1)
			);

			if (fullscreen)
			{
				// The saved corner, moved 10 pixels inward, is set as the position before
				// switching to fullscreen. This is skipped when either coordinate is negative,
				// such as the -1 default.
				if (rect.X >= 0 && rect.Y >= 0)
					engine.Window_control.SetPosition(rect.X + 10, rect.Y + 10);
				engine.Window_control.SetFullScreen(GetResolution(engine), borderless);
			}
			else
			{
				// Saved bounds are restored only if they pass the plausibility check. Otherwise
				// the window is centred at the chosen resolution.
				if (WindowPositionValid(rect, engine))
				{
					engine.Window_control.SetPosition(rect.X, rect.Y);
					engine.Window_control.SetSize(rect.Width, rect.Height);
				}
				else
				{
					engine.Window_control.SetSizeOnCenter(GetResolution(engine));
				}

				if (sys.ReadBool("window_maximized", false))
				{
					engine.Window_control.Maximize();
				}
			}

			// There are three timing modes: vsync with a variable step, a fixed step at fps_cap,
			// or a variable, uncapped step.
			if (vsync)
			{
				engine.Graphics.SynchronizeWithVerticalRetrace = true;
				Main.Main_window.IsFixedTimeStep = false;
				Main.Main_window.MaxElapsedTime = TimeSpan.FromSeconds(100);
			}
			else if (fps_cap > 0)
			{
				engine.Graphics.SynchronizeWithVerticalRetrace = false;
				Main.Main_window.IsFixedTimeStep = true;
				// The maximum is raised to 100 s before the target changes, so the new target
				// never exceeds the old maximum. The maximum then drops to two frames; for
				// example, fps_cap 60 gives a target of about 16.7 ms and a maximum of about 33.3
				// ms.
				Main.Main_window.MaxElapsedTime = TimeSpan.FromSeconds(100);
				Main.Main_window.TargetElapsedTime = TimeSpan.FromSeconds(1d / fps_cap);
				Main.Main_window.MaxElapsedTime = Main.Main_window.TargetElapsedTime * 2;
			}
			else
			{
				engine.Graphics.SynchronizeWithVerticalRetrace = false;
				Main.Main_window.IsFixedTimeStep = false;
				Main.Main_window.MaxElapsedTime = TimeSpan.FromSeconds(100);
			}
		}

		/// <summary>
		/// Rejects a negative position or a non-positive size, then compares against the summed
		/// widths and summed heights of every adapter's current mode. For example, two 1920x1080
		/// displays allow up to 3840x2160. Any exception counts as invalid.
		/// </summary>
		private bool WindowPositionValid(Rectangle rect, GameEngine engine)
		{
			try
			{
				if (rect.X < 0 || rect.Y < 0 || rect.Width <= 0 || rect.Height <= 0)
					return false;

				int width = 0;
				int height = 0;
				for (int i = 0; i < GraphicsAdapter.Adapters.Count; i++)
				{
					width += GraphicsAdapter.Adapters[i].CurrentDisplayMode.Width;
					height += GraphicsAdapter.Adapters[i].CurrentDisplayMode.Height;
				}

				if (rect.X > width || rect.Y > height || rect.Width > width || rect.Height > height)
					return false;

				return true;
			}
			catch { return false; }
		}

		/// <summary>
		/// The user file is read before the system file. ApplyFirstTimeSettings runs only when
		/// either file is absent, and because Save always runs, both files exist after the first
		/// Load.
		/// </summary>
		public void Load(GameEngine engine)
		{
			LoadUser(engine);
			LoadAppData(engine);
			if (!File.Exists(GetUserPath()) || !File.Exists(GetSystemPath()))
			{
				ApplyFirstTimeSettings(engine);
				first_time = true;
			}
			Save(engine);
		}

		/// <summary>
		/// Returns with no changes if the user file is missing. Each key has its own default, and
		/// language is validated right away so an unknown stored code becomes "en".
		/// </summary>
		private void LoadUser(GameEngine engine)
		{
			if (!File.Exists(GetUserPath())) return;
			var user = new IniIO(GetUserPath());
			language = user.ReadString("language", "en");
			ValidateLanguage();
			currency = user.ReadString("currency", "");
			// A missing key yields null, which is also copied into the static custom_date_format.
			date_format = StrConversions.custom_date_format =
				user.ReadString("date_format", null);
			metric = user.ReadBool("metric", true);
			autosaves = user.ReadInt("autosaves", 5);
			autosaves_interval = user.ReadInt("autosaves_interval", 5);
			run_in_background = user.ReadBool("run_in_background", true);
			changelog = user.ReadString("changelog", "");

			analytics = user.ReadBool("analytics", true);
			tutorial = user.ReadBool("tutorial", true);
			real_clock = user.ReadBool("real_clock", false);
			tooltip_delay = user.ReadBool("tooltip_delay", true);
			screen_blink = user.ReadBool("screen_blink", true);

			zoom_to_cursor = user.ReadBool("zoom_to_cursor", true);
			edge_scrolling = user.ReadBool("edge_scrolling", false);
			camera_speed = user.ReadFloat("camera_speed", 1.0f);
			lock_cursor = user.ReadBool("lock_cursor", false);
			mouse_sensitivity = user.ReadFloat("mouse_sensitivity", 1.0f);
			// The cast keeps only the low 8 bits, so stored values outside 0–255 wrap around.
			mouse_movement = (byte)user.ReadInt("mouse_movement", 0);

			audio = user.ReadFloat("audio", 1);
			audio_ui = user.ReadFloat("audio_ui", 0.5f);
			music = user.ReadFloat("music", 0.25f);
			ambience = user.ReadFloat("ambience", 1);
			cruise = user.ReadFloat("cruise", 1);

			last_company_name = user.ReadString("last_company_name", null);
			last_color_main = user.ReadString("last_color_main", null);
			last_color_secondary = user.ReadString("last_color_secondary", null);
			last_logo = user.ReadString("last_logo", null);
		}

		/// <summary>
		/// Forces borderless off when running on the Steam Deck and passes the value through
		/// everywhere else.
		/// </summary>
		private static bool CheckBorderless(bool value)
		{
			if (SteamManager.Steam_deck)
				return false;
			return value;
		}

		/// <summary>
		/// Returns with no changes if the system file is missing. It also pushes vehicles_scale
		/// into the static VehicleBaseUser.scale.
		/// </summary>
		private void LoadAppData(GameEngine engine)
		{
			if (!File.Exists(GetSystemPath())) return;
			var system = new IniIO(GetSystemPath());
			fullscreen = system.ReadBool("fullscreen", false);
			resolution = system.ReadString("resolution", "");
			borderless = CheckBorderless(system.ReadBool("borderless", true));
			ui_zoom = system.ReadFloat("ui_zoom", 1);
			ui_zoom_mouse = system.ReadFloat("ui_zoom_mouse", 0.8f);
			custom_cursor = system.ReadBool("custom_cursor", true);
			custom_cursor_color = system.ReadBool("custom_cursor_color", false);
			vsync = system.ReadBool("vsync", true);
			fps_cap = system.ReadInt("fps_cap", 60);
			world_quality = (byte)system.ReadInt("world_quality", 2);
			world_resolution = (byte)system.ReadInt("world_resolution", 2);
			road_rail_quality = (byte)system.ReadInt("road_rail_quality", 1);
			road_rail_draw_distance = system.ReadFloat("road_rail_draw_distance", 0.25f);
			vehicles_quality = (byte)system.ReadInt("vehicles_quality", 2);
			VehicleBaseUser.scale = vehicles_scale = system.ReadFloat("vehicles_scale", 1);
			day_night = (byte)system.ReadInt("day_night", 0);
			fireworks = (byte)system.ReadInt("fireworks", 2);
			chromatic = system.ReadBool("chromatic", true);
		}

		/// <summary>
		/// Clamps ui_zoom to the range the current back buffer allows and normalises resolution.
		/// GetResolution can fall back to the display size, so Window_control must exist.
		/// </summary>
		public void Validate(GameEngine engine)
		{
			ValidateZoom(engine);
			ValidateResolution(engine);
		}

		/// <summary>
		/// Each file is built from a fresh IniIO, so only the keys written here survive in it; any
		/// other keys already in the files are dropped.
		/// </summary>
		public void Save(GameEngine engine)
		{
			var user = new IniIO();
			user.WriteKey("language", language);
			user.WriteKey("currency", currency);
			// When date_format is null the key is skipped, so LoadUser later reads the null
			// default instead of a stored string.
			if (date_format != null) user.WriteKey("date_format", date_format);
			user.WriteKey("metric", metric);
			user.WriteKey("autosaves", autosaves);
			user.WriteKey("autosaves_interval", autosaves_interval);
			user.WriteKey("run_in_background", run_in_background);
			user.WriteKey("changelog", changelog);
			user.WriteKey("analytics", analytics);
			user.WriteKey("tutorial", tutorial);
			user.WriteKey("real_clock", real_clock);
			user.WriteKey("tooltip_delay", tooltip_delay);
			user.WriteKey("screen_blink", screen_blink);

			user.WriteKey("zoom_to_cursor", zoom_to_cursor);
			user.WriteKey("edge_scrolling", edge_scrolling);
			user.WriteKey("camera_speed", camera_speed);
			user.WriteKey("lock_cursor", lock_cursor);
			user.WriteKey("mouse_sensitivity", mouse_sensitivity);
			user.WriteKey("mouse_movement", mouse_movement);

			user.WriteKey("audio", audio);
			user.WriteKey("audio_ui", audio_ui);
			user.WriteKey("music", music);
			user.WriteKey("ambience", ambience);
			user.WriteKey("cruise", cruise);

			user.WriteKey("last_company_name", last_company_name);
			user.WriteKey("last_color_main", last_color_main);
			user.WriteKey("last_color_secondary", last_color_secondary);
			user.WriteKey("last_logo", last_logo);

			user.Save(GetUserPath(), false);

			user = new IniIO();
			// The existing system file is read before it is overwritten, so its window bounds can
			// be carried over when the live window is unavailable.
			var sys = new IniIO(GetSystemPath());

			user.WriteKey("resolution", resolution);
			user.WriteKey("fullscreen", fullscreen);
			user.WriteKey("borderless", borderless);
			user.WriteKey("ui_zoom", ui_zoom);
			user.WriteKey("ui_zoom_mouse", ui_zoom_mouse);
			user.WriteKey("custom_cursor", custom_cursor);
			user.WriteKey("custom_cursor_color", custom_cursor_color);
			user.WriteKey("vsync", vsync);
			user.WriteKey("fps_cap", fps_cap);
			user.WriteKey("world_quality", world_quality);
			user.WriteKey("world_resolution", world_resolution);
			user.WriteKey("road_rail_quality", road_rail_quality);
			user.WriteKey("road_rail_draw_distance", road_rail_draw_distance);
			user.WriteKey("vehicles_quality", vehicles_quality);
			user.WriteKey("vehicles_scale", vehicles_scale);
			user.WriteKey("day_night", day_night);
			user.WriteKey("fireworks", fireworks);
			user.WriteKey("chromatic", chromatic);

			// The live window bounds are stored while the engine is loaded. Otherwise the previous
			// values are copied. If neither source exists, the keys are left out, and
			// LoadResolution then centres the window.
			if (engine.Loaded && engine.Window_control != null)
			{
				user.WriteKey("window_position_x", engine.Window_control.current_bounds.X);
				user.WriteKey("window_position_y", engine.Window_control.current_bounds.Y);
				user.WriteKey("window_width", engine.Window_control.current_bounds.Width);
				user.WriteKey("window_height", engine.Window_control.current_bounds.Height);
				user.WriteKey("window_maximized", engine.Window_control.Maximized);
			}
			else if (sys.Contains("window_position_x"))
			{
				user.WriteKey("window_position_x", sys.ReadInt("window_position_x", -1));
				user.WriteKey("window_position_y", sys.ReadInt("window_position_y", -1));
				user.WriteKey("window_width", sys.ReadInt("window_width", -1));
				user.WriteKey("window_height", sys.ReadInt("window_height", -1));
				user.WriteKey("window_maximized", sys.ReadBool("window_maximized", false));
			}
			user.Save(GetSystemPath(), false);
		}

		/// <summary>
		/// Returns "mdy" only when the UI culture is exactly "en-US", and null for any other
		/// culture.
		/// </summary>
		public string GetDateFormat()
		{
			if (CultureInfo.CurrentUICulture.Name == "en-US")
				return "mdy";
			return null;
		}

		/// <summary>
		/// Fills every field with first-run defaults. The language comes from the Steam locale or
		/// the OS culture, and the graphics tier from the reported VRAM. LoadUser then overwrites
		/// the user-file fields with any saved values, so a user file that survives without a
		/// system file keeps its language, audio and input choices. Display and graphics fields
		/// keep their defaults.
		/// </summary>
		public void ApplyFirstTimeSettings(GameEngine engine)
		{
			resolution = "";
			fullscreen = true;
			borderless = CheckBorderless(true);
			language = TryGetLanguage();
			autosaves = 5;
			autosaves_interval = 5;
			// TryGetLanguage can return an OS code that is not in Languages, for example "sv", and
			// this turns it into "en".
			ValidateLanguage();
			SelectMetric();
			SelectZoom();
			// The region-based date format is chosen only for English. Other languages keep
			// whatever date_format already holds.
			if (language == "en")
				date_format = StrConversions.custom_date_format = GetDateFormat();
			if (ui_zoom < 0.5f) ui_zoom = 0.5f;
			custom_cursor = true;
			custom_cursor_color = false;
			ui_zoom_mouse = 0.8f;

			vsync = true;
			fps_cap = 60;
			run_in_background = true;
			changelog = "";
			analytics = true;
			tutorial = true;
			real_clock = false;
			tooltip_delay = true;
			screen_blink = true;

			VehicleBaseUser.scale = vehicles_scale = 1;
			// Picks one of three presets from the returned value: above 2, above 1, or anything
			// lower.
			int vram = GraphicsUtility.GetVram(engine, 3);
			if (vram > 2)
			{
				world_quality = 2;
				world_resolution = 2;
				road_rail_quality = 1;
				road_rail_draw_distance = 0.25f;
				vehicles_quality = 2;
			}
			else if (vram > 1)
			{
				world_quality = 1;
				world_resolution = 1;
				road_rail_quality = 1;
				road_rail_draw_distance = 0.2f;
				vehicles_quality = 1;
			}
			else
			{
				world_quality = 1;
				world_resolution = 0;
				road_rail_quality = 0;
				road_rail_draw_distance = 0.15f;
				vehicles_quality = 0;
			}

			zoom_to_cursor = true;
			edge_scrolling = false;
			camera_speed = 1;
			lock_cursor = false;
			mouse_sensitivity = 1;
			mouse_movement = 0;

			day_night = 0;
			fireworks = 2;
			chromatic = true;

			audio = 1;
			audio_ui = 0.5f;
			music = 0.25f;
			ambience = 1;
			cruise = 1;
			// Runs after all the defaults so that saved user values take precedence over them.
			LoadUser(engine);

			// Applied last, so these Steam Deck values win over both the defaults and the VRAM
			// tier.
			if (SteamManager.Steam_deck)
			{
				ui_zoom = 0.7f;
				resolution = "1280x800";
				fullscreen = true;
				borderless = false;
				vehicles_quality = 1;
			}
		}

		public void SetWorldResolution()
		{
			if (world_resolution == 0)
				WorldAtlas.PresetLow();
			else if (world_resolution == 1)
				WorldAtlas.PresetMedium();
			else
				WorldAtlas.PresetHigh();
		}

		/// <summary>
		/// Rebuilds the vehicle atlas at the size implied by the current vehicles_quality and the
		/// number of vehicle graphics.
		/// </summary>
		public void ReloadVehiclesAtlas(GameEngine engine)
		{
			engine.Data.GetAtlas("vehicle_atlas").Reload(engine,
				GetVehiclesAtlasResolution(engine));
		}

		/// <summary>
		/// Counts the VehicleGraphicsEntity items in load_data. It then takes the square root of a
		/// per-quality constant × count × 2, divides by 512, truncates, adds 1 and caps the result
		/// at 32. For example, 100 vehicles at quality 0 gives sqrt(25,920,000) ≈ 5091, /512 ≈
		/// 9.94, so 10; the same count at quality 1 gives 34, capped to 32. Zero vehicles gives 1,
		/// and any quality above 1 uses the largest constant.
		/// </summary>
		public int GetVehiclesAtlasResolution(GameEngine engine)
		{
			int vehicles_amount = 0;
			for (int i = 0; i < engine.Data.load_data.Count; i++)
			{
				if (engine.Data.load_data[i] is Data.Entities.VehicleGraphicsEntity)
					vehicles_amount++;
			}
			if (vehicles_quality == 0)
				return Math.Min((int)(Math.Sqrt(129600d * vehicles_amount * 2) / 512d) + 1, 32);
			else if (vehicles_quality == 1)
				return Math.Min((int)(Math.Sqrt(1458000d * vehicles_amount * 2) / 512d) + 1, 32);
			else
				return Math.Min((int)(Math.Sqrt(2592000d * vehicles_amount * 2) / 512d) + 1, 32);
		}

		private void ValidateLanguage()
		{
			for (int i = 0; i < Languages.Length; i++)
			{
				if (Languages[i] == language) return;
			}
			language = "en";
		}

		/// <summary>
		/// Starts from the region's ISO currency code and overrides it for the listed languages;
		/// for example, "ja" always selects JPY. It then picks the first currency with that Code
		/// and falls back to entry 0, so Currencies must not be empty.
		/// </summary>
		public void SelectCurrencyFromLanguage()
		{
			string code = RegionInfo.CurrentRegion.ISOCurrencySymbol;
			switch (language)
			{
				case "zhs":
				case "zht":
					code = "CNY";
					break;
				case "ja":
					code = "JPY";
					break;
				case "ko":
					code = "KRW";
					break;
				case "pl":
					code = "PLN";
					break;
				case "pt":
					code = "BRL";
					break;
				case "tr":
					code = "TRY";
					break;
				case "uk":
					code = "UAH";
					break;
				case "ru":
					code = "RUB";
					break;
			}

			for (int i = 0; i < MainData.Currencies.Length; i++)
			{
				if (MainData.Currencies[i].Code == code)
				{
					currency = MainData.Currencies[i].Name;
					return;
				}
			}
			currency = MainData.Currencies[0].Name;
		}

		private void SelectMetric()
		{
			metric = RegionInfo.CurrentRegion.IsMetric;
		}

		/// <summary>
		/// Matches by display Name rather than Code, resetting to the first currency when nothing
		/// matches.
		/// </summary>
		public void ValidateCurrency()
		{
			for (int i = 0; i < MainData.Currencies.Length; i++)
			{
				if (currency == MainData.Currencies[i].Name) return;
			}
			currency = MainData.Currencies[0].Name;
		}

		/// <summary>
		/// Same Name lookup as ValidateCurrency, but it returns the entity and falls back to entry
		/// 0.
		/// </summary>
		public Data.Entities.CurrencyEntity GetCurrencyEntity()
		{
			for (int i = 0; i < MainData.Currencies.Length; i++)
			{
				if (currency == MainData.Currencies[i].Name)
				{
					return MainData.Currencies[i];
				}
			}
			return MainData.Currencies[0];
		}

		/// <summary>
		/// Chooses a zoom from the preferred back buffer size, where the first range that fits
		/// wins. For example, 2560x1440 gives 0.9, 3440x1440 fails the 2K width and gives 1.0, and
		/// 5120x1440 gives 1.0.
		/// </summary>
		public static float GuessZoom(GameEngine engine)
		{
			if (SteamManager.Steam_deck)
				return 0.7f;
			int currW = engine.Graphics.PreferredBackBufferWidth;
			int currH = engine.Graphics.PreferredBackBufferHeight;
			
			//Steam Deck - 1280x800
			if ((currW == 1280 && currH == 800) ||
				(currW == 1366 && currH == 768))
				return 0.7f;
			
			//1080p
			if (currW <= 1920 && currH <= 1200)
				return 0.7f;
			
			//2K
			if (currW <= 2880 && currH <= 1800)
				return 0.9f;

			//Ultrawide 2K
			if (currW <= 3840 && currH <= 1440)
				return 1.0f;

			//4K
			if (currW <= 3840 && currH <= 2160)
				return 1.1f;

			//Super Ultrawide 2K
			if (currW <= 5120 && currH <= 1440)
				return 1.0f;

			// Reached only by larger sizes. For example, 7680x4320 gives min(≈3.0, ≈2.0) = 2.0.
			return Math.Min(0.0006944445f * currH, 0.0002604167f * currW);
		}

		private void SelectZoom()
		{
			ui_zoom = 1;
		}

		/// <summary>
		/// Clamps ui_zoom to the range from 0.5 up to GetMaxZoom.
		/// </summary>
		public void ValidateZoom(GameEngine engine)
		{
			if (ui_zoom < 0.5f) ui_zoom = 0.5f;
			var max = GetMaxZoom(engine);
			if (ui_zoom > max) ui_zoom = max;
		}

		/// <summary>
		/// Multiplies the guessed zoom by 1.4 and truncates to tenths. For example, 0.7 becomes
		/// 9.8, then 9, then 0.9, and 1.1 becomes 1.5. It returns 2 when Graphics is not yet
		/// created.
		/// </summary>
		public static float GetMaxZoom(GameEngine engine)
		{
			if (engine.Graphics == null)
				return 2;
			return ((int)(GuessZoom(engine) * 14)) / 10f;
		}

		/// <summary>
		/// Clears the value when it lacks an 'x' or either dimension is under 100; otherwise it
		/// rewrites it as "XxY". Because unparsable parts fall back to the display size, a value
		/// like "axb" is replaced by the current display resolution.
		/// </summary>
		public void ValidateResolution(GameEngine engine)
		{
			if (!resolution.Contains("x"))
			{
				resolution = "";
				return;
			}
			var val = GetResolution(engine);
			if (val.X < 100 || val.Y < 100)
			{
				resolution = "";
				return;
			}
			resolution = val.X + "x" + val.Y;
		}

		/// <summary>
		/// Uses only the first two 'x'-separated parts and falls back to the display size when they
		/// do not parse as integers.
		/// </summary>
		public Point GetResolution(GameEngine engine)
		{
			if (resolution == "" || !resolution.Contains("x"))
				return GetScreenResolution(engine);
			var nums = resolution.Split('x');
			if (int.TryParse(nums[0], out int x) && int.TryParse(nums[1], out int y))
				return new Point(x, y);
			else
				return GetScreenResolution(engine);
		}

		private Point GetScreenResolution(GameEngine engine)
		{
			var rect = engine.Window_control.GetDisplaySize();
			return new Point(rect.Width, rect.Height);
		}

		/// <summary>
		/// Maps Steam locale names to the codes in Languages. For any other locale it falls back to
		/// the OS UI culture's two-letter code, which may still be unsupported until
		/// ValidateLanguage runs.
		/// </summary>
		private string TryGetLanguage()
		{
			var lang = SteamManager.Locale;
			switch (lang)
			{
				case "english":
					return "en";
				case "german":
					return "de";
				case "polish":
					return "pl";
				case "french":
					return "fr";
				case "italian":
					return "it";
				case "japanese":
					return "ja";
				case "koreana":
					return "ko";
				case "russian":
					return "ru";
				case "dutch":
					return "nl";
				case "spanish":
				case "latam":
					return "es";
				case "schinese":
					return "zhs";
				case "tchinese":
					return "zht";
				case "brazilian":
				case "portuguese":
					return "pt";
				case "ukrainian":
					return "uk";
				case "turkish":
					return "tr";
				default:
					var code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
					if (code == "zh") //Microsoft forgot about the "s" in the name
						return "zhs";
					return code;
			}
		}

		/// <summary>
		/// Copies every field except the four last_* fields, which stay null in the copy.
		/// </summary>
		public UserSettings Copy()
		{
			return new UserSettings()
			{
				language = language,
				vsync = vsync,
				run_in_background = run_in_background,
				changelog = changelog,
				world_quality = world_quality,
				world_resolution = world_resolution,
				road_rail_quality = road_rail_quality,
				road_rail_draw_distance = road_rail_draw_distance,
				vehicles_quality = vehicles_quality,
				vehicles_scale = vehicles_scale,
				analytics = analytics,
				tutorial = tutorial,
				real_clock = real_clock,
				tooltip_delay = tooltip_delay,
				screen_blink = screen_blink,
				zoom_to_cursor = zoom_to_cursor,
				edge_scrolling = edge_scrolling,
				camera_speed = camera_speed,
				lock_cursor = lock_cursor,
				mouse_sensitivity = mouse_sensitivity,
				mouse_movement = mouse_movement,
				day_night = day_night,
				fireworks = fireworks,
				chromatic = chromatic,
				currency = currency,
				date_format = date_format,
				metric = metric,
				resolution = resolution,
				fullscreen = fullscreen,
				fps_cap = fps_cap,
				borderless = borderless,
				ui_zoom = ui_zoom,
				ui_zoom_mouse = ui_zoom_mouse,
				custom_cursor = custom_cursor,
				custom_cursor_color = custom_cursor_color,
				autosaves = autosaves,
				autosaves_interval = autosaves_interval,
				audio = audio,
				audio_ui = audio_ui,
				music = music,
				ambience = ambience,
				cruise = cruise
			};
		}

		/// <summary>
		/// Compares the same fields Copy carries except changelog, using exact float equality. The
		/// argument must not be null.
		/// </summary>
		public bool Same(UserSettings s)
		{
			return language == s.language &&
				vsync == s.vsync &&
				run_in_background == s.run_in_background &&
				analytics == s.analytics &&
				tutorial == s.tutorial &&
				real_clock == s.real_clock &&
				tooltip_delay == s.tooltip_delay &&
				screen_blink == s.screen_blink &&
				world_quality == s.world_quality &&
				world_resolution == s.world_resolution &&
				road_rail_quality == s.road_rail_quality &&
				road_rail_draw_distance == s.road_rail_draw_distance &&
				vehicles_quality == s.vehicles_quality &&
				vehicles_scale == s.vehicles_scale &&
				currency == s.currency &&
				date_format == s.date_format &&
				metric == s.metric &&
				resolution == s.resolution &&
				fullscreen == s.fullscreen &&
				fps_cap == s.fps_cap &&
				zoom_to_cursor == s.zoom_to_cursor &&
				edge_scrolling == s.edge_scrolling &&
				camera_speed == s.camera_speed &&
				lock_cursor == s.lock_cursor &&
				mouse_sensitivity == s.mouse_sensitivity &&
				mouse_movement == s.mouse_movement &&
				day_night == s.day_night &&
				fireworks == s.fireworks &&
				chromatic == s.chromatic &&
				borderless == s.borderless &&
				ui_zoom == s.ui_zoom &&
				ui_zoom_mouse == s.ui_zoom_mouse &&
				custom_cursor == s.custom_cursor &&
				custom_cursor_color == s.custom_cursor_color &&
				autosaves == s.autosaves &&
				autosaves_interval == s.autosaves_interval &&
				audio == s.audio &&
				audio_ui == s.audio_ui &&
				music == s.music &&
				ambience == s.ambience &&
				cruise == s.cruise;
		}

		/// <summary>
		/// Each block compares this instance's old value with s before assigning it, so the
		/// assignments must stay after their checks. At the end every field from s is held here,
		/// except ui_zoom, which this method does not assign, and the result is saved.
		/// </summary>
		public void Apply(UserSettings s, GameEngine engine)
		{
			GameScene scene = engine.Main_scene as GameScene;

			if (language != s.language)
			{
				Localization.Reload(s.language, engine, null, false);
			}

			// A fullscreen or resolution change rebuilds the window mode, and the new borderless
			// flag is taken at the same time.
			if (fullscreen != s.fullscreen || resolution != s.resolution)
			{
				resolution = s.resolution;
				ValidateResolution(engine);
				fullscreen = s.fullscreen;
				borderless = s.borderless;
				if (fullscreen)
				{
					engine.Window_control.SetFullScreen(GetResolution(engine), borderless);
				}
				else
				{
					engine.Window_control.SetWindowed(GetResolution(engine));
				}
			}
			else if (borderless != s.borderless)
			{
				borderless = s.borderless;
				if (fullscreen)
				{
					engine.Window_control.SetWindowed(null);
					engine.Window_control.SetFullScreen(GetResolution(engine), borderless);
				}
			}

			// The vsync change also takes fps_cap, because the non-vsync branch below needs the
			// new cap.
			if (vsync != s.vsync)
			{
				vsync = s.vsync;
				fps_cap = s.fps_cap;

				engine.Graphics.SynchronizeWithVerticalRetrace = vsync;
				engine.Graphics.ApplyChanges(); //changes the refresh rate
				if (vsync)
				{
					Main.Main_window.IsFixedTimeStep = false;
					Main.Main_window.MaxElapsedTime = TimeSpan.FromSeconds(100);
					Main.Main_window.TargetElapsedTime = TimeSpan.FromSeconds(1d / 120);
					/* Since 3ms 0.008333333333333333, is the closest to 0.008344444444444444 (supported by xna), 
					 * it will use that value but will be always one frame delayed from vsync 
					 * (it causes the system to run at 120 fps instead of 119.9). */
				}
				else
				{
					// A cap of 10 or less leaves the step variable, and the timing values are then
					// left as they were.
					Main.Main_window.IsFixedTimeStep = fps_cap > 10;
					if (fps_cap > 10)
					{
						Main.Main_window.MaxElapsedTime = TimeSpan.FromSeconds(100);
						Main.Main_window.TargetElapsedTime = TimeSpan.FromSeconds(1d / fps_cap);
						Main.Main_window.MaxElapsedTime = Main.Main_window.TargetElapsedTime * 2;
					}
				}
			}
			else if (fps_cap != s.fps_cap)
			{
				fps_cap = s.fps_cap;
				if (!vsync)
				{
					Main.Main_window.IsFixedTimeStep = fps_cap > 10;
					if (fps_cap > 10)
					{
						Main.Main_window.MaxElapsedTime = TimeSpan.FromSeconds(100);
						Main.Main_window.TargetElapsedTime = TimeSpan.FromSeconds(1d / fps_cap);
						Main.Main_window.MaxElapsedTime = Main.Main_window.TargetElapsedTime * 2;
					}
				}
			}

			// The zoom of s is clamped before the comparison, so both the comparison and SetZoom
			// use the clamped value.
			s.ValidateZoom(engine);
			if (ui_zoom != s.ui_zoom)
			{
				SettingsUI.SetZoom(s.ui_zoom, engine);
			}

			if (world_resolution != s.world_resolution)
			{
				world_resolution = s.world_resolution;
				// The map is rebuilt only when a GameScene is the main scene; otherwise scene is
				// null.
				scene?.CreateMap();
			}

			if (vehicles_quality != s.vehicles_quality)
			{
				vehicles_quality = s.vehicles_quality;
				ReloadVehiclesAtlas(engine);
				// Quality levels of 3 or more also load the HDRI data.
				if (vehicles_quality >= 3)
				{
					MainData.LoadHdri(engine);
				}
			}
			VehicleBaseUser.scale = vehicles_scale = s.vehicles_scale;

			// The background volume is master times music. For example, the defaults 1 × 0.25 give
			// 0.25.
			GameEngine.Last.Sound_system.SetBackgroundVolume(s.audio * s.music);

			run_in_background = s.run_in_background;
			analytics = s.analytics;
			tutorial = s.tutorial;
			real_clock = s.real_clock;
			tooltip_delay = s.tooltip_delay;
			screen_blink = s.screen_blink;
			autosaves = s.autosaves;
			autosaves_interval = s.autosaves_interval;
			metric = s.metric;
			currency = s.currency;
			date_format = StrConversions.custom_date_format = s.date_format;
			// Runs after currency is assigned, so the scene picks up the new entity.
			if (scene != null) scene.currency = GetCurrencyEntity();
			zoom_to_cursor = s.zoom_to_cursor;
			edge_scrolling = s.edge_scrolling;
			camera_speed = s.camera_speed;
			lock_cursor = s.lock_cursor;
			mouse_movement = s.mouse_movement;
			mouse_sensitivity = s.mouse_sensitivity;
			ui_zoom_mouse = s.ui_zoom_mouse;
			custom_cursor = s.custom_cursor;
			custom_cursor_color = s.custom_cursor_color;
			JALVOTRO.UI.Utility.PointerControl.Use_graphics = custom_cursor;

			world_quality = s.world_quality;
			road_rail_quality = s.road_rail_quality;
			road_rail_draw_distance = s.road_rail_draw_distance;
			day_night = s.day_night;
			fireworks = s.fireworks;
			chromatic = s.chromatic;

			audio = s.audio;
			audio_ui = s.audio_ui;
			music = s.music;
			ambience = s.ambience;
			cruise = s.cruise;

			Save(engine);
		}

		public static string GetUserPath()
		{
			// Per-user settings live under the user data folder in a fixed file name.
			return Main.GetUserDataPath() + "settings.ini";
		}

		public static string GetSystemPath()
		{
			// System settings live under app data, in a file named after Main.User.
			return Main.GetAppDataPath() + Main.User + ".ini";
		}
	}
}
