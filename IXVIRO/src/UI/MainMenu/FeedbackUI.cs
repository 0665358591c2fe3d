/*
 * Builds and runs a main-menu screen where the player picks a feedback category, types a message,
 * optionally picks a language or attaches a save, and sends it over the game's connection. The
 * constructor lays out the fixed top part and records the vertical offset and control count where
 * the variable part starts. Populate then builds that part, and runs again whenever the category
 * changes: it closes every control past the recorded count and rebuilds the rows. The draft text
 * lives in UIHistory under "feedback", so it survives these rebuilds. SendFeedback packs the
 * chosen fields into one message in a fixed order.
 */
using IXVIRO.Data;
using IXVIRO.GameWorld;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using PriraVio.Utility;
using Microsoft.Xna.Framework;
using Keys = Microsoft.Xna.Framework.Input.Keys;
namespace IXVIRO.UI.MainMenu;

public class FeedbackUI
{
	//Data
	private GameEngine engine;
	/// <summary>
	/// Root collection handed to MainMenuBack; every control of the screen is transferred into it,
	/// and its OnUpdate drives Update.
	/// </summary>
	private ControlCollection main_control;
	/// <summary>
	/// Input box from the latest AddTextBlock call; replaced on each Populate and read by
	/// SendFeedback and by the submit button's enabled check.
	/// </summary>
	private TextBlock text_block;
	/// <summary>
	/// Navigation order for SetupNavigation, cleared and refilled by each Populate: category
	/// dropdown, text box, the language or save-file dropdown if shown, then submit.
	/// </summary>
	private GrowArray<IControl> nav;
	/// <summary>
	/// Vertical offset just below the fixed header rows, where Populate restarts its layout.
	/// </summary>
	private int y_content;

	//Values
	private int content;
	/// <summary>
	/// Category id from the dropdown, 0 to 5; id 5 is the mods entry.
	/// </summary>
	private int category=0;
	/// <summary>
	/// Starts as the current UI language; it is only sent when category is 3.
	/// </summary>
	private string language;
	/// <summary>
	/// Keeps its value across Populate calls; it is not reset when the save-file dropdown is
	/// rebuilt or hidden.
	/// </summary>
	private bool include_save_file;

	//Static
	public static int Width => 800;

	//Constructors
	private FeedbackUI(GameEngine engine)
	{
		StateLog.SetState("Entered Feedback", true);

		this.engine = engine;
		nav = new GrowArray<IControl>(8);
		language = Localization.Language;

		int _y = MainData.Size_button;

		// Must run first, since every later Add method transfers into main_control.
		GetMainControl();
		GetBackButton();
		AddHeader(Localization.GetMainMenu("leave_feedback"), ref _y);
		AddSeparator(ref _y);
		AddDescription(Localization.GetMainMenu("leave_feedback_info"), ref _y);
		AddSeparator(ref _y);

		y_content = _y;

		// Controls at this index and above belong to the variable section that Populate closes and
		// rebuilds.
		content = main_control.Count;
		Populate();
	}

	//Open
	public static void Open(GameEngine engine)
	{
		MainMenuBack.Open(engine);
		// No field holds the new instance; it stays reachable through the delegates its controls
		// hold.
		MainMenuBack.Show(new FeedbackUI(engine).main_control);
	}
	private void Populate()
	{
		int _y = y_content;
		nav.Clear();

		// Walks from the end down to the recorded count, closing each control of the previous
		// variable section with its close animation.
		for (int i = main_control.Count - 1; i >= content; i--)
		{
			main_control[i].CloseWithAnimation(true);
		}

		AddCategoryButton(ref _y);

		// Each known category gets its own explanatory text; any other value adds no description
		// row.
		if (category == 0)
		{
			AddDescription(Localization.GetMainMenu("feedback_bug_info"), ref _y);
		}
		else if (category == 1)
		{
			AddDescription(Localization.GetMainMenu("feedback_balancing_info"), ref _y);
		}
		else if (category == 2)
		{
			AddDescription(Localization.GetMainMenu("feedback_suggestion_info"), ref _y);
		}
		else if (category == 3)
		{
			AddDescription(Localization.GetMainMenu("feedback_loc_info"), ref _y);
		}
		else if (category == 4)
		{
			AddDescription(Localization.GetMainMenu("feedback_other_info"), ref _y);
		}
		else if (category == 5)
		{
			AddDescription(Localization.GetMainMenu("feedback_modding_info"), ref _y);
		}

		AddTextBlock(Localization.GetMainMenu("type_here"), ref _y);

		// The localization category shows a language picker instead of the save-file option, which
		// appears only when CanIncludeSaveFile allows it.
		if (category == 3)
		{
			AddLocButton(ref _y);
		}
		else if (CanIncludeSaveFile())
		{
			AddSaveFileButton(ref _y);
		}

		AddSendButton(ref _y);
		// Runs after every row is added, so nav holds the full set of controls for this layout.
		NewGameUI.SetupNavigation(nav);
	}
	private bool CanIncludeSaveFile()
	{
		// True while a GameScene is the main scene and its session has at least one company.
		if (engine.Main_scene is GameScene scene && scene.Session.Companies.Count > 0)
		{
			//In a Game
			return true;
		}

		string path = WorldSaving.GetAutoSavePath() + "Crash.save";
		if(File.Exists(path))
		{
			//Crash has happened recently
			DateTime date = File.GetLastWriteTime(path);
			// TimeSpan.Days counts whole days, so a crash file written 2 days 23 hours ago gives 2
			// and qualifies, while one written exactly 3 days ago does not.
			if (DateTime.Now.Subtract(date).Days < 3)
			{
				return true;
			}
		}

		return false;
	}

	//Send feedback
	private void SendFeedback()
	{
		try
		{
			// Layout: tag "fed", category as a byte, trimmed text, language, the include flag,
			// then, if set, an int length followed by that many save bytes.
			SavingStream _message = new SavingStream(16);
			_message += "fed";
			_message += (byte)category;
			_message += text_block.Text.Trim();
			// The picked language only matters for localization feedback; other categories report
			// the current UI language.
			_message += (category == 3 ? language : Localization.Language);
			_message += include_save_file;

			if(include_save_file)
			{
				//Saving current game
				string path = WorldSaving.GetAutoSavePath() + "Crash.save";
				// A running game wins over the crash file; unlike CanIncludeSaveFile, the crash
				// file's age is not checked here.
				if(engine.Main_scene is GameScene scene && scene.Session.Companies.Count > 0)
				{
					byte[] data = WorldSaving.GetSave(scene);
					_message += data.Length;
					_message.AddBytes(data);
				}
				else if (File.Exists(path))
				{
					byte[] data = File.ReadAllBytes(path);
					_message += data.Length;
					_message.AddBytes(data);
				}
				else
				{
					// A zero length keeps the layout readable when the flag is set but no save
					// exists.
					_message += 0;
				}
			}

			// Drops the native overlay text box, if any, before a dialog covers the screen.
			engine.Window_control.RemoveTextBox();

			// When offline nothing is sent, the draft stays in UIHistory, and the dialog's
			// callback returns to the main menu.
			if (!Main.Connection.Connected)
			{
				ConfirmUI.Get(Localization.GetMainMenu("no_connection"),
					null, null, () => 
					{
						MainMenuUI.Open(engine);
					}
					, engine);

				return;
			}
			Main.Connection.SendData(_message.GetBytes());
			ConfirmUI.Get(Localization.GetMainMenu("feedback_thanks"),
				null, null, () =>
				{
					MainMenuUI.Open(engine);
				}
				, engine);

			// Clears the stored draft only after a send, so the next visit starts empty.
			UIHistory.Add("feedback", "");
		}
		catch
		{

		}
	}

	//Update
	private void Update()
	{
		// While the root is detached or closing, the mouse is hidden and input is ignored.
		if(main_control.Ui == null || main_control.Closing)
		{
			main_control.Mouse_visible = false;
			return;
		}
		if(Main.BlockInput())
		{
			return;
		}

		// The back hotkey leaves the screen the same way the back button does.
		if(Hotkeys.BackPressed())
		{
			//Go to Main Menu
			MainMenuUI.Open(engine);
		}
	}

	//Controls
	private void GetMainControl()
	{
		main_control = new ControlCollection(ContentRectangle.Stretched);
		main_control.Zoom_local = Main.Settings.ui_zoom;
		main_control.Opacity = 0;
		main_control.OnUpdate += Update;
		// The root starts at opacity 0 and fades in over 0.1 seconds; closing fades it out again.
		main_control.SetAnimation(AnimationPresets.Opacity(1, 0.1f));
		main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.1f));

		Image shadow = new Image(ContentRectangle.Stretched, MainData.Panel_settings_shadow);
		shadow.Zoom_local = 10;
		main_control.Transfer(shadow);

		// The backdrop is Width plus one content margin on each side, centred on screen.
		Image back = new Image(new ContentRectangle(0, 0, Width + MainData.Margin_content * 2, 0, 1), MainData.Panel_load_back);
		back.horizontal_alignment = HorizontalAlignment.Center;
		back.vertical_alignment = VerticalAlignment.Center;
		main_control.Transfer(back);
	}
	private void GetBackButton()
	{
		Button button = ButtonPresets.GetSettings(new ContentRectangle(0, 0, Width / 2, MainData.Size_button * 2), engine, out var collection);
		button.horizontal_alignment = HorizontalAlignment.Center;
		button.vertical_alignment = VerticalAlignment.Bottom;
		button.Margin_local = new FloatSpace(MainData.Size_button);
		// The button icon follows the gamepad key bound to Back.
		var icon = engine.Data.GetSprite(Hotkeys.GetSteamDeckIcon(engine.Keys.GetGamepadKey((int)GameKeys.Back)));
		SettingsUI.SetUpBottomButton(collection, "go_back", icon, engine);
		main_control.Transfer(button);

		button.OnButtonPress += () =>
		{
			//Go Back
			MainMenuUI.Open(engine);
		};
	}
	private void AddHeader(string name, ref int y, float zoom = 0.7f)
	{
		ControlContainer content = new ControlContainer(new ContentRectangle(0, y, Width, MainData.Size_button * 2));
		content.horizontal_alignment = HorizontalAlignment.Center;
		content.Opacity = 0;
		main_control.Transfer(content);
		// Advances y by the header container's full size, so the next row starts below it.
		y += (int)content.Size_local_total.Y;

		Label heading = LabelPresets.GetMainMenu(name, engine);
		heading.horizontal_alignment = HorizontalAlignment.Center;
		heading.Zoom_local = zoom;
		content.TransferContent(heading);

		content.SetAnimation(AnimationPresets.Opacity(1, 0.5f, Keyframe.EaseOutCubic));
		content.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
	}
	private void AddSeparator(ref int y)
	{
		Image separator = new Image(MainData.Panel_load_separator);
		separator.horizontal_alignment = HorizontalAlignment.Center;
		separator.Location_local = new Vector2(0, y);
		// Stretches the separator to Width while keeping its texture height; it fades only to half
		// opacity.
		separator.Size_local = new Vector2(Width, separator.Size_local.Y);
		separator.Opacity = 0;
		main_control.Transfer(separator);
		y += (int)separator.Size_local_total.Y;

		separator.SetAnimation(AnimationPresets.Opacity(0.5f, 0.5f, Keyframe.EaseOutCubic));
		separator.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
	}
	private void AddDescription(string text, ref int y)
	{
		ControlContainer container = new ControlContainer(new ContentRectangle(0, y, Width, MainData.Size_button * 2));
		container.horizontal_alignment = HorizontalAlignment.Center;
		container.Opacity = 0;
		main_control.Transfer(container);

		LongText description = LabelPresets.GetText(text, engine, Width - MainData.Margin_content * 2);
		description.horizontal_alignment = HorizontalAlignment.Center;
		container.TransferContent(description);

		container.SetAnimation(AnimationPresets.Opacity(1, 0.5f, Keyframe.EaseOutCubic));
		container.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

		// The container is resized after the text is measured: text height plus two button
		// heights. Only then is y advanced, so the next row clears the whole text.
		container.Size_local = new Vector2(Width, description.GetSizeText.Y + MainData.Size_button * 2);
		y += (int)container.Size_local_total.Y;
	}
	private void AddDropdownButton(string name, Func<DropdownSettings> get, ref int y)
	{
		ControlCollection collection = new ControlCollection(new ContentRectangle(0, y, Width, MainData.Size_button));
		collection.horizontal_alignment = HorizontalAlignment.Center;
		collection.Margin_local = new FloatSpace(0, MainData.Size_button, 0, MainData.Margin_content);
		main_control.Transfer(collection);
		collection.SetAnimation(AnimationPresets.Opacity(1, 0.5f, Keyframe.EaseOutCubic));
		collection.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

		Label heading_bold = LabelPresets.GetBold(name, engine);
		heading_bold.Margin_local = new FloatSpace(MainData.Margin_content);
		collection.Transfer(heading_bold);
		collection.SetAnimation(AnimationPresets.Opacity(1, 0.5f, Keyframe.EaseOutCubic));
		collection.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

		Button button = ButtonPresets.DropdownSettings(ContentRectangle.Stretched, get, engine);
		// The dropdown fills the row to the right of the label: its left margin is the label's
		// text width plus two button sizes.
		button.Margin_local = new FloatSpace(heading_bold.GetSizeText.X + MainData.Size_button * 2, 0, MainData.Margin_content, 0);
		collection.Transfer(button);
		// Only the dropdown button joins navigation; the label does not.
		nav.Add(button);

		y += (int)collection.Size_local_total.Y;
	}
	private void AddSaveFileButton(ref int y)
	{
		AddDropdownButton(Localization.GetMainMenu("include_save_file"), GetSaveFileSettings, ref y);
	}
	private DropdownSettings GetSaveFileSettings()
	{
		GrowArray<SimpleDropdownItem> list = new GrowArray<SimpleDropdownItem>(8);
		list.Add(new SimpleDropdownItem(0, Localization.GetMainMenu("no"), false));
		list.Add(new SimpleDropdownItem(1, Localization.GetMainMenu("yes"), false));

		// Maps the flag to item id 1 or 0 for the current selection; choosing an item sets the
		// flag back.
		return new DropdownSettings(() => include_save_file ? 1 : 0, list, OnSaveFileSelect)
		{
			type = 1
		};
	}
	private void OnSaveFileSelect(SimpleDropdownItem item)
	{
		include_save_file = item.Id != 0;
	}
	private void AddLocButton(ref int y)
	{
		AddDropdownButton(Localization.GetMainMenu("language"), GetLocSettings, ref y);
	}
	private DropdownSettings GetLocSettings()
	{
		GrowArray<SimpleDropdownItem> list = new GrowArray<SimpleDropdownItem>(8);
		// Each item's id is its index in UserSettings.Languages, which lets OnLocSelect index
		// straight back into that array.
		for(int i=0; i<UserSettings.Languages.Length; i++)
		{
			list.Add(new SimpleDropdownItem(i, Localization.GetLanguages(UserSettings.Languages[i]), false));
		}
		return new DropdownSettings(GetLanguage, list, (item) =>
		{
			OnLocSelect(item);
		})
		{
			type = 1
		};
	}
	private int GetLanguage()
	{
		for (int i = 0; i < UserSettings.Languages.Length; i++)
		{
			if (UserSettings.Languages[i] == language)
			{
				return i;
			}
		}
		// A language missing from the list shows the first entry as selected, while the field
		// itself is left unchanged.
		return 0;
	}
	private void OnLocSelect(SimpleDropdownItem item)
	{
		language = UserSettings.Languages[item.Id];
	}
	private void AddCategoryButton(ref int y)
	{
		AddDropdownButton(Localization.GetGeneral("category"), GetCategorySettings, ref y);
	}
	private DropdownSettings GetCategorySettings()
	{
		GrowArray<SimpleDropdownItem> list = new GrowArray<SimpleDropdownItem>(8);
		list.Add(new SimpleDropdownItem(0, Localization.GetMainMenu("feedback_bug"), false));
		list.Add(new SimpleDropdownItem(1, Localization.GetMainMenu("feedback_balancing"), false));
		list.Add(new SimpleDropdownItem(2, Localization.GetMainMenu("feedback_suggestion"), false));
		list.Add(new SimpleDropdownItem(3, Localization.GetMainMenu("feedback_loc"), false));
		// The display order differs from the ids: mods (id 5) comes before other (id 4). Handlers
		// use item.Id, not the position.
		list.Add(new SimpleDropdownItem(5, Localization.GetSteam("mods"), false));
		list.Add(new SimpleDropdownItem(4, Localization.GetMainMenu("feedback_other"), false));
		return new DropdownSettings(() => category, list, OnCategorySelect)
		{
			type = 1
		};
	}
	private void OnCategorySelect(SimpleDropdownItem item)
	{
		category = item.Id;
		// Any category choice rebuilds the whole variable section, including the text box, which
		// reloads the draft from UIHistory.
		Populate();
	}
	private void AddTextBlock(string temp, ref int y)
	{
		// Height is the screen height in UI units minus 930 for the other rows. For example, a
		// 1080-unit-tall UI at zoom 1 gives a 150-unit box.
		float height = engine.UI.controls.Size_local.Y / Main.Settings.ui_zoom - 930;

		Panel panel = new Panel(new ContentRectangle(0, y, Width - MainData.Margin_content * 2, height), MainData.Panel_settings_back);
		panel.horizontal_alignment = HorizontalAlignment.Center;
		panel.use_multi_texture = true;
		main_control.Transfer(panel);

		ControlCollection _collection = new ControlCollection(ContentRectangle.Stretched);
		panel.TransferContent(_collection);
		LongText _bold = LabelPresets.GetText(temp, engine, Width - MainData.Margin_content * 4);
		_bold.vertical_alignment = VerticalAlignment.Top;
		_bold.Margin_local = new FloatSpace(MainData.Margin_content);
		_bold.Font = MainData.Font_bold.Get(engine);
		_bold.Opacity = 0.5f;
		_collection.Transfer(_bold);

		// Seeded from the stored draft, so text survives rebuilds and reopening the screen.
		text_block = TextBlockPresets.Get(UIHistory.Get("feedback", ""), engine, false);
		text_block.horizontal_alignment = HorizontalAlignment.Left;
		text_block.vertical_alignment = VerticalAlignment.Top;
		text_block.character_limit = 3000;
		text_block.multi_line = Width - MainData.Margin_content * 4;
		text_block.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content, 1000, MainData.Margin_content);
		nav.Add(text_block);

		text_block.OnFirstUpdate+= () =>
		{
			// The native overlay box is used only for languages where LanguageMoreCharacters is
			// true; others type straight into the in-game box.
			if(!Localization.LanguageMoreCharacters())
			{
				return;
			}
			ContentSize pos = _collection.GetRectangleGlobal().global;
			// Places the overlay over the collection's on-screen rectangle, with a font size of 12
			// scaled by the zoom.
			engine.Window_control.AddTextBox((int)pos.x, (int)pos.y, (int)pos.width, (int)pos.height,
				text_block.Text, pos.zoom * 12, true, true);
		};
		text_block.OnUpdate += () =>
		{
			if (engine.Window_control.HasTextBox())
			{
				// While the overlay exists, the in-game box stays unselected so keys reach only
				// the overlay; its text is copied in each frame, and a null result keeps the old
				// text.
				text_block.Unselect();
			}
			text_block.Text = engine.Window_control.GetText() ?? text_block.Text;
		};
		text_block.OnClose += () =>
		{
			// Closing removes the overlay and keeps its final text, or the old text if none is
			// returned.
			text_block.Text = engine.Window_control.RemoveTextBox() ?? text_block.Text;
		};

		ScrollSettings _setting = ContentPreset.GetScrollSettings();
		IControl _scroll = ScrollPreset.GetVertical(ContentRectangle.Stretched, text_block, _setting);
		_collection.Transfer(_scroll);

		y += (int)panel.Size_local_total.Y;

		_collection.OnUpdate += () =>
		{
			// The placeholder is shown at half opacity only while the trimmed text is empty.
			_bold.Opacity = text_block.Text.Trim() == "" ? 0.5f : 0;

			text_block.CalculateSize();
			_scroll.dirty_size = true;
			// The bottom margin is at least one content margin and grows so the text box always
			// fills the scroll area's height.
			text_block.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content, 1000, Math.Max(
				MainData.Margin_content, _scroll.Size_local.Y - text_block.Size_local.Y - MainData.Margin_content));

			//Scroll to cursor
			if (!text_block.Selected ||
				(!engine.Keys.GetKey(Keys.Down, KeyState.Holding) &&
				!engine.Keys.GetKey(Keys.Up, KeyState.Holding) &&
				!engine.Keys.GetKey(Keys.Right, KeyState.Holding) &&
				!engine.Keys.GetKey(Keys.Left, KeyState.Holding) &&
				!engine.Keys.GetKey(Keys.Home, KeyState.Holding) &&
				!engine.Keys.GetKey(Keys.End, KeyState.Holding)))
			{
				return;
			}
			text_block.CalculateSize();
			ContentSize size = text_block.GetRectangleGlobal().global;
			// Cursor offset from the top of the text box, in local units, by removing the global
			// position and top margin and dividing by zoom.
			float y = (text_block.Letter_pos.Y - size.Location.Y - size.margin.top) / text_block.Zoom;

			// Location is zero or negative as the text scrolls; when the cursor sits above the
			// visible top, the text moves so the cursor line is at the top.
			if (text_block.Location_local.Y < -y)
			{
				//Scroll Up
				text_block.Location_local = new Vector2(0, -y);
			}
			else if (_scroll.Size_local.Y < y)
			{
				// Otherwise the text shifts so the cursor sits 100 units above the bottom. For
				// example, a scroll height of 300 and y of 450 give a location of -250, which
				// shows the cursor at 200.
				text_block.Location_local = new Vector2(0, _scroll.Size_local.Y - y - 100);
			}
			_scroll.dirty_size = true;
		};

		text_block.OnTextChange += () =>
		{
			// Every edit is stored at once, so a rebuild or the back button loses nothing.
			UIHistory.Add("feedback", text_block.Text);
		};
	}
	private void AddSendButton(ref int y)
	{
		// Adds half a button of space above the submit button.
		y += (MainData.Size_button / 2);
		Button _start = ButtonPresets.TextGreen(new ContentRectangle(0, y, Width / 2, MainData.Size_button * 2), Localization.GetMainMenu("submit"), engine).Control;
		_start.horizontal_alignment = HorizontalAlignment.Center;
		_start.Margin_local = new FloatSpace(MainData.Size_button / 2);
		_start.Opacity = 0;
		main_control.Transfer(_start);
		nav.Add(_start);
		_start.OnButtonPress += SendFeedback;
		_start.OnUpdate += () =>
		{
			// Checked every frame: submitting is possible only when the trimmed text is not empty.
			_start.Enabled = text_block.Text.Trim() != "";
		};

		_start.SetAnimation(AnimationPresets.Opacity(1, 0.5f, Keyframe.EaseOutCubic));
		_start.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
	}
}
