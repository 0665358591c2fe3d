/*
 * Drives the new-game screen of the main menu. The user first picks a game mode, then edits the
 * company identity and the world options, then starts the game. A private constructor reads the
 * saved identity and builds the screen. Open shows the screen's root control. Populate clears and
 * rebuilds the content for the current custom.game_mode. Each Get* builder writes straight into
 * the custom, seed and company fields, and updates the nav list that SetupNavigation turns into
 * gamepad links. Start and GoBack write the identity back to Main.Settings. Start then hands the
 * collected values to a new GameScene.
 */
using System;
using Microsoft.Xna.Framework;
using IXVIRO.GameWorld;
using IXVIRO.UI.MainMenu;
using JALVOTRO;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using PriraVio.Utility;
using IXVIRO.Data;

namespace IXVIRO.UI.MainMenu
{
	/// <summary>
	/// Instances are reachable only through the delegates attached to main_control and its
	/// children. Its state lives for as long as the screen's controls keep those handlers.
	/// </summary>
	public class NewGameUI
	{
		GameEngine engine;

		/// <summary>
		/// Root of the screen, holding the shadow image, the content collection and the bottom back
		/// button. Update is attached to its OnUpdate.
		/// </summary>
		ControlCollection main_control;
		/// <summary>
		/// Holds everything that changes with the game mode. Populate empties and refills it, while
		/// the back button stays on main_control.
		/// </summary>
		ControlCollection content;

		/// <summary>
		/// Every focusable control added in one Populate pass, in top-to-bottom order.
		/// SetupNavigation links them into a vertical cycle, so the order they are added is the
		/// order a gamepad moves through them.
		/// </summary>
		GrowArray<IControl> nav;

		/// <summary>
		/// Collects every game option picked on the screen. StartNewGame passes it on to
		/// NewGameSettings.
		/// </summary>
		NewGameCustom custom;
		/// <summary>
		/// Ten random characters made in the constructor. The seed text box can overwrite it.
		/// </summary>
		string seed;

		string company_name;
		/// <summary>
		/// Index into both MainData.Logos_front and MainData.Logos_back. It stays 0 unless
		/// GetLastLogo finds the saved name.
		/// </summary>
		int company_logo;
		Microsoft.Xna.Framework.Color color_main;
		Microsoft.Xna.Framework.Color color_secondary;

		private NewGameUI(GameEngine engine)
		{
			// The constructor's order matters. Countries must be loaded before GetCountries reads
			// them, and main_control must exist before GetContent transfers into it. Populate runs
			// last because it fills content.
			StateLog.SetState("Entered New Game", true);
			this.engine = engine;

			LoadCountries();

			nav = new GrowArray<IControl>(8);

			custom = new NewGameCustom();
			// Each ?? falls back to a default when Main.Settings has no saved value yet, such as
			// on the first run.
			company_name = Main.Settings.last_company_name ?? Localization.GetCompany("company_name_default");
			color_main = ColorUtility.GetColorFromHex(Main.Settings.last_color_main ?? "57ff6d");
			color_secondary = ColorUtility.GetColorFromHex(Main.Settings.last_color_secondary ?? "3f89ff");
			GetLastLogo();

			custom.ai_count = 30;

			// Casting the Next ranges to char gives '0'-'9', 'A'-'Z' or 'a'-'z' (upper bounds
			// exclusive). The type of each character is picked with equal odds, so a seed could
			// look like "a7Kq0ZmP3x".
			seed = "";
			var rng = new Random();
			for(int i = 0; i < 10; i++)
			{
				int type = rng.Next(0, 3);
				if(type == 0)
					seed += (char)rng.Next(48, 58);
				else if(type == 1)
					seed += (char)rng.Next(65, 91);
				else
					seed += (char)rng.Next(97, 123);
			}

			GetMainControl();
			GetContent();
			Populate();
		}

		public static int Width => 800;

		/// <summary>
		/// MainMenuBack.Open must come before Show, because Show places the root control on the
		/// menu background.
		/// </summary>
		public static void Open(GameEngine engine)
		{
			MainMenuBack.Open(engine);
			MainMenuBack.Show(new NewGameUI(engine).main_control);
		}

		/// <summary>
		/// The logo is saved by name rather than index, so it is matched back by name here. If no
		/// name matches, company_logo keeps its default of 0.
		/// </summary>
		void GetLastLogo()
		{
			if (Main.Settings.last_logo == null)
				return;
			for(int i = 0; i < MainData.Logos_front.Length; i++)
			{
				if(MainData.Logos_front[i].Name == Main.Settings.last_logo)
				{
					company_logo = i;
					break;
				}
			}
		}

		/// <summary>
		/// Runs each frame through main_control.OnUpdate. It ignores input while the root is
		/// detached or closing, and hides the mouse in that case.
		/// </summary>
		void Update()
		{
			if (main_control.Ui == null || main_control.Closing)
			{
				main_control.Mouse_visible = false;
				return;
			}
			if (Main.BlockInput())
				return;
			if (Hotkeys.BackPressed())
				GoBack();
		}

		/// <summary>
		/// Back works on two levels. From a mode's settings page it returns to the mode chooser.
		/// Only from the chooser does it save the identity and leave to the main menu.
		/// </summary>
		void GoBack()
		{
			if (custom.game_mode != GameMode.None)
				SelectGameMode(GameMode.None);
			else
			{
				SaveSelection();
				MainMenuUI.Open(engine);
			}
		}

		/// <summary>
		/// Changing the mode rebuilds all content, so options already shown are dropped and rebuilt
		/// from the values kept in custom.
		/// </summary>
		void SelectGameMode(GameMode game_mode)
		{
			custom.game_mode = game_mode;
			Populate();
		}

		/// <summary>
		/// Keeps the identity for the next visit. The logo is stored by the name of its front
		/// sprite, which GetLastLogo later matches.
		/// </summary>
		void SaveSelection()
		{
			Main.Settings.last_company_name = company_name;
			Main.Settings.last_color_main = ColorUtility.GetHex(color_main);
			Main.Settings.last_color_secondary = ColorUtility.GetHex(color_secondary);
			Main.Settings.last_logo = MainData.Logos_front[company_logo].Name;
			Main.Settings.Save(engine);
		}

		/// <summary>
		/// The selection is saved before the game starts, so the identity survives even though this
		/// screen is never returned to. StartNewGame is queued through Main.AddTask instead of
		/// being called directly.
		/// </summary>
		void Start()
		{
			SaveSelection();
			Main.AddTask(StartNewGame);
		}

		void StartNewGame(Main main)
		{
			// The settings are built from the current fields before the fade begins. The fade
			// callback then closes the menu background and replaces the scene with a GameScene
			// built from them.
			var _settings = new NewGameSettings(GetPlayers(), custom, seed);
			LoadFade.Open(main.engine, 
				new Action(
					() => 
					{
						MainMenuBack.Close();
						engine.CreateSceneAndClear(new GameScene(_settings));
					}));
		}

		/// <summary>
		/// Only the player's own company is given. The AI count travels separately inside custom.
		/// </summary>
		CompanyCustom[] GetPlayers()
		{
			return new CompanyCustom[]
			{
				new CompanyCustom(company_name, color_main, color_secondary, company_logo)
			};
		}

		void GetMainControl()
		{
			// The root starts fully transparent and fades in over 0.1 seconds. Its close animation
			// fades it back out.
			main_control = new ControlCollection(ContentRectangle.Stretched);
			main_control.Zoom_local = Main.Settings.ui_zoom;
			main_control.Opacity = 0f;
			main_control.OnUpdate += Update;
			main_control.SetAnimation(AnimationPresets.Opacity(1f, 0.1f));
			main_control.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.1f));
			var img = new Image(ContentRectangle.Stretched, MainData.Panel_settings_shadow);
			img.Zoom_local = 10f;
			main_control.Transfer(img);
		}

		void GetContent()
		{
			content = new ControlCollection(ContentRectangle.Stretched);
			main_control.Transfer(content);

			// The back button is half of Width wide and two button heights tall. It sits centred
			// at the bottom of main_control, so it survives content rebuilds. Its icon shows the
			// gamepad key bound to GameKeys.Back.
			var _back = ButtonPresets.GetSettings(new ContentRectangle(0, 0, Width / 2, MainData.Size_button * 2), engine,out var _c, null, null);
			_back.horizontal_alignment = HorizontalAlignment.Center;
			_back.vertical_alignment = VerticalAlignment.Bottom;
			_back.Margin_local = new FloatSpace(MainData.Size_button);
			var hotkey = engine.Data.GetSprite(Hotkeys.GetSteamDeckIcon(engine.Keys.GetGamepadKey((int)GameKeys.Back)));
			SettingsUI.SetUpBottomButton(_c, "go_back", hotkey, engine);
			main_control.Transfer(_back);
			_back.OnButtonPress += GoBack;
		}

		/// <summary>
		/// Rebuilds content from scratch. _y is a running vertical offset starting one button
		/// height down, and each Add* or Get* call places its control at _y and then advances it.
		/// nav is cleared first so it only lists the controls made in this pass. Classic and
		/// Sandbox share GetClassicSettings; only the header text differs.
		/// </summary>
		void Populate()
		{
			content.ClearWithAnimation();
			nav.Clear();

			int _y = MainData.Size_button;
			if (custom.game_mode == GameMode.None)
			{
				AddHeader(Localization.GetMainMenu("new_game"),ref _y, 0.7f);
				AddSeparator(ref _y);

				GetGameModes(ref _y);

				AddSeparator(ref _y);
			}
			else if(custom.game_mode == GameMode.Classic)
			{
				AddHeader(Localization.GetMainMenu("gamemode_classic"), ref _y, 0.7f);
				AddSeparator(ref _y);

				GetCompanySettings(ref _y);
				AddSeparator(ref _y);
				GetClassicSettings(ref _y);
				AddSeparator(ref _y);
				AddStartButton(ref _y);
			}
			else if (custom.game_mode == GameMode.Discover)
			{
				AddHeader(Localization.GetMainMenu("gamemode_discover"), ref _y, 0.7f);
				AddSeparator(ref _y);

				GetCompanySettings(ref _y);
				AddSeparator(ref _y);
				GetDiscoverSettings(ref _y);
				AddSeparator(ref _y);
				AddStartButton(ref _y);
			}
			else if (custom.game_mode == GameMode.Sandbox)
			{
				AddHeader(Localization.GetMainMenu("gamemode_sandbox"), ref _y, 0.7f);
				AddSeparator(ref _y);

				GetCompanySettings(ref _y);
				AddSeparator(ref _y);
				GetClassicSettings(ref _y);
				AddSeparator(ref _y);
				AddStartButton(ref _y);
			}

			// Navigation is wired only after every control has been added, because each entry's
			// links depend on its neighbours in the full list.
			SetupNavigation(nav);
			main_control.Ui?.TryFindNavigation();
		}

		/// <summary>
		/// Builds the vertical gamepad cycle in two passes over the entries in nav. The first pass
		/// replaces a disabled Button that has a right neighbour with that neighbour, so focus
		/// never lands on a disabled entry. The second pass links each entry to the previous and
		/// next entries with wrap-around. A nav that is empty does nothing; with one entry, that
		/// entry becomes its own up and down neighbour.
		/// </summary>
		public static void SetupNavigation(GrowArray<IControl> nav)
		{
			//Prepare buttons missing links
			GrowArray<IControl> _nav = new GrowArray<IControl>(8);
			for (int i = 0; i < nav.Count; i++)
			{
				if (nav[i].Links == null)
					_nav.Add(nav[i]);
				else
				{
					if (nav[i] is Button button && !button.Enabled && nav[i].Links.Right != null)
						_nav.Add(nav[i].Links.Right);
					else
						_nav.Add(nav[i]);
				}
			}

			//Add buttons vertically
			for (int i = 0; i < _nav.Count; i++)
			{
				if (_nav[i].Links == null)
					_nav[i].Links = NavigationLinks.GetVertical(_nav[(i + _nav.Count - 1) % _nav.Count], _nav[(i + 1) % _nav.Count]);
				else
				{
					// The entry already has horizontal links, such as the logo and colour ring or
					// the vehicle ring. The walk along Links.Right gives every member of the ring
					// the same up and down targets, stopping when it comes back to the start or
					// reaches null. Because of this, only one member of each ring needs to be in
					// nav.
					_nav[i].Links.SetVertical(_nav[(i + _nav.Count - 1) % _nav.Count], _nav[(i + 1) % _nav.Count]);
					var current = _nav[i].Links.Right;
					while (current != null && current != _nav[i])
					{
						current.Links.SetVertical(_nav[(i + _nav.Count - 1) % _nav.Count], _nav[(i + 1) % _nav.Count]);
						current = current.Links.Right;
					}
				}
			}
		}

		void GetGameModes(ref int y)
		{
			// The grid has five weighted columns, but columns 1 and 3 are then fixed to one button
			// width as gaps. The three mode cards sit in columns 0, 2 and 4.
			var grid = new Grid(new ContentRectangle(0, y, 1500 + MainData.Size_button * 2, 700), 5, 1, SizeType.Weight);
			grid.horizontal_alignment = HorizontalAlignment.Center;
			grid.Margin_local = new FloatSpace(MainData.Size_button);
			content.Transfer(grid);
			y += (int)grid.Size_local_total.Y;
			grid.SetColumn(1, SizeType.Pixels, MainData.Size_button);
			grid.SetColumn(3, SizeType.Pixels, MainData.Size_button);

			// Above a UI zoom of 1.25, the _x15 artwork is used. The variable names do not match
			// the modes: sandbox selects Discover and survival selects Sandbox, as their
			// OnButtonPress handlers show.
			var classic = GetGameModeButton(Main.Settings.ui_zoom > 1.25f ? MainData.Gamemode_classic_x15 : MainData.Gamemode_classic, Localization.GetMainMenu("gamemode_classic"), Localization.GetInfo("gamemode_classic"),false);
			grid.Transfer(classic, 0, 0);
			var sandbox = GetGameModeButton(Main.Settings.ui_zoom > 1.25f ? MainData.Gamemode_explore_x15 : MainData.Gamemode_explore, Localization.GetMainMenu("gamemode_discover"), Localization.GetInfo("gamemode_discover"), false);
			grid.Transfer(sandbox, 2, 0);
			var survival = GetGameModeButton(Main.Settings.ui_zoom > 1.25f ? MainData.Gamemode_sandbox_x15 : MainData.Gamemode_sandbox, Localization.GetMainMenu("gamemode_sandbox"), Localization.GetInfo("gamemode_sandbox"), false);
			grid.Transfer(survival, 4, 0);

			// The three cards form a horizontal ring where each wraps to the other end. They are
			// not added to nav, so SetupNavigation does nothing on the chooser page.
			classic.Links = NavigationLinks.GetHorizontalTabs(survival, sandbox);
			sandbox.Links = NavigationLinks.GetHorizontalTabs(classic, survival);
			survival.Links = NavigationLinks.GetHorizontalTabs(sandbox, classic);

			classic.OnButtonPress += () => SelectGameMode(GameMode.Classic);
			sandbox.OnButtonPress += () => SelectGameMode(GameMode.Discover);
			survival.OnButtonPress += () => SelectGameMode(GameMode.Sandbox);
		}

		/// <summary>
		/// Builds one mode card. It has a darkened title strip at the top, a two-line-taller
		/// description strip at the bottom, and a hotkey hint under the card. When locked is true,
		/// a lock tag is put before the name and the button is disabled, which SetupNavigation then
		/// skips over if it has a right link.
		/// </summary>
		Button GetGameModeButton(ISpriteUI sprite, string name, string info, bool locked)
		{
			var _button = ButtonPresets.Get(ContentRectangle.Stretched, engine, out var control, sprite, sprite, false, MainData.Sound_button_03_press, MainData.Sound_button_03_hover);
			_button.use_multi_texture = false;
			_button.Color = Color.Gray;
			_button.Opacity = 0f;
			(control[0] as Panel).use_multi_texture = false;
			_button.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
			_button.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));

			if (locked)
			{
				name = $"<!cicon_lock_x2> {name}";
				_button.Enabled = false;
			}

			var title = new Panel(new ContentRectangle(0, 0, 0, MainData.Size_button * 2, 1), MainData.Panel_empty);
			title.horizontal_alignment = HorizontalAlignment.Stretch;
			title.Color = Color.Black * 0.5f;
			control.Transfer(title);

			var label = LabelPresets.GetMainMenu(name, engine);
			label.horizontal_alignment = HorizontalAlignment.Center;
			label.Zoom_local = 0.7f;
			title.TransferContent(label);

			title = new Panel(new ContentRectangle(0, 0, 0, MainData.Size_button * 4, 1), MainData.Panel_empty);
			title.horizontal_alignment = HorizontalAlignment.Stretch;
			title.vertical_alignment = VerticalAlignment.Bottom;
			title.Color = Color.Black * 0.5f;
			control.Transfer(title);

			var _text = LabelPresets.GetText(info, engine, 500);
			_text.horizontal_alignment = HorizontalAlignment.Stretch;
			_text.vertical_alignment = VerticalAlignment.Center;
			_text.Margin_local = new FloatSpace(MainData.Margin_content, 0);
			_text.custom = LongText.Custom.None;
			title.TransferContent(_text);

			var hotkey = engine.Data.GetSprite(Hotkeys.GetSteamDeckIcon(engine.Keys.GetGamepadKey((int)GameKeys.Accept)));
			var _hotkey = new Image(hotkey);
			_hotkey.horizontal_alignment = HorizontalAlignment.Center;
			_hotkey.vertical_alignment = VerticalAlignment.Bottom;
			_hotkey.Opacity = 0f;
			_hotkey.Location_local = new(0, MainData.Margin_content_items + _hotkey.Size_local.Y);
			control.Transfer(_hotkey);

			// The accept-key hint shows only when the control type is Keyboard and the UI's mouse
			// control is this card. It compares against exactly 0 and 1, so a fade starts only
			// once the previous one has finished, not again every frame.
			_hotkey.OnUpdate += () =>
			{
				if (_button.Ui == null)
					return;
				bool visible = engine.Keys.control_type == ControlType.Keyboard && _button.Ui.Mouse.Control == _button;
				if (visible && _hotkey.Opacity == 0f)
					_hotkey.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
				else if (!visible && _hotkey.Opacity == 1f)
					_hotkey.SetAnimation(AnimationPresets.Opacity(0f, 0.2f));
			};

			return _button;
		}

		/// <summary>
		/// Adds a Width-wide, two-button-tall title row at y and advances y by its total size. The
		/// mode titles use zoom 0.7 and the sub-section titles pass 0.6.
		/// </summary>
		void AddHeader(string name, ref int y, float zoom = 0.7f)
		{
			var header = new ControlContainer(new ContentRectangle(0, y, Width, MainData.Size_button * 2));
			header.horizontal_alignment = HorizontalAlignment.Center;
			header.Opacity = 0f;
			content.Transfer(header);
			y += (int)header.Size_local_total.Y;

			var title = LabelPresets.GetMainMenu(name, engine);
			title.horizontal_alignment = HorizontalAlignment.Center;
			title.Zoom_local = zoom;
			header.TransferContent(title);

			header.SetAnimation(AnimationPresets.Opacity(1f, 0.5f, Keyframe.EaseOutCubic));
			header.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));
		}

		/// <summary>
		/// The separator is stretched to Width while keeping its sprite height. It fades in only to
		/// half opacity.
		/// </summary>
		void AddSeparator(ref int y)
		{
			var sep = new Image(MainData.Panel_load_separator);
			sep.horizontal_alignment = HorizontalAlignment.Center;
			sep.Location_local = new(0,y);
			sep.Size_local = new(Width, sep.Size_local.Y);
			sep.Opacity = 0f;
			content.Transfer(sep);
			y += (int)sep.Size_local_total.Y;
			sep.SetAnimation(AnimationPresets.Opacity(0.5f, 0.5f, Keyframe.EaseOutCubic));
			sep.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));
		}

		/// <summary>
		/// The start button is added to nav last, so moving down from it wraps to the first
		/// focusable control on the page.
		/// </summary>
		void AddStartButton(ref int y)
		{
			var start = ButtonPresets.TextGreen(new ContentRectangle(0, y, Width / 2, MainData.Size_button * 2), Localization.GetMainMenu("start_game"), engine).Control;
			start.horizontal_alignment = HorizontalAlignment.Center;
			start.Margin_local = new FloatSpace(MainData.Size_button);
			start.Opacity = 0f;
			content.Transfer(start);
			nav.Add(start);

			start.OnButtonPress += Start;

			start.SetAnimation(AnimationPresets.Opacity(1f, 0.5f, Keyframe.EaseOutCubic));
			start.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));
		}

		/// <summary>
		/// The panel starts with zero height and is sized after the grid is set up. The grid rows
		/// are: name header, name field, a Margin_content gap, logo header, and a weighted last row
		/// for logo and colours. The height is 7 button heights plus Margin_content plus the grid's
		/// margin. After the three fixed button rows and the gap, that leaves 4 button heights for
		/// the last row, if the panel adds no padding of its own.
		/// </summary>
		void GetCompanySettings(ref int y)
		{
			AddHeader(Localization.GetCompany("your_company"), ref y, 0.6f);

			var header = new Panel(new(0,y,Width,0), MainData.Panel_settings_back);
			header.horizontal_alignment = HorizontalAlignment.Center;
			header.use_multi_texture = true;
			header.Opacity = 0f;
			header.Margin_local = new(0, 0, 0, MainData.Size_button);
			content.Transfer(header);
			header.SetAnimation(AnimationPresets.Opacity(1f, 0.5f, Keyframe.EaseOutCubic));
			header.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));

			var grid = new Grid(ContentRectangle.Stretched, 3, 5, SizeType.Weight);
			grid.SetRow(0, SizeType.Pixels, MainData.Size_button);
			grid.SetRow(1, SizeType.Pixels, MainData.Size_button);
			grid.SetRow(2, SizeType.Pixels, MainData.Margin_content);
			grid.SetRow(3, SizeType.Pixels, MainData.Size_button);
			grid.Margin_local = new(MainData.Margin_content);
			header.TransferContent(grid);

			float height = MainData.Size_button * 7 + grid.Margin_local.Height + MainData.Margin_content;
			header.Size_local = new(header.Size_local.X, height);
			y += (int)header.Size_local_total.Y;

			grid.Transfer(GetSettingsHeader(Localization.GetCompany("company_name")), 0, 0, 3, 1);
			grid.Transfer(GetCompanyName(), 0, 1, 3, 1);
			grid.Transfer(GetSettingsHeader(Localization.GetCompany("company_logo")), 0, 3, 3, 1);
			var l = GetLogo();
			grid.Transfer(l, 0, 4);
			var c1 = GetColor(true);
			grid.Transfer(c1, 1, 4);
			var c2 = GetColor(false);
			grid.Transfer(c2, 2, 4);
			// Logo, main colour and secondary colour form a horizontal ring. Only the logo is in
			// nav (added in GetLogo), and SetupNavigation reaches the other two through the ring.
			l.Links = NavigationLinks.GetHorizontal(c2, c1);
			c1.Links = NavigationLinks.GetHorizontal(l, c2);
			c2.Links = NavigationLinks.GetHorizontal(c1, l);
		}

		/// <summary>
		/// The main argument picks which of the two colour fields this tile reads and writes. The
		/// tile's tint is refreshed every frame from the field, so changes from the picker callback
		/// or RandomizeColor appear without rebuilding. The highlight stays on while the mouse is
		/// over either the tile or its randomize button.
		/// </summary>
		IControl GetColor(bool main)
		{
			var _button = ButtonPresets.GetSettingsItem(ContentRectangle.Stretched, engine, out var control);
			_button.multi_texture_offset = new(main ? 160 : 100, 50f);
			_button.Margin_local = new FloatSpace(MainData.Margin_content / 2, 0, main ? MainData.Margin_content / 2 : 0, 0);
			_button.global_multi_texture_offset = true;

			var image = new Image(MainData.Icon_color);
			image.horizontal_alignment = HorizontalAlignment.Center;
			image.vertical_alignment = VerticalAlignment.Center;
			image.Color = main ? color_main : color_secondary;
			control.Transfer(image);

			control.OnUpdate += () =>
			{
				image.Color = main ? color_main : color_secondary;
			};

			_button.OnButtonPress += () =>
			{
				// The picker opens with the current colour, and its callback writes back into the
				// same field the OnUpdate tint reads.
				ColorPickerUI.OpenAbove(_button, main ? color_main : color_secondary, delegate (Microsoft.Xna.Framework.Color c)
				{
					if (main) color_main = c; else color_secondary = c;
				}, engine);
			};

			control.Mouse_visible = true;

			var _random = ButtonPresets.IconGreen(new ContentRectangle(0, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_random, engine).Control;
			_random.horizontal_alignment = HorizontalAlignment.Right;
			_random.vertical_alignment = VerticalAlignment.Bottom;
			control.Transfer(_random);

			_random.OnMouseStillTime += () => GetRandomizeTooltip(_random);
			_random.OnButtonPress += () => RandomizeColor(main);

			ButtonPresets.AddHighlight(control, () => _button.Ui != null && (_button.Ui.Mouse.Control == _button || _button.Ui.Mouse.Control == _random));

			return _button;
		}

		void RandomizeColor(bool main)
		{
			// Each channel is drawn from 0 to 255 inclusive. XNA's three-int Color constructor
			// sets alpha to 255, so the result is always opaque.
			var rng = new Random();

			Color new_color = new Color(rng.Next(0, 256), rng.Next(0, 256), rng.Next(0, 256));
			if (main)
				color_main = new_color;
			else
				color_secondary = new_color;
		}

		/// <summary>
		/// Logo tile made of two stacked sprites: the back tinted with the secondary colour and the
		/// front with the main colour. OnUpdate reloads both sprites and tints from company_logo
		/// and the colour fields each frame. That lets LogoCollectionUI, RandomizeLogo and the
		/// colour tiles update it live.
		/// </summary>
		IControl GetLogo()
		{
			var _button = ButtonPresets.GetSettingsItem(ContentRectangle.Stretched, engine, out var control);
			_button.Margin_local = new(0, 0, MainData.Margin_content / 2, 0);
			nav.Add(_button);

			var _back = new Image(MainData.Logos_back[company_logo]);
			_back.horizontal_alignment = HorizontalAlignment.Center;
			_back.vertical_alignment = VerticalAlignment.Center;
			_back.Color = color_secondary;
			control.Transfer(_back);

			var _front = new Image(MainData.Logos_front[company_logo]);
			_front.horizontal_alignment = HorizontalAlignment.Center;
			_front.vertical_alignment = VerticalAlignment.Center;
			_front.Color = color_main;
			control.Transfer(_front);

			control.OnUpdate += () =>
			{
				_back.Graphics = MainData.Logos_back[company_logo];
				_back.Color = color_secondary;

				_front.Graphics = MainData.Logos_front[company_logo];
				_front.Color = color_main;
			};

			_button.OnButtonPress += () =>
			{
				LogoCollectionUI.Open(_button, delegate (int id)
				{
					company_logo = id;
				}, color_main, color_secondary, engine);
			};

			control.Mouse_visible = true;

			var _random = ButtonPresets.IconGreen(new ContentRectangle(0, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_random, engine).Control;
			_random.horizontal_alignment = HorizontalAlignment.Right;
			_random.vertical_alignment = VerticalAlignment.Bottom;
			control.Transfer(_random);

			_random.OnMouseStillTime += () => GetRandomizeTooltip(_random);
			_random.OnButtonPress += RandomizeLogo;

			ButtonPresets.AddHighlight(control, () => _button.Ui != null && (_button.Ui.Mouse.Control == _button || _button.Ui.Mouse.Control == _random));

			return _button;
		}

		/// <summary>
		/// Picks a random logo index, and if it matches the current one, moves to the next with
		/// wrap-around, so a press visibly changes the logo when there are at least two logos. For
		/// example, with 5 logos, a current value of 4 and a roll of 4, the result is (4 + 1) % 5 =
		/// 0.
		/// </summary>
		void RandomizeLogo()
		{
			var rng = new Random();

			int last_company_logo = company_logo;
			company_logo = rng.Next(0, MainData.Logos_back.Length);
			if (last_company_logo == company_logo)
				company_logo = (company_logo + 1) % MainData.Logos_back.Length;
		}

		/// <summary>
		/// The name button gets an empty NavigationLinks, so SetupNavigation takes the branch that
		/// keeps the object and only sets its vertical links. The label text is re-read from
		/// company_name each frame, so renames and random names show at once.
		/// </summary>
		IControl GetCompanyName()
		{
			var _button = ButtonPresets.TextSettingsItem(ContentRectangle.Stretched, company_name, engine);
			_button.Control.Links = new();
			nav.Add(_button.Control);

			_button.Label.OnUpdate += () => _button.Label.Text = company_name;

			_button.Control.OnButtonPress += RenameCompany;


			// The second keyframe and loop make the opacity pulse endlessly. A separate Animation
			// object is built for the right arrow rather than reusing this one.
			Animation _renamable = AnimationPresets.Opacity(0f, 1f, Keyframe.EaseInOut);
			_renamable.Keyframes[0].AddKeyframe(new(1f, Keyframe.EaseInOut), 1f);
			_renamable.loop = true;

			ControlCollection _back = _button.Control.Content as ControlCollection;
			_back.Mouse_visible = true;

			var _left = new Image(MainData.Icon_right);
			_left.horizontal_alignment = HorizontalAlignment.Center;
			_left.vertical_alignment = VerticalAlignment.Center;
			_left.Location_local = new Vector2(-_button.Label.Size_local.X / 2 - _left.Size_local.X, 0);
			_back.Transfer(_left);

			_left.SetAnimation(_renamable);

			_renamable = AnimationPresets.Opacity(0f, 1f, Keyframe.EaseInOut);
			_renamable.Keyframes[0].AddKeyframe(new(1f, Keyframe.EaseInOut), 1f);
			_renamable.loop = true;

			var _right = new Image(MainData.Icon_left);
			_right.horizontal_alignment = HorizontalAlignment.Center;
			_right.vertical_alignment = VerticalAlignment.Center;
			_right.Location_local = new Vector2(_button.Label.Size_local.X / 2 + _right.Size_local.X, 0);
			_back.Transfer(_right);

			_right.SetAnimation(_renamable);

			// The arrows are placed half the label width plus their own width from the centre.
			// They are moved every frame because the label's width changes with the name.
			_back.OnUpdate += () =>
			{
				_left.Location_local = new Vector2(-_button.Label.Size_local.X / 2 - _left.Size_local.X, 0);
				_right.Location_local = new Vector2(_button.Label.Size_local.X / 2 + _right.Size_local.X, 0);
			};


			var _random = ButtonPresets.IconGreen(new ContentRectangle(0, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_random, engine).Control;
			_random.horizontal_alignment = HorizontalAlignment.Right;
			_random.vertical_alignment = VerticalAlignment.Center;
			_back.Transfer(_random);

			_random.OnMouseStillTime += () => GetRandomTooltip(_random);
			_random.OnButtonPress += GetRandomName;

			ButtonPresets.AddHighlight(_back, () => _random.Ui != null && (_random.Ui.Mouse.Control == _button.Control || _random.Ui.Mouse.Control == _random));

			return _button.Control;
		}

		void GetRandomTooltip(IControl parent)
		{
			var _tooltip = TooltipPreset.Get(Localization.GetCompany("randomize_name"), engine);
			_tooltip.AddToControlAbove(parent);
		}

		void GetRandomizeTooltip(IControl parent)
		{
			var _tooltip = TooltipPreset.Get(Localization.GetCompany("randomize"), engine);
			_tooltip.AddToControlBellow(parent);
		}

		/// <summary>
		/// Picks a random template and a random word, and puts the word in place of "{country}". A
		/// template without that placeholder is used unchanged.
		/// </summary>
		void GetRandomName()
		{
			var rng = new Random();

			string template = Localization.Company_name_gen.Values[rng.Next(0, Localization.Company_name_gen.Values.Count)].value;
			string first_word = Localization.Company_name_gen_input.Values[rng.Next(0, Localization.Company_name_gen_input.Values.Count)].value;
			company_name = template.Replace("{country}", first_word);
		}

		void RenameCompany()
		{
			// ValidName checks the entered text and SetName stores it. The empty delegate is
			// passed for ConfirmUI's remaining callback.
			ConfirmUI.Get(Localization.GetCompany("company_name"), company_name, ValidName, delegate() { }, SetName, engine);
		}

		bool ValidName(string name)
		{
			// A name made only of whitespace is rejected. An accepted name is stored as typed,
			// with its surrounding spaces kept.
			return name.Trim().Length > 0;
		}

		void SetName(string name)
		{
			company_name = name;
		}

		IControl GetSettingsHeader(string name)
		{
			IControl text = LabelPresets.GetBold(name, engine);
			text.horizontal_alignment = HorizontalAlignment.Center;
			text.Opacity = 0.5f;
			return text;
		}

		/// <summary>
		/// The panel is given a height cap: the UI height divided by ui_zoom, minus 960. If the
		/// rows plus the scroller's margins need less than that, the panel shrinks to fit;
		/// otherwise it keeps the cap and the rows scroll. For example, a UI height of 2160 at zoom
		/// 1.5 gives 1440 − 960 = 480. Rows totalling 600 would then scroll inside 480.
		/// </summary>
		void GetDiscoverSettings(ref int y)
		{
			AddHeader(Localization.GetMainMenu("settings"), ref y, 0.6f);

			int height = (int)(engine.UI.controls.Size_local.Y / Main.Settings.ui_zoom - 960);
			var header = new Panel(new(0, y, Width, height), MainData.Panel_settings_back);
			header.horizontal_alignment = HorizontalAlignment.Center;
			header.use_multi_texture = true;
			header.Opacity = 0f;
			header.Margin_local = new(0, 0, 0, MainData.Size_button);
			content.Transfer(header);
			header.SetAnimation(AnimationPresets.Opacity(1f, 0.5f, Keyframe.EaseOutCubic));
			header.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));

			// This collection is the scroller's inner content. Its starting height is replaced by
			// the real summed row height once all rows are added.
			var control = new ControlCollection(new ContentRectangle(0, 0, 0, MainData.Size_button * 10));
			control.horizontal_alignment = HorizontalAlignment.Stretch;

			var scroll = ContentPreset.GetScrollSettings();
			var scroller = ScrollPreset.GetVertical(ContentRectangle.Stretched, control, scroll);
			scroller.Margin_local = new(MainData.Margin_content);
			header.TransferContent(scroller);

			int _y = 0;

			GetSeed(scroll, control, ref _y);
			GetCountry(scroll, control, ref _y);
			GetVehicles(scroll, control, ref _y);
			_y += MainData.Margin_content;
			GetPassengersAmount(scroll, control, ref _y);
			GetStartingLoan(scroll, control, ref _y);
			GetEconomy(scroll, control, ref _y);
			GetInflation(scroll, control, ref _y);
			GetLoseCondition(scroll, control, ref _y);
			control.Size_local = new(0, _y);
			_y += (int)scroller.Margin_local.Height;

			if (_y < height)
				header.Size_local = new(Width, _y);
			y += (int)header.Size_local_total.Y;
		}

		/// <summary>
		/// Same layout and height cap as GetDiscoverSettings. Instead of country and lose
		/// condition, it offers region, AI count and difficulty, random start, and country buffs.
		/// </summary>
		void GetClassicSettings(ref int y)
		{
			AddHeader(Localization.GetMainMenu("settings"), ref y, 0.6f);

			int height = (int)(engine.UI.controls.Size_local.Y / Main.Settings.ui_zoom - 960);
			var header = new Panel(new(0, y, Width, height), MainData.Panel_settings_back);
			header.horizontal_alignment = HorizontalAlignment.Center;
			header.use_multi_texture = true;
			header.Opacity = 0f;
			header.Margin_local = new(0, 0, 0, MainData.Size_button);
			content.Transfer(header);
			header.SetAnimation(AnimationPresets.Opacity(1f, 0.5f, Keyframe.EaseOutCubic));
			header.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));

			var control = new ControlCollection(new ContentRectangle(0, 0, 0, MainData.Size_button * 10));
			control.horizontal_alignment = HorizontalAlignment.Stretch;

			var scroll = ContentPreset.GetScrollSettings();
			var scroller = ScrollPreset.GetVertical(ContentRectangle.Stretched, control, scroll);
			scroller.Margin_local = new(MainData.Margin_content);
			header.TransferContent(scroller);

			int _y = 0;
			GetSeed(scroll, control, ref _y);
			GetRegion(scroll, control, ref _y);
			GetVehicles(scroll, control, ref _y);
			_y += MainData.Margin_content;
			GetAICount(scroll, control, ref _y);
			GetAIDifficulty(scroll, control, ref _y);
			_y += MainData.Margin_content;
			GetPassengersAmount(scroll, control, ref _y);
			GetStartingLoan(scroll, control, ref _y);
			GetEconomy(scroll, control, ref _y);
			GetInflation(scroll, control, ref _y);
			GetRandomStart(scroll, control, ref _y);
			GetBuffs(scroll, control, ref _y);
			control.Size_local = new(0, _y);
			_y += (int)scroller.Margin_local.Height;

			if (_y < height)
				header.Size_local = new(Width, _y);
			y += (int)header.Size_local_total.Y;
		}

		/// <summary>
		/// Builds one option row at y and advances y. It has a weighted label column, a 300-pixel
		/// control column, and a spacer two margins wide. Rows start transparent at half zoom and
		/// grow to full size as they fade in. The caller puts the actual control in column 1. The
		/// tooltip on the row itself is added only when tooltip is not null.
		/// </summary>
		Grid GetItem(string name, ControlCollection parent,ref int y, string tooltip)
		{
			Grid grid = new Grid(new ContentRectangle(0, y, 0, MainData.Size_button), 3, 1, SizeType.Weight);
			grid.horizontal_alignment = HorizontalAlignment.Stretch;
			grid.Margin_local = new(0, MainData.Margin_content_items);
			grid.Opacity = 0f;
			grid.Zoom_local = 0.5f;
			parent.Transfer(grid);
			y += (int)grid.Size_local_total.Y;

			grid.SetColumn(1, SizeType.Pixels, 300);
			grid.SetColumn(2, SizeType.Pixels, MainData.Margin_content * 2);

			var animation = AnimationPresets.Opacity(1f, 0.2f);
			animation.Add(AnimationPresets.Zoom(1f, 0.2f));
			grid.SetAnimation(animation);

			animation = AnimationPresets.Opacity(0f, 0.2f);
			animation.Add(AnimationPresets.Zoom(0.5f, 0.2f));
			grid.SetCloseAnimation(animation);

			var _highlight = new Image(ContentRectangle.Stretched, MainData.Panel_empty);
			_highlight.Color = Color.White * 0.05f;
			grid.Transfer(_highlight, 0, 0, 3, 1);

			var text = LabelPresets.GetDefault(name, engine);
			text.Margin_local = new(MainData.Margin_content * 2);
			grid.Transfer(text, 0, 0);

			grid.mouse_pass = false;

			if(tooltip != null)
				grid.OnMouseStillTime += () =>
				{
					var _tooltip = TooltipPreset.Get(name, engine);
					_tooltip.AddDescription(tooltip);
					_tooltip.AddToControlLeft(grid);
				};

			return grid;
		}

		/// <summary>
		/// Dropdown row. Hovering the dropdown scrolls the settings view so the row is in view, and
		/// the dropdown joins nav so a gamepad can reach it.
		/// </summary>
		public void GetItem(string name, Func<DropdownSettings> settings, ScrollSettings scroll, ControlCollection parent, ref int y, string tooltip)
		{
			var item = GetItem(name, parent, ref y, tooltip);

			var _button = ButtonPresets.DropdownSettings(ContentRectangle.Stretched, settings, engine);
			_button.global_multi_texture_offset = true;
			item.Transfer(_button, 1, 0);

			if (tooltip != null)
				_button.OnMouseStillTime += () =>
				{
					var _tooltip = TooltipPreset.Get(name, engine);
					_tooltip.AddDescription(tooltip);
					_tooltip.AddToControlLeft(item);
				};

			ButtonPresets.AddHighlight(item, () => _button.Ui != null && _button.Ui.Mouse.Control == _button);
			_button.OnMouseEnter += () => scroll.focus(item);

			nav.Add(_button);
		}

		/// <summary>
		/// Wraps a fixed list of names as a dropdown, where each entry's id is its index in names.
		/// For example, with { low, default, high }, choosing "high" passes 2 to set. The getter's
		/// value is matched against these ids.
		/// </summary>
		public void GetItem(string name, Func<int> get, Action<int> set, string[] names, ScrollSettings scroll, ControlCollection parent, ref int y, string tooltip)
		{
			var items = new GrowArray<SimpleDropdownItem>(8);
			for (int i = 0; i < names.Length; i++)
				items.Add(new SimpleDropdownItem(i, names[i]));
			var _settings = new DropdownSettings(() => get(), items, delegate (SimpleDropdownItem item) { set((byte)item.Id); });
			_settings.type = 1;

			GetItem(name, () => _settings, scroll, parent, ref y, tooltip);
		}

		/// <summary>
		/// Same index-as-id mapping as the int overload, for options stored in a byte of custom.
		/// </summary>
		public void GetItem(string name, Func<byte> get, Action<byte> set, string[] names, ScrollSettings scroll, ControlCollection parent, ref int y, string tooltip)
		{
			var items = new GrowArray<SimpleDropdownItem>(8);
			for (int i = 0; i < names.Length; i++)
				items.Add(new SimpleDropdownItem(i, names[i]));
			var _settings = new DropdownSettings(() => get(), items, delegate (SimpleDropdownItem item) { set((byte)item.Id); });
			_settings.type = 1;

			GetItem(name, () => _settings, scroll, parent, ref y, tooltip);
		}

		/// <summary>
		/// Text row. The text box starts with get() and calls set on every change, so the stored
		/// value always matches what is typed.
		/// </summary>
		public void GetItem(string name, Func<string> get, Action<string> set, ScrollSettings scroll, ControlCollection parent, ref int y, string tooltip)
		{
			var item = GetItem(name, parent, ref y, tooltip);

			var _text = TextBlockPresets.Get(get(), engine);
			item.Transfer(_text, 1, 0);

			_text.OnTextChange += () =>
			{
				set(_text.Text);
			};

			_text.OnMouseStillTime += () =>
			{
				var _tooltip = TooltipPreset.Get(name, engine);
				_tooltip.AddDescription(tooltip);
				_tooltip.AddToControlLeft(item);
			};

			ButtonPresets.AddHighlight(item, () => _text.Ui != null && _text.Ui.Mouse.Control == _text);
			_text.OnMouseEnter += () => scroll.focus(item);

			nav.Add(_text);
		}

		/// <summary>
		/// Slider row limited to min..max. If the slider preset returns a Grid, its element at
		/// index 1 is the one used for nav and scroll focus. The highlight also counts the mouse
		/// being over any direct child of the slider.
		/// </summary>
		public void GetItem(string name, int min, int max, Func<int> get, Action<int> set, ScrollSettings scroll, ControlCollection parent, ref int y, string tooltip)
		{
			var item = GetItem(name, parent, ref y, tooltip);

			var _slider = SliderPresets.GetHorizontalWithText(min, max, get, set, engine, 0);
			item.Transfer(_slider, 1, 0);

			_slider.OnMouseStillTime += () =>
			{
				var _tooltip = TooltipPreset.Get(name, engine);
				_tooltip.AddDescription(tooltip);
				_tooltip.AddToControlLeft(item);
			};

			ButtonPresets.AddHighlight(item, () => _slider.Ui != null && _slider.Ui.Mouse.Control != null && (_slider.Ui.Mouse.Control == _slider || _slider.Ui.Mouse.Control.Parent == _slider));

			if(_slider is Grid grid)
			{
				nav.Add(grid[1]);
				grid[1].OnMouseEnter += () => scroll.focus(item);
			}
			else
			{
				nav.Add(_slider);
				_slider.OnMouseEnter += () => scroll.focus(item);
			}
		}

		void GetPassengersAmount(ScrollSettings scroll, ControlCollection parent, ref int y)
		{
			GetItem(Localization.GetCompany("passenger_amount"), () => custom.passenger_amount, delegate (byte val) { custom.passenger_amount = val; }, GetLowDefaultHigh(), scroll, parent, ref y, Localization.GetInfo("set_passenger_amount"));
		}

		void GetStartingLoan(ScrollSettings scroll, ControlCollection parent, ref int y)
		{
			GetItem(Localization.GetCompany("starting_loan"), () => custom.starting_loan, delegate (byte val) { custom.starting_loan = val; }, GetSmallDefaultBig(), scroll, parent, ref y, Localization.GetInfo("set_starting_loan"));
		}

		void GetBuffs(ScrollSettings scroll, ControlCollection parent, ref int y)
		{
			GetItem(Localization.GetCompany("randomize_country_buffs"), () => custom.buffs, delegate (byte val) { custom.buffs = val; }, GetBuffs(), scroll, parent, ref y, Localization.GetInfo("country_buffs"));
		}

		void GetInflation(ScrollSettings scroll, ControlCollection parent, ref int y)
		{
			GetItem(Localization.GetGeneral("inflation"), () => custom.inflation, delegate (byte val) { custom.inflation = val; }, GetOffDefaultBig(), scroll, parent, ref y, Localization.GetInfo("set_inflation"));
		}

		void GetRandomStart(ScrollSettings scroll, ControlCollection parent, ref int y)
		{
			// The bool is shown as a two-entry list, disable then enable, so index 1 means true.
			GetItem(Localization.GetCompany("random_start"), () => (byte)(custom.random_start ? 1 : 0), delegate (byte val) { custom.random_start = val == 1; }, GetEnableDisable(), scroll, parent, ref y, Localization.GetInfo("random_start"));
		}

		void GetLoseCondition(ScrollSettings scroll, ControlCollection parent, ref int y)
		{
			GetItem(Localization.GetMainMenu("lose_condition"), () => (byte)(custom.lose_condition ? 1 : 0), delegate (byte val) { custom.lose_condition = val == 1; }, GetEnableDisable(), scroll, parent, ref y, Localization.GetInfo("lose_condition"));
		}

		void GetEconomy(ScrollSettings scroll, ControlCollection parent, ref int y)
		{
			GetItem(Localization.GetCompany("economy"), () => custom.economy, delegate (byte val) { custom.economy = val; }, GetEasyDefaultHard(), scroll, parent, ref y, Localization.GetInfo("set_economy"));
		}

		/// <summary>
		/// Entry 0 is the whole world, and entry i + 1 is MainData.Regions[i]. The getter adds 1
		/// and the setter subtracts 1, so the world is stored as region −1. For example, choosing
		/// the third entry stores region 1.
		/// </summary>
		void GetRegion(ScrollSettings scroll, ControlCollection parent, ref int y)
		{
			string[] regions = new string[MainData.Regions.Length + 1];
			regions[0] = Localization.GetEntities("region_world");
			for (int i = 0; i < MainData.Regions.Length; i++)
				regions[i + 1] = MainData.Regions[i].Translated_name;
			GetItem(Localization.GetEntities("world_region"), () => custom.region + 1, delegate (int val) { custom.region = val - 1; }, regions, scroll, parent, ref y, Localization.GetInfo("set_region"));
		}

		void GetSeed(ScrollSettings scroll, ControlCollection parent, ref int y)
		{
			GetItem(Localization.GetGeneral("seed"), () => seed, delegate (string val) { seed = val; }, scroll, parent, ref y, Localization.GetInfo("set_seed"));
		}

		/// <summary>
		/// Discover always counts as region −1, whatever custom.region holds. In the other modes
		/// the stored region is returned.
		/// </summary>
		int GetRegion()
		{
			if (custom.game_mode == GameMode.Discover)
				return -1;
			return custom.region;
		}

		/// <summary>
		/// The slider's maximum is 100, or the chosen region's AI_limit if that is smaller.
		/// custom.ai_count is clamped to it first: the default 30 becomes 20 under a limit of 20.
		/// The row's OnUpdate watches for a region change and then builds a replacement row at the
		/// same y (the saved _y) with a new maximum.
		/// </summary>
		void GetAICount(ScrollSettings scroll, ControlCollection parent, ref int y)
		{
			int _y = y;
			int _last_region = GetRegion();

			int max_items = 100;
			if(_last_region >= 0)
			{
				var region = MainData.Regions[_last_region];
				if (region.AI_limit < max_items)
					max_items = region.AI_limit;
			}
			if(custom.ai_count > max_items)
				custom.ai_count = (ushort)max_items;

			GetItem(Localization.GetCompany("competition_amount"), 0, max_items, () => custom.ai_count, delegate (int val) { custom.ai_count = (ushort)val; }, scroll, parent, ref y, Localization.GetInfo("set_competition_amount"));
			// GetItem transferred the row grid to parent last, so the last item in parent is this
			// row.
			var _temp = parent[parent.Count - 1];
			_temp.OnUpdate += () =>
			{
				if (_last_region == GetRegion())
					return;
				GetAICount(scroll, parent, ref _y);

				//!!!Change order of control to make animation work!!!
				int _index = parent.Find(_temp);
				// The new row, added at the end, takes the old row's place in the list, and the
				// old row moves to the end, where it closes with its animation. Clearing its
				// OnUpdate stops it from responding to region changes again while it closes.
				parent.Items[_index] = parent[parent.Count-1];
				parent.Items[parent.Count - 1] = _temp;
				_temp.CloseWithAnimation(true);
				_temp.OnUpdate.Clear();
			};
		}

		void GetAIDifficulty(ScrollSettings scroll, ControlCollection parent, ref int y)
		{
			GetItem(Localization.GetCompany("competition_difficulty"), () => custom.ai_difficulty, delegate (byte val) { custom.ai_difficulty = val; }, GetLowDefaultHigh(), scroll, parent, ref y, Localization.GetInfo("set_competition_difficulty"));
		}

		void GetCountry(ScrollSettings scroll, ControlCollection parent, ref int y)
		{
			GetItem(Localization.GetCity("country"), GetCountries, scroll, parent, ref y, Localization.GetInfo("set_country"));
		}

		static ItemCount<string>[] countries = null;
		/// <summary>
		/// The country list is read once and kept in the static field for later screens. Each
		/// country record holds a name collection, a vector, a string, and, from the stream version
		/// in the check onward, a bool; only the name is used. Then comes a city count. Each City
		/// is built and dropped just to move past its data, and only the translated name and the
		/// count are kept.
		/// </summary>
		void LoadCountries()
		{
			if (countries != null)
				return;

			var stream = GameScene.GetCountriesStream(engine);
			var stream_version = (PriraVio.Utility.Version)stream;
			countries = new ItemCount<string>[(int)stream];
			for (byte i = 0; i < countries.Length; i++)
			{
				NameCollection name = new(stream_version, stream, "c_");

				_ = (DVector)stream;
				_ = (string)stream;

				if (stream_version >= new PriraVio.Utility.Version(0, 1, 6))
					_ = (bool)stream;

				int count = (int)stream;
				for (int c = 0; c < count; c++)
					new City(i, name.Original, stream_version, stream, null);

				countries[i] = new(name.GetTranslation(Localization.Language), count);
			}
		}

		/// <summary>
		/// Lists only countries with at least 3 cities. Each id is the array index plus 1, and the
		/// label is the name followed by the city count; for example, countries[4] with 12 cities
		/// gets id 5. Id 0 is the random-start entry. It is added after Sort at position 0, so it
		/// stays first whatever the sort does.
		/// </summary>
		DropdownSettings GetCountries()
		{
			GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
			for(int i = 0; i < countries.Length; i++)
				if(countries[i].count >= 3)
					items.Add(new SimpleDropdownItem(i + 1, countries[i].Item + " <!cicon_city>" + countries[i].count.CleanNumber()));
			var settings = new DropdownSettings(() => custom.country, items, delegate (SimpleDropdownItem item) { custom.country = (byte)item.Id; });
			settings.search = true;
			settings.type = 1;
			settings.Sort();
			items.Add(new SimpleDropdownItem(0, Localization.GetCompany("random_start")), 0);
			return settings;
		}

		/// <summary>
		/// Toggle for one vehicle bit flag in custom.vehicles. Each frame it shows the green
		/// sprites when the bit is set and the close sprites when it is not.
		/// </summary>
		Button GetButton(string name, string tooltip, ISpriteUI icon, byte flag, Grid grid, ScrollSettings scroll)
		{
			var _button = ButtonPresets.IconGreen(ContentRectangle.Stretched, icon, engine);
			_button.Control.global_multi_texture_offset = true;
			var control = _button.Control.Content as ControlCollection;
			var _hover = control[0] as Panel;

			_button.Control.OnUpdate += () =>
			{
				if ((custom.vehicles & flag) > 0)
				{
					_button.Control.Graphics = MainData.Panel_button_green;
					_hover.Graphics = MainData.Panel_button_green_hover;
				}
				else
				{
					_button.Control.Graphics = MainData.Panel_button_close;
					_hover.Graphics = MainData.Panel_button_close_hover;
				}
			};

			_button.Control.OnButtonPress += () =>
			{
				// When flag equals vehicles, this is the only type turned on, so the press is
				// refused with the error sound. That keeps at least one type enabled. Otherwise
				// the XOR flips this bit only: with vehicles 3, pressing road (1) leaves 2.
				if(flag == custom.vehicles)
				{
					MainData.Sound_error.Play(1);
					return;
				}
				custom.vehicles ^= flag;
			};

			_button.Control.OnMouseStillTime += () =>
			{
				var _tooltip = TooltipPreset.Get(name, engine);
				_tooltip.AddDescription(tooltip);
				_tooltip.AddToControlLeft(grid);
			};

			ButtonPresets.AddHighlight(grid, () => _button.Control.Ui != null && _button.Control.Ui.Mouse.Control == _button.Control);

			_button.Control.OnMouseEnter += () => scroll.focus(grid);

			return _button.Control;
		}

		/// <summary>
		/// Road, train, air and sea use the flags 1, 2, 4 and 8 and form a horizontal ring. Only
		/// road goes into nav; SetupNavigation copies its vertical links to the others through the
		/// ring.
		/// </summary>
		void GetVehicles(ScrollSettings scroll, ControlCollection parent, ref int y)
		{
			var item = GetItem(Localization.GetInfrastructure("vehicle_types"), parent, ref y, Localization.GetInfo("set_vehicle_types"));

			var icons = new Grid(ContentRectangle.Stretched, 4, 1, SizeType.Weight);
			item.Transfer(icons, 1, 0);

			var road = GetButton(Localization.GetInfrastructure("vehicle_types"), Localization.GetInfo("set_vehicle_types"), MainData.Icon_road_vehicle, 1, item, scroll);
			icons.Transfer(road, 0, 0);
			var train = GetButton(Localization.GetInfrastructure("vehicle_types"), Localization.GetInfo("set_vehicle_types"), MainData.Icon_train, 2, item, scroll);
			icons.Transfer(train, 1, 0);
			var air = GetButton(Localization.GetInfrastructure("vehicle_types"), Localization.GetInfo("set_vehicle_types"), MainData.Icon_plane, 4, item, scroll);
			icons.Transfer(air, 2, 0);
			var sea = GetButton(Localization.GetInfrastructure("vehicle_types"), Localization.GetInfo("set_vehicle_types"), MainData.Icon_ship, 8, item, scroll);
			icons.Transfer(sea, 3, 0);

			road.Links = NavigationLinks.GetHorizontal(sea, train);
			train.Links = NavigationLinks.GetHorizontal(road, air);
			air.Links = NavigationLinks.GetHorizontal(train, sea);
			sea.Links = NavigationLinks.GetHorizontal(air, road);
			nav.Add(road);
		}

		/// <summary>
		/// The order of each option array sets the stored byte, because GetItem uses the position
		/// as the id. Here low is 0, default is 1 and high is 2.
		/// </summary>
		static string[] GetLowDefaultHigh()
		{
			return new string[] { Localization.GetMainMenu("low"), Localization.GetGeneral("default"), Localization.GetMainMenu("high") };
		}

		static string[] GetSmallDefaultBig()
		{
			return new string[] { Localization.GetGeneral("small"), Localization.GetGeneral("default"), Localization.GetGeneral("big") };
		}

		static string[] GetEnableDisable()
		{
			return new string[] { Localization.GetGeneral("disable"), Localization.GetGeneral("enable") };
		}

		static string[] GetOffDefaultBig()
		{
			return new string[] { Localization.GetMainMenu("off"), Localization.GetGeneral("default"), Localization.GetGeneral("big") };
		}

		static string[] GetBuffs()
		{
			return new string[] { Localization.GetGeneral("disable"), Localization.GetCompany("randomize"), Localization.GetCompany("all_buffs") };
		}

		static string[] GetEasyDefaultHard()
		{
			return new string[] { Localization.GetGeneral("easy"), Localization.GetGeneral("default"), Localization.GetGeneral("hard") };
		}
	}
}
