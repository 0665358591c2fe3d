/*
 * Builds the main-menu screen for both loading and saving games, chosen by the constructor's load
 * flag. It lists folders and valid save files under the user's Saves directory, plus a separate
 * autosave folder when loading. The constructor restores the last folder and sort order, builds
 * the control tree, then fills the list. Navigation, sorting, deletion and folder creation all
 * rebuild the list through PopulateItems, which resets the selection. The `selected` path is
 * shared by the bottom buttons, the hotkeys in Update, the row highlights and the info panel, and
 * each file action is confirmed through ConfirmUI before touching disk or the game scene.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using JALVOTRO;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using System.Diagnostics;
using System.IO;
using KeyState = JALVOTRO.Utility.KeyState;

namespace IXVIRO.UI.MainMenu;

public class LoadSaveUI
{

	/// <summary>
	/// Current list ordering; restored from UIHistory "save_sort" in the constructor and written
	/// back in SetSort.
	/// </summary>
	private LoadSaveUI.FileSort sort;

	/// <summary>
	/// True for the load screen, false for the save screen; it picks the populate routine, the
	/// apply button's action and the title text.
	/// </summary>
	private bool load;

	private GameEngine engine;

	private ControlCollection main_control;

	private ControlCollection items;

	/// <summary>
	/// Absolute Saves root, always ending in a directory separator so the relative sub_directory
	/// can be appended directly.
	/// </summary>
	private string directory;

	/// <summary>
	/// Path relative to `directory`, either "" for the root or ending in a separator, for example
	/// "A/B/"; NavigateBack and GetGoBackButton depend on that trailing separator.
	/// </summary>
	private string sub_directory;

	/// <summary>
	/// Full path of the chosen save file, or null when nothing is chosen; the accept, delete and
	/// apply controls are only enabled while it is non-null.
	/// </summary>
	private string? selected;

	/// <summary>
	/// Container for the selected save's details; Unselect and UpdateInfo clear it, so it must
	/// exist before PopulateItems first runs.
	/// </summary>
	private Grid info_grid;

	/// <summary>
	/// One tuple per listed save: its row control, its display name used for name sorting, and its
	/// parsed file info.
	/// </summary>
	private GrowArray<Tuple<IControl, string, SaveFileInfo>> items_saves;

	/// <summary>
	/// One tuple per listed folder; the info slot is null, which makes NameSmaller sort folders by
	/// name under every sort mode.
	/// </summary>
	private GrowArray<Tuple<IControl, string, SaveFileInfo>> items_folders;

	/// <summary>
	/// The sort dropdown, which always heads the wrap-around vertical navigation chain built in
	/// SortItems.
	/// </summary>
	private IControl? n_sort;

	/// <summary>
	/// Back-to-parent row, only present below the root; reset to null on every repopulate.
	/// </summary>
	private IControl? n_back;

	/// <summary>
	/// "Create new" button, only present on the save screen; its presence tells SortItems which
	/// control gets the starting weight.
	/// </summary>
	private IControl? n_new;

	/// <summary>
	/// Callback taken from the scroll settings in GetContent and invoked with each row the pointer
	/// or navigation enters.
	/// </summary>
	private Action<IControl> focus;

	/// <summary>
	/// Construction order matters: GetBack builds items and info_grid, both of which PopulateItems
	/// uses, so it must run before PopulateItems.
	/// </summary>
	private LoadSaveUI(GameEngine engine, bool load)
	{
		if (load)
		{
			StateLog.SetState("Entered Load", true);
		}
		else
		{
			StateLog.SetState("Entered Save", true);
		}
		// Defaults to 1, which is FileSort.Date, when no history value is stored.
		sort = (LoadSaveUI.FileSort)UIHistory.Get<int>("save_sort", 1);
		this.engine = engine;
		this.load = load;
		items_saves = new GrowArray<Tuple<IControl, string, SaveFileInfo>>(8);
		items_folders = new GrowArray<Tuple<IControl, string, SaveFileInfo>>(8);
		directory = Main.GetUserDataPath() + "Saves" + Path.DirectorySeparatorChar;
		if (!Directory.Exists(directory))
		{
			Directory.CreateDirectory(directory);
		}
		// The folder of the most recently saved or loaded file wins over the remembered browsing
		// folder; stripping the root prefix turns for example "<root>A" into "A".
		if (WorldSaving.Last_file != null)
		{
			sub_directory = Path.GetDirectoryName(WorldSaving.Last_file)!.Replace(directory, "");
		}
		else
		{
			sub_directory = UIHistory.Get<string>("save_directory", "").Replace(directory, "");
		}
		// Falls back to the root when the restored folder no longer exists; otherwise a separator
		// is appended so "A" becomes "A/", matching the form NavigateTo produces.
		if (!Directory.Exists(directory + sub_directory))
		{
			sub_directory = "";
		}
		else if (sub_directory != "" && !sub_directory.EndsWith(Path.DirectorySeparatorChar))
		{
			sub_directory = sub_directory + Path.DirectorySeparatorChar;
		}
		GetMainControl();
		GetBack();
		PopulateItems();
	}

	/// <summary>
	/// Opens the shared main-menu backdrop and shows a fresh load screen inside it.
	/// </summary>
	public static void OpenLoad(GameEngine engine)
	{
		MainMenuBack.Open(engine);
		MainMenuBack.Show(new LoadSaveUI(engine, true).main_control);
	}

	/// <summary>
	/// Same as OpenLoad but with load set to false, giving the save screen.
	/// </summary>
	public static void OpenSave(GameEngine engine)
	{
		MainMenuBack.Open(engine);
		MainMenuBack.Show(new LoadSaveUI(engine, false).main_control);
	}

	/// <summary>
	/// Per-frame handler attached in GetMainControl. Checks run in priority order: a missing or
	/// closing UI hides the mouse and stops, blocked input stops, Back leaves, Accept runs load or
	/// save only when something is selected, otherwise gamepad X or the Delete key deletes the
	/// selection.
	/// </summary>
	private void Update()
	{
		if (main_control.Ui == null || main_control.Closing)
		{
			main_control.Mouse_visible = false;
			return;
		}
		if (Main.BlockInput())
		{
			return;
		}
		if (Hotkeys.BackPressed())
		{
			GoBack();
			return;
		}
		if (Hotkeys.AcceptPressed() && (load && CanLoadSelected() || !load && CanSave()))
		{
			if (load)
			{
				LoadSelected();
			}
			else
			{
				Save();
			}
		}
		else if ((Hotkeys.GamePadXPressed() || engine.Keys.GetKey(Keys.Delete, KeyState.Pressed)) && CanDeleteSelected())
		{
			DeleteSelected();
		}
	}

	/// <summary>
	/// Opens a text prompt for a folder name; SaveNameValid checks the entered text and
	/// DoSaveNewFolder receives it.
	/// </summary>
	private void SaveNewFolder()
	{
		ConfirmUI.Get(Localization.GetIO("folder_name"), "", SaveNameValid, () => { }, DoSaveNewFolder, engine, null, Localization.GetIO("folder_new"), null, null);
	}

	/// <summary>
	/// Enters the new folder right away: for example "  Run " under "A/" yields "A/Run/", and the
	/// folder is created only if it does not already exist.
	/// </summary>
	private void DoSaveNewFolder(string name)
	{
		sub_directory = sub_directory + name.Trim() + Path.DirectorySeparatorChar;
		if (!Directory.Exists(directory + sub_directory))
		{
			Directory.CreateDirectory(directory + sub_directory);
		}
		PopulateItems();
	}

	private bool CanSave()
	{
		return selected != null;
	}

	/// <summary>
	/// Prompts for a file name for a new save, with the same validation as folder names, then
	/// DoSaveNew saves under it.
	/// </summary>
	private void SaveNew()
	{
		ConfirmUI.Get(Localization.GetMainMenu("save_question"), "", SaveNameValid, () => { }, DoSaveNew, engine, null, Localization.GetMainMenu("save_game"), null, null);
	}

	/// <summary>
	/// Rejects blank or whitespace-only names and any name containing a character the platform
	/// forbids in file names; for example "a/b" fails because '/' is invalid, while " x " passes
	/// and the callers trim it.
	/// </summary>
	private bool SaveNameValid(string name)
	{
		if (name.Trim().Length == 0)
		{
			return false;
		}
		char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
		for (int i = 0; i < name.Length; i++)
		{
			for (int j = 0; j < invalidFileNameChars.Length; j++)
			{
				if (name[i] == invalidFileNameChars[j])
				{
					return false;
				}
			}
		}
		return true;
	}

	/// <summary>
	/// Builds the target path from the current folder and the trimmed name, then runs the normal
	/// save path, including the overwrite check.
	/// </summary>
	private void DoSaveNew(string name)
	{
		selected = directory + sub_directory + name.Trim();
		Save();
	}

	/// <summary>
	/// The value "/n/" in selected diverts to the naming prompt. Overwriting an existing file asks
	/// for confirmation unless it is the same file as the last save, which is written straight
	/// away.
	/// </summary>
	private void Save()
	{
		if (selected == "/n/")
		{
			SaveNew();
			return;
		}
		if (WorldSaving.Last_file != selected && File.Exists(selected))
		{
			string location = Path.GetFileNameWithoutExtension(selected);
			ConfirmUI.Get(Localization.GetMainMenu("override_question").Replace("{name}", location), Localization.GetMainMenu("overrides").Replace("{name}", location), () => { }, DoSave, engine, null, Localization.GetMainMenu("save_game"), 0L, null);
		}
		else
		{
			DoSave();
		}
	}

	/// <summary>
	/// Resets the scene's save timer, writes the world to the selected path, clears the selection
	/// and closes the menu backdrop.
	/// </summary>
	private void DoSave()
	{
		GameScene gameScene = engine.Main_scene as GameScene;
		gameScene.last_save_timer = 0f;
		WorldSaving.Save(gameScene, selected);
		selected = null;
		MainMenuBack.Close();
	}

	private bool CanLoadSelected()
	{
		return selected != null;
	}

	/// <summary>
	/// When a game scene is running and its Last_save value exceeds 60, the player confirms first
	/// and the dialog shows that value as a time; either way the load runs behind LoadFade, which
	/// calls DoLoadSelected.
	/// </summary>
	private void LoadSelected()
	{
		GameScene gameScene = engine.Main_scene as GameScene;
		if (gameScene != null && gameScene.Last_save > 60)
		{
			string location = Path.GetFileNameWithoutExtension(selected);
			ConfirmUI.Get(Localization.GetMainMenu("load_save").Replace("{name}", location), Localization.GetMainMenu("last_saved").Replace("{time}", StrConversions.GetTime(gameScene.Last_save)), () => { }, delegate
			{
				LoadFade.Open(engine, DoLoadSelected);
			}, engine, null, Localization.GetMainMenu("load_game"), 0L, null);
		}
		else
		{
			LoadFade.Open(engine, DoLoadSelected);
		}
	}

	/// <summary>
	/// Closes the menu before loading the selected file into the current main scene.
	/// </summary>
	private void DoLoadSelected()
	{
		MainMenuBack.Close();
		WorldSaving.Load(engine.Main_scene as GameScene, selected);
	}

	private bool CanDeleteSelected()
	{
		return selected != null;
	}

	/// <summary>
	/// Asks for confirmation showing the file name without its extension; only DoDeleteSelected
	/// touches the disk.
	/// </summary>
	private void DeleteSelected()
	{
		string location = Path.GetFileNameWithoutExtension(selected);
		ConfirmUI.Get(Localization.GetMainMenu("delete_save").Replace("{name}", location), null, () => { }, DoDeleteSelected, engine, null, Localization.GetGeneral("delete"), 0L, null);
	}

	/// <summary>
	/// Deletes only if the file still exists, then rebuilds the list, which also clears the
	/// selection.
	/// </summary>
	private void DoDeleteSelected()
	{
		if (File.Exists(selected))
		{
			File.Delete(selected);
		}
		PopulateItems();
	}

	/// <summary>
	/// Leaves this screen by opening the main menu in its place.
	/// </summary>
	private void GoBack()
	{
		MainMenuUI.Open(engine);
	}

	/// <summary>
	/// Creates the stretched root control at the user's UI zoom. It starts fully transparent and
	/// fades in over 0.1 with a matching fade out, saves settings when it closes, and polls Update
	/// each frame.
	/// </summary>
	private void GetMainControl()
	{
		main_control = new ControlCollection(ContentRectangle.Stretched);
		main_control.Zoom_local = Main.Settings.ui_zoom;
		main_control.OnUpdate += Update;
		main_control.Opacity = 0f;
		main_control.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.1f, null));
		main_control.SetAnimation(AnimationPresets.Opacity(1f, 0.1f, null));
		main_control.OnClose += delegate
		{
			Main.Settings.Save(engine);
		};
		// Keeps the save-preview shader in step with the UI: it copies the multiply shader's
		// transform matrix and sets scale to 1.1 divided by zoom, so zoom 2 gives 0.55.
		main_control.OnSizeChange += delegate
		{
			MainData.Shader_save.SetMatrix(MainData.Shader_multiply.Effect.Parameters["MatrixTransform"].GetValueMatrix());
			MainData.Shader_save.Effect.Parameters["scale"]?.SetValue(1f / main_control.Zoom * 1.1f);
			MainData.Shader_save.Effect.Parameters["blur"]?.SetValue(new Vector2(0.00375f, 0.015f));
		};
	}

	/// <summary>
	/// Builds the centered 800-wide panel with five rows: the title at two button heights, a
	/// separator, the scrolling list, which takes the remaining height, another separator, and a
	/// 500-pixel bottom area shared by the info grid and the bottom buttons.
	/// </summary>
	private void GetBack()
	{
		Panel panel = new Panel(new ContentRectangle(200f, 0f, 800f, 0f, 1f), MainData.Panel_load_back);
		panel.horizontal_alignment = HorizontalAlignment.Center;
		panel.vertical_alignment = VerticalAlignment.Stretch;
		main_control.Transfer(panel);
		panel.SetAnimation(AnimationPresets.Location(new Vector2(0f, 0f), 0.1f, null));
		panel.SetCloseAnimation(AnimationPresets.Location(panel.Location_local, 0.1f, null));
		Grid grid = new Grid(ContentRectangle.Stretched, 1, 5, SizeType.Weight);
		grid.Margin_local = new FloatSpace(MainData.Size_button, MainData.Margin_content, MainData.Size_button, MainData.Margin_content * 2);
		panel.TransferContent(grid);
		grid.SetRow(0, SizeType.Pixels, MainData.Size_button * 2);
		grid.SetRow(1, SizeType.Pixels, MainData.Margin_content);
		grid.SetRow(3, SizeType.Pixels, MainData.Margin_content);
		grid.SetRow(4, SizeType.Pixels, 500f);
		Label label = LabelPresets.GetMainMenu(Localization.GetMainMenu(load ? "load_game" : "save_game"), engine);
		label.horizontal_alignment = HorizontalAlignment.Center;
		label.Zoom_local = 0.7f;
		grid.Transfer(label, 0, 0, 1, 1);
		grid.Transfer(GetSeparator(), 0, 1, 1, 1);
		grid.Transfer(GetContent(), 0, 2, 1, 1);
		grid.Transfer(GetSeparator(), 0, 3, 1, 1);
		grid.Transfer(GetInfo(), 0, 4, 1, 1);
		// The bottom buttons share row 4 with the info grid; they are bottom-aligned so they sit
		// under the details.
		grid.Transfer(GetBottomButtons(), 0, 4, 1, 1);
	}

	/// <summary>
	/// Faint horizontal divider at half opacity, used above and below the list.
	/// </summary>
	private IControl GetSeparator()
	{
		return new JALVOTRO.UI.Control.Image(MainData.Panel_load_separator)
		{
			horizontal_alignment = HorizontalAlignment.Stretch,
			vertical_alignment = VerticalAlignment.Center,
			Opacity = 0.5f
		};
	}

	/// <summary>
	/// Three equal columns for back, delete and apply. Outer margins are full and inner margins are
	/// halved, so the gaps between buttons match the edge spacing.
	/// </summary>
	private IControl GetBottomButtons()
	{
		int height = SettingsUI.Height_bottom_buttons;
		Grid result = new Grid(new ContentRectangle(0f, 0f, 0f, height, 1f), 3, 1, SizeType.Weight)
		{
			horizontal_alignment = HorizontalAlignment.Stretch,
			vertical_alignment = VerticalAlignment.Bottom
		};
		Button back = ButtonPresets.GetSettings(ContentRectangle.Stretched, engine, out ControlCollection back_content, null);
		back.Margin_local = new FloatSpace(MainData.Margin_content_items, MainData.Margin_content, MainData.Margin_content_items / 2f, MainData.Margin_content);
		ISpriteUI icon = engine.Data.GetSprite(Hotkeys.GetSteamDeckIcon(engine.Keys.GetGamepadKey(21)));
		SettingsUI.SetUpBottomButton(back_content, "go_back", icon, engine, null);
		back.OnButtonPress += GoBack;
		result.Transfer(back, 0, 0, 1, 1);
		Button _revert = ButtonPresets.GetSettings(ContentRectangle.Stretched, engine, out ControlCollection delete_content, null);
		_revert.Margin_local = new FloatSpace(MainData.Margin_content_items / 2f, MainData.Margin_content, MainData.Margin_content_items / 2f, MainData.Margin_content);
		SettingsUI.SetUpBottomButton(delete_content, "delete", MainData.Icon_sd_x, engine, null);
		_revert.OnButtonPress += DeleteSelected;
		// Enabled state is re-polled every update, so the button greys out as soon as the
		// selection is cleared.
		_revert.OnUpdate += delegate
		{
			_revert.Enabled = CanDeleteSelected();
		};
		result.Transfer(_revert, 1, 0, 1, 1);
		Button _apply = ButtonPresets.GetSettings(ContentRectangle.Stretched, engine, out ControlCollection apply_content, null);
		_apply.Margin_local = new FloatSpace(MainData.Margin_content_items / 2f, MainData.Margin_content, MainData.Margin_content_items, MainData.Margin_content);
		icon = engine.Data.GetSprite(Hotkeys.GetSteamDeckIcon(engine.Keys.GetGamepadKey(20)));
		// The apply button reads "load" or "override" and calls LoadSelected or Save, each gated
		// by a per-frame check of the selection.
		SettingsUI.SetUpBottomButton(apply_content, load ? "load" : "override", icon, engine, null, main_menu: true);
		if (load)
		{
			_apply.OnButtonPress += LoadSelected;
			_apply.OnUpdate += delegate
			{
				_apply.Enabled = CanLoadSelected();
			};
		}
		else
		{
			_apply.OnButtonPress += Save;
			_apply.OnUpdate += delegate
			{
				_apply.Enabled = CanSave();
			};
		}
		result.Transfer(_apply, 2, 0, 1, 1);
		return result;
	}

	/// <summary>
	/// Builds the list area: a header row with the sort label, sort dropdown and show-folder button
	/// centered between weighted side columns, a margin row, and a vertical scroll view around
	/// `items`.
	/// </summary>
	private IControl GetContent()
	{
		Grid grid = new Grid(ContentRectangle.Stretched, 1, 3, SizeType.Weight);
		grid.Margin_local = new FloatSpace(0f, MainData.Margin_content);
		grid.SetRow(0, SizeType.Pixels, MainData.Size_button);
		grid.SetRow(1, SizeType.Pixels, MainData.Margin_content);
		Grid grid2 = new Grid(ContentRectangle.Stretched, 7, 1, SizeType.Weight);
		grid.Transfer(grid2, 0, 0, 1, 1);
		grid2.SetColumn(1, SizeType.Auto, 1f);
		grid2.SetColumn(2, SizeType.Pixels, MainData.Margin_content_items);
		grid2.SetColumn(3, SizeType.Auto, 1f);
		grid2.SetColumn(4, SizeType.Pixels, MainData.Margin_content_items);
		grid2.SetColumn(5, SizeType.Auto, 1f);
		Label label = LabelPresets.GetDefault(Localization.GetStats("sort"), engine);
		label.horizontal_alignment = HorizontalAlignment.Right;
		grid2.Transfer(label, 1, 0, 1, 1);
		Button _button = ButtonPresets.DropdownSettings(new ContentRectangle(0f, 0f, 300f, 0f, 1f), GetSortSettings, engine);
		_button.vertical_alignment = VerticalAlignment.Stretch;
		grid2.Transfer(_button, 3, 0, 1, 1);
		n_sort = _button;
		items = new ControlCollection(ContentRectangle.Zero);
		items.horizontal_alignment = HorizontalAlignment.Stretch;
		_button = ButtonPresets.IconBlack(new ContentRectangle(0f, 0f, MainData.Size_button, 0f, 1f), MainData.Icon_locate, engine).Control;
		_button.vertical_alignment = VerticalAlignment.Stretch;
		grid2.Transfer(_button, 5, 0, 1, 1);
		// The dropdown and the locate button are linked only to each other; SortItems later adds
		// their vertical links into the list chain.
		_button.Links = new NavigationLinks(n_sort, n_sort, null, null, null, null);
		n_sort.Links = new NavigationLinks(_button, _button, null, null, null, null);
		// Moving onto the header with keyboard or gamepad navigation clears the selection, so the
		// info panel never describes a row that is not focused.
		n_sort.OnMouseEnter += delegate
		{
			if (n_sort.Ui.Navigation.Used_navigation)
			{
				Unselect();
			}
		};
		_button.OnMouseStillTime += delegate
		{
			TooltipPreset.Get(Localization.GetIO("show_in_explorer"), engine).AddToControlAbove(_button);
		};
		_button.OnButtonPress += ShowInExplorer;
		ScrollSettings scroll_settings = ContentPreset.GetScrollSettings();
		IControl scroll = ScrollPreset.GetVertical(ContentRectangle.Stretched, items, scroll_settings);
		grid.Transfer(scroll, 0, 2, 1, 1);
		focus = scroll_settings.focus;
		return grid;
	}

	/// <summary>
	/// Opens the current folder in the platform's file explorer; any failure to start the process
	/// is ignored.
	/// </summary>
	private void ShowInExplorer()
	{
		try
		{
			Process.Start("explorer.exe", directory + sub_directory);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Dropdown item ids 0, 1 and 2 line up with the FileSort values Name, Date and Time, so
	/// SetSort can cast the id directly.
	/// </summary>
	private DropdownSettings GetSortSettings()
	{
		GrowArray<SimpleDropdownItem> dropdown_elements = new GrowArray<SimpleDropdownItem>(8);
		dropdown_elements.Add(new SimpleDropdownItem(0, Localization.GetGeneral("name")));
		dropdown_elements.Add(new SimpleDropdownItem(1, Localization.GetGeneral("time_date")));
		dropdown_elements.Add(new SimpleDropdownItem(2, Localization.GetGeneral("time_played")));
		return new DropdownSettings(GetSort, dropdown_elements, SetSort)
		{
			type = 1,
			find_selection_on_close = true
		};
	}

	private int GetSort()
	{
		return (int)sort;
	}

	/// <summary>
	/// Stores the choice for the next time the screen opens, then re-sorts and re-animates the
	/// existing rows without reading the disk again.
	/// </summary>
	private void SetSort(SimpleDropdownItem item)
	{
		sort = (FileSort)item.Id;
		UIHistory.Add("save_sort", (int)sort);
		SortItems();
	}

	/// <summary>
	/// Sorts folders and saves separately, then chains the header controls, back, new, folders and
	/// saves into one vertical loop. With N controls, index k moves up to (k+N-1)%N and down to
	/// (k+1)%N, so for N=4 index 0 goes up to 3 and index 3 goes down to 0.
	/// </summary>
	private void SortItems()
	{
		SortItems(items_folders);
		SortItems(items_saves);
		GrowArray<IControl> focus_after = new GrowArray<IControl>(8);
		focus_after.Add(n_sort);
		focus_after.AddIfNotNull(n_back);
		focus_after.AddIfNotNull(n_new);
		for (int i = 0; i < items_folders.Count; i++)
		{
			focus_after.Add(items_folders[i].Item1);
		}
		for (int j = 0; j < items_saves.Count; j++)
		{
			focus_after.Add(items_saves[j].Item1);
		}
		for (int k = 0; k < focus_after.Count; k++)
		{
			focus_after[k].Links.SetVertical(focus_after[(k + focus_after.Count - 1) % focus_after.Count], focus_after[(k + 1) % focus_after.Count]);
		}
		// Chooses the control given weight 1. On the save screen that is the last-saved file's row
		// if it is listed, otherwise "create new". On the load screen it is the first save, else
		// the first folder, else the back row.
		if (n_new != null)
		{
			if (WorldSaving.Last_file == null || !MarkFile(WorldSaving.Last_file))
			{
				n_new.Links.weight = 1f;
			}
		}
		else if (items_saves.Count > 0)
		{
			items_saves[0].Item1.Links.weight = 1f;
		}
		else if (items_folders.Count > 0)
		{
			items_folders[0].Item1.Links.weight = 1f;
		}
		else if (n_back != null)
		{
			n_back.Links.weight = 1f;
		}
	}

	/// <summary>
	/// Gives weight 1 to the row whose file path equals the given path and reports whether such a
	/// row was found.
	/// </summary>
	private bool MarkFile(string path)
	{
		for (int i = 0; i < items_saves.Count; i++)
		{
			if (items_saves[i].Item3.@file == path)
			{
				items_saves[i].Item1.Links.weight = 1f;
				return true;
			}
		}
		return false;
	}

	private static void SetNavigation(GrowArray<Tuple<IControl, string, SaveFileInfo>> items, IControl last, IControl next)
	{
		if (items.Count == 0)
		{
			return;
		}
		if (items.Count == 1)
		{
			items[0].Item1.Links.SetVertical(last, next);
			items[0].Item1.Links.weight = 0f;
			last.Links.SetVertical(last.Links.Top, items[0].Item1);
			next.Links.SetVertical(items[0].Item1, next.Links.Bottom);
			return;
		}
		items[0].Item1.Links.SetVertical(last, items[1].Item1);
		items[0].Item1.Links.weight = 0f;
		last.Links.SetVertical(last.Links.Top, items[0].Item1);
		items.Last.Item1.Links.SetVertical(items[items.Count - 2].Item1, next);
		items.Last.Item1.Links.weight = 0f;
		next.Links.SetVertical(items.Last.Item1, next.Links.Bottom);
		for (int i = 1; i < items.Count - 1; i++)
		{
			items[i].Item1.Links.SetVertical(items[i - 1].Item1, items[i + 1].Item1);
		}
	}

	/// <summary>
	/// Re-sorts in place and lays rows out again from the first row's previous Y, adding each row's
	/// total height. Rows still at zero opacity jump to their slot, while visible rows fade to full
	/// and slide there over 0.2; with heights of 40 from Y 0 the slots become 0, 40 and 80.
	/// </summary>
	private void SortItems(GrowArray<Tuple<IControl, string, SaveFileInfo>> items)
	{
		if (items.Count == 0)
		{
			return;
		}
		float num = items[0].Item1.Location_local.Y;
		items.Sort(NameSmaller);
		for (int i = 0; i < items.Count; i++)
		{
			if (items[i].Item1.Opacity == 0f)
			{
				items[i].Item1.Location_local = new Vector2(0f, num);
			}
			else
			{
				Animation animation = AnimationPresets.Opacity(1f, 0.2f, null);
				animation.Add(AnimationPresets.Location(new Vector2(0f, num), 0.2f, null));
				items[i].Item1.SetAnimation(animation);
			}
			num += items[i].Item1.Size_local_total.Y;
		}
	}

	/// <summary>
	/// Ordering predicate: Date and Time sort newest or largest first. Rows without info, which are
	/// folders, always fall back to ascending name order through string.CompareTo.
	/// </summary>
	private bool NameSmaller(Tuple<IControl, string, SaveFileInfo> a, Tuple<IControl, string, SaveFileInfo> b)
	{
		if (sort == LoadSaveUI.FileSort.Date && a.Item3 != null)
		{
			return a.Item3.Date > b.Item3.Date;
		}
		if (sort == LoadSaveUI.FileSort.Time && a.Item3 != null)
		{
			return a.Item3.Time_played > b.Item3.Time_played;
		}
		return a.Item2.CompareTo(b.Item2) < 0;
	}

	/// <summary>
	/// Single rebuild path for every change of folder or files. Any missing folder other than the
	/// autosave pseudo-folder resets to the root; then the rows are rebuilt, sorted and linked, the
	/// scroll container is resized, the selection is cleared and navigation is re-seated.
	/// </summary>
	private void PopulateItems()
	{
		if (sub_directory != "autosaves" + Path.DirectorySeparatorChar && !Directory.Exists(directory + sub_directory))
		{
			sub_directory = "";
		}
		items.Clear();
		items_folders.Clear();
		items_saves.Clear();
		n_back = null;
		n_new = null;
		if (load)
		{
			PopulateLoadItems();
		}
		else
		{
			PopulateSaveItems();
		}
		SortItems();
		// Fires the size-change handler of the items' grandparent, the scroll structure built in
		// GetContent, because the content height has just changed.
		items.Parent!.Parent!.OnSizeChange.Invoke();
		Unselect();
		main_control.Ui?.TryFindNavigation();
	}

	/// <summary>
	/// Load layout: a back row below the root, the autosave folder only at the root, then either
	/// the autosave files or the current folder's subfolders and saves, with y accumulating each
	/// row's height to size the list.
	/// </summary>
	private void PopulateLoadItems()
	{
		float y = 0f;
		if (sub_directory != "")
		{
			GetGoBackButton(ref y);
			y += MainData.Margin_content;
		}
		if (sub_directory == "")
		{
			AddFolder(WorldSaving.GetAutoSavePath(), ref y);
		}
		// "autosaves/" is not a real subfolder of the Saves root; its files are read from
		// AutoSaves under the user data path instead.
		if (sub_directory == "autosaves" + Path.DirectorySeparatorChar)
		{
			PopulateItems(Main.GetUserDataPath() + "AutoSaves" + Path.DirectorySeparatorChar, ref y);
		}
		else
		{
			PopulateFolders(directory + sub_directory, ref y);
			PopulateItems(directory + sub_directory, ref y);
		}
		items.Size_local = new Vector2(0f, y);
	}

	/// <summary>
	/// Save layout: an optional back row, the create-new row, then the folders and saves of the
	/// current folder; autosaves are never offered as a save target.
	/// </summary>
	private void PopulateSaveItems()
	{
		float y = 0f;
		if (sub_directory != "")
		{
			GetGoBackButton(ref y);
		}
		GetNewButtons(ref y);
		PopulateFolders(directory + sub_directory, ref y);
		PopulateItems(directory + sub_directory, ref y);
		items.Size_local = new Vector2(0f, y);
	}

	/// <summary>
	/// Adds one folder row per immediate subdirectory, in the order the file system returns them,
	/// before sorting.
	/// </summary>
	private void PopulateFolders(string dir, ref float y)
	{
		string[] directories = Directory.GetDirectories(dir);
		for (int i = 0; i < directories.Length; i++)
		{
			AddFolder(directories[i], ref y);
		}
	}

	/// <summary>
	/// Adds the row holding the wide "create new" button and the narrow new-folder icon; the two
	/// buttons are linked only to each other, and the row advances y by its full height.
	/// </summary>
	private void GetNewButtons(ref float y)
	{
		Grid grid = new Grid(new ContentRectangle(0f, y, 0f, MainData.Size_button, 1f), 3, 1, SizeType.Weight);
		grid.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content, MainData.Margin_content, MainData.Margin_content);
		grid.horizontal_alignment = HorizontalAlignment.Stretch;
		items.Transfer(grid);
		y += grid.Size_local_total.Y;
		grid.Opacity = 0f;
		grid.SetAnimation(AnimationPresets.Opacity(1f, 0.2f, null));
		grid.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f, null));
		grid.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
		grid.SetColumn(2, SizeType.Pixels, MainData.Size_button);
		Button _file = ButtonPresets.TextSettingsItem(ContentRectangle.Stretched, Localization.GetMainMenu("create_new"), engine).Control;
		_file.OnButtonPress += SaveNew;
		n_new = _file;
		grid.Transfer(_file, 0, 0, 1, 1);
		_file.OnMouseEnter += delegate
		{
			focus(_file);
			if (_file.Ui != null && _file.Ui.Navigation.Used_navigation)
			{
				Unselect();
			}
		};
		Button _folder = ButtonPresets.IconSettingsItem(ContentRectangle.Stretched, MainData.Icon_folder_add, engine).Control;
		_folder.OnButtonPress += SaveNewFolder;
		grid.Transfer(_folder, 2, 0, 1, 1);
		_file.Links = new NavigationLinks(_folder, _folder, null, null, null, null);
		_folder.Links = new NavigationLinks(_file, _file, null, null, null, null);
		_folder.OnMouseEnter += delegate
		{
			if (_folder.Ui != null && _folder.Ui.Navigation.Used_navigation)
			{
				Unselect();
			}
		};
	}

	/// <summary>
	/// Adds the row that returns to the parent folder, titled with the current path minus its
	/// trailing separator, so "A/B/" shows "A/B". The autosave folder shows its localized name
	/// instead.
	/// </summary>
	private void GetGoBackButton(ref float y)
	{
		Button _button = ButtonPresets.GetSettings(new ContentRectangle(0f, y, 0f, MainData.Size_button, 1f), engine, out ControlCollection control_collection, null);
		_button.horizontal_alignment = HorizontalAlignment.Stretch;
		_button.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content_items / 2f, MainData.Size_button, MainData.Margin_content_items / 2f);
		items.Transfer(_button);
		y += _button.Size_local_total.Y;
		_button.Opacity = 0f;
		_button.SetAnimation(AnimationPresets.Opacity(1f, 0.2f, null));
		_button.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f, null));
		_button.OnButtonPress += delegate
		{
			NavigateBack();
		};
		_button.OnMouseEnter += delegate
		{
			focus(_button);
			if (_button.Ui != null && _button.Ui.Navigation.Used_navigation)
			{
				Unselect();
			}
		};
		_button.Links = new NavigationLinks();
		n_back = _button;
		Grid grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Weight);
		grid.SetColumn(0, SizeType.Pixels, MainData.Size_button);
		control_collection.Transfer(grid);
		Image image = new Image(MainData.Icon_left);
		image.horizontal_alignment = HorizontalAlignment.Center;
		image.vertical_alignment = VerticalAlignment.Center;
		grid.Transfer(image, 0, 0, 1, 1);
		string title = sub_directory.Substring(0, sub_directory.Length - 1);
		if (sub_directory == "autosaves" + Path.DirectorySeparatorChar)
		{
			title = Localization.GetMainMenu("autosaves");
		}
		Label label = LabelPresets.GetBold(title, engine);
		grid.Transfer(label, 1, 0, 1, 1);
	}

	/// <summary>
	/// Adds a clickable folder row with its icon, name and trash button. Rows below the root get a
	/// wider left indent, and the autosave path gets a localized label and always navigates to
	/// "autosaves".
	/// </summary>
	private void AddFolder(string path, ref float y)
	{
		Button _button = ButtonPresets.GetSettings(new ContentRectangle(0f, y, 0f, MainData.Size_button, 1f), engine, out ControlCollection control_collection, null);
		_button.horizontal_alignment = HorizontalAlignment.Stretch;
		_button.multi_texture_offset = new Vector2(0f, y);
		if (sub_directory != "")
		{
			_button.Margin_local = new FloatSpace(MainData.Size_button, MainData.Margin_content_items / 2f, MainData.Margin_content, MainData.Margin_content_items / 2f);
		}
		else
		{
			_button.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content_items / 2f);
		}
		items.Transfer(_button);
		_button.OnMouseEnter += delegate
		{
			focus(_button);
			if (_button.Ui != null && _button.Ui.Navigation.Used_navigation)
			{
				Unselect();
			}
		};
		_button.Opacity = 0f;
		_button.SetAnimation(AnimationPresets.Opacity(1f, 0.2f, null));
		_button.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f, null));
		y += _button.Size_local_total.Y;
		// The display name is the last path segment, which relies on the path having no trailing
		// separator.
		string[] array = path.Split(Path.DirectorySeparatorChar);
		string _directory = array[array.Length - 1];
		if (path == WorldSaving.GetAutoSavePath())
		{
			_directory = Localization.GetMainMenu("autosaves");
		}
		items_folders.Add(new Tuple<IControl, string, SaveFileInfo>(_button, _directory, null));
		if (path == WorldSaving.GetAutoSavePath())
		{
			_button.OnButtonPress += delegate
			{
				NavigateTo("autosaves");
			};
		}
		else
		{
			_button.OnButtonPress += delegate
			{
				NavigateTo(_directory);
			};
		}
		Grid grid = new Grid(ContentRectangle.Stretched, 3, 1, SizeType.Weight);
		grid.SetColumn(0, SizeType.Pixels, MainData.Size_button);
		grid.SetColumn(2, SizeType.Pixels, MainData.Size_button);
		control_collection.Transfer(grid);
		Image image = new Image(MainData.Icon_folder);
		image.horizontal_alignment = HorizontalAlignment.Center;
		image.vertical_alignment = VerticalAlignment.Center;
		grid.Transfer(image, 0, 0, 1, 1);
		Label label = LabelPresets.GetBold(_directory, engine);
		grid.Transfer(label, 1, 0, 1, 1);
		control_collection.Mouse_visible = true;
		Button _trash = ButtonPresets.IconSettingsItem(ContentRectangle.Stretched, MainData.Icon_trash, engine).Control;
		// Only empty folders can be deleted; a folder with any file or subfolder gets a disabled
		// trash button and no handler.
		if (Directory.GetDirectories(path).Length != 0 || Directory.GetFiles(path).Length != 0)
		{
			_trash.Enabled = false;
		}
		else
		{
			_trash.OnButtonPress += delegate
			{
				RemoveDirectory(path);
			};
		}
		grid.Transfer(_trash, 2, 0, 1, 1);
		_button.Links = new NavigationLinks(_trash, _trash, null, null, null, null);
		_trash.Links = new NavigationLinks(_button, _button, null, null, null, null);
	}

	/// <summary>
	/// Non-recursive delete, which matches the rule that only empty folders get an active trash
	/// button.
	/// </summary>
	private void RemoveDirectory(string path)
	{
		if (Directory.Exists(path))
		{
			Directory.Delete(path);
		}
		PopulateItems();
	}

	/// <summary>
	/// Descends one level, so "A/" plus "B" gives "A/B/", remembers it under "save_directory" and
	/// rebuilds.
	/// </summary>
	private void NavigateTo(string dir)
	{
		sub_directory = sub_directory + dir + Path.DirectorySeparatorChar;
		UIHistory.Add("save_directory", sub_directory);
		PopulateItems();
	}

	/// <summary>
	/// Drops the last segment: "A/B/" splits to A, B and an empty string, and removing "B" plus its
	/// separator leaves "A/"; "autosaves/" becomes "". Must not run at the root, where no
	/// second-to-last segment exists.
	/// </summary>
	private void NavigateBack()
	{
		string[] array = sub_directory.Split(Path.DirectorySeparatorChar);
		sub_directory = sub_directory.Substring(0, sub_directory.Length - array[array.Length - 2].Length - 1);
		UIHistory.Add("save_directory", sub_directory);
		PopulateItems();
	}

	/// <summary>
	/// Lists only files that WorldSaving.Valid accepts for the current data, and adds nothing if
	/// the folder is missing.
	/// </summary>
	private void PopulateItems(string dir, ref float y)
	{
		if (!Directory.Exists(dir))
		{
			return;
		}
		string[] files = Directory.GetFiles(dir);
		for (int i = 0; i < files.Length; i++)
		{
			if (WorldSaving.Valid(files[i], engine.Data))
			{
				AddItem(files[i], ref y);
			}
		}
	}

	/// <summary>
	/// Strips the extension only from ".save" files, so "x.save" shows as "x" while "x.bak" keeps
	/// its full name.
	/// </summary>
	private string GetFilenameWithoutExtension(string path)
	{
		if (path.EndsWith(".save"))
		{
			return Path.GetFileNameWithoutExtension(path);
		}
		return Path.GetFileName(path);
	}

	/// <summary>
	/// Builds one save row from the file's preview texture and parsed info. Autosave names have
	/// their fixed words replaced with localized text, and the preview, when present, becomes the
	/// hover background drawn through the save shader.
	/// </summary>
	private void AddItem(string path, ref float y)
	{
		string text = GetFilenameWithoutExtension(path);
		Texture2D texture = WorldSaving.GetPreviewTexture(path, engine.Device);
		SaveFileInfo saveFileInfo = WorldSaving.GetInfo(path);
		saveFileInfo.preview = texture;
		saveFileInfo.file = path;
		if (path.Contains(WorldSaving.GetAutoSavePath()))
		{
			text = text.Replace("Auto Save", Localization.GetMainMenu("autosave"));
			text = text.Replace("QuickSave", Localization.GetMainMenu("quicksave"));
			text = text.Replace("Crash", Localization.GetMainMenu("crashsave"));
		}
		ISpriteUI panel = MainData.Panel_button_settings_hover;
		if (texture != null)
		{
			GameTexture texture2 = new GameTexture(new DrawTexture(texture));
			panel = new GamePanel(panel as GamePanel, texture2);
		}
		Button _button = ButtonPresets.Get(new ContentRectangle(0f, y, 0f, MainData.Size_button * 2, 1f), engine, out ControlCollection collection, MainData.Panel_button_settings_item, panel, mouse_pass: false, MainData.Sound_button_04_press, MainData.Sound_button_04_hover);
		_button.multi_texture_offset = new Vector2(0f, y);
		_button.Links = new NavigationLinks();
		// Highlights the row while it is the current selection, comparing full paths.
		ButtonPresets.AddHighlight(collection, () => selected == path);
		// Arriving by keyboard or gamepad selects the row at once, so the info panel follows
		// focus; pointer hover alone only scrolls the row into focus.
		_button.OnMouseEnter += delegate
		{
			focus(_button);
			if (_button.Ui.Navigation.Used_navigation)
			{
				Select(saveFileInfo);
			}
		};
		if (texture != null)
		{
			JALVOTRO.UI.Control.Panel preview_panel = (JALVOTRO.UI.Control.Panel)collection[0];
			preview_panel.multi_texture_offset = new Vector2(0f, 30f);
			preview_panel.Effect = MainData.Shader_save.Effect;
		}
		_button.horizontal_alignment = HorizontalAlignment.Stretch;
		if (sub_directory != "")
		{
			_button.Margin_local = new FloatSpace(MainData.Size_button, MainData.Margin_content_items / 2f, MainData.Margin_content, MainData.Margin_content_items / 2f);
		}
		else
		{
			_button.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content_items / 2f);
		}
		_button.OnButtonPress += delegate
		{
			Select(saveFileInfo);
		};
		items.Transfer(_button);
		// The preview texture is owned by this row and is released when the row closes.
		_button.OnClose += delegate
		{
			texture?.Dispose();
		};
		_button.Opacity = 0f;
		_button.SetAnimation(AnimationPresets.Opacity(1f, 0.2f, null));
		_button.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f, null));
		y += _button.Size_local_total.Y;
		items_saves.Add(new Tuple<IControl, string, SaveFileInfo>(_button, text, saveFileInfo));
		Grid grid = new Grid(ContentRectangle.Stretched, 1, 2, SizeType.Weight);
		grid.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content_items);
		collection.Transfer(grid);
		Label label = LabelPresets.GetBold(text, engine);
		grid.Transfer(label, 0, 0, 1, 1);
		// The second line shows time played by filling the localized template, with its {build}
		// slot taking the label and its {name} slot taking the formatted duration.
		string time_played = Localization.GetGeneral("time_played");
		time_played = Localization.GetOrder("build_single").Replace("{build}", time_played);
		time_played = time_played.Replace("{name}", StrConversions.GetTime((long)saveFileInfo.Time_played));
		label = LabelPresets.GetDefault(time_played, engine);
		label.Opacity = 0.5f;
		grid.Transfer(label, 0, 1, 1, 1);
		// The save date is shown in local time; the clock passes minutes of the day as seconds, so
		// 14:05 becomes 14*3600 + 5*60 = 50700.
		DateTime dateTime = saveFileInfo.Date.ToLocalTime();
		label = LabelPresets.GetDefault(StrConversions.GetTimeNoSeconds(dateTime.Hour * 3600 + dateTime.Minute * 60), engine);
		label.horizontal_alignment = HorizontalAlignment.Right;
		label.Opacity = 0.5f;
		// Shares cell (0,0) with the name but is right-aligned, so name and time sit on one line;
		// the date does the same with the time played in row 1.
		grid.Transfer(label, 0, 0, 1, 1);
		label = LabelPresets.GetDefault(StrConversions.Date(dateTime.Year, dateTime.Month, dateTime.Day), engine);
		label.horizontal_alignment = HorizontalAlignment.Right;
		label.Opacity = 0.5f;
		grid.Transfer(label, 0, 1, 1, 1);
	}

	/// <summary>
	/// Records the file path as the selection and rebuilds the details panel for it.
	/// </summary>
	private void Select(SaveFileInfo info)
	{
		selected = info.@file;
		UpdateInfo(info);
	}

	/// <summary>
	/// Clearing the selection also fades out the details, keeping the panel consistent with
	/// `selected`.
	/// </summary>
	private void Unselect()
	{
		selected = null;
		info_grid.ClearWithAnimation();
	}

	/// <summary>
	/// Two-row details area whose first row is five button heights tall; stored in info_grid for
	/// later updates.
	/// </summary>
	private IControl GetInfo()
	{
		Grid grid = new Grid(ContentRectangle.Stretched, 1, 2, SizeType.Weight);
		grid.Margin_local = new FloatSpace(0f, MainData.Margin_content);
		grid.SetRow(0, SizeType.Pixels, MainData.Size_button * 5);
		info_grid = grid;
		return grid;
	}

	/// <summary>
	/// Replaces the details: the top grid layers the back and front logo images, tinted with the
	/// save's secondary and main colors, beside the company name and bank balance. The lower grid
	/// lists the vehicle total followed by each type, so 3 road, 2 train, 0 plane and 1 ship show a
	/// total of 6.
	/// </summary>
	private void UpdateInfo(SaveFileInfo info)
	{
		Grid grid = new Grid(ContentRectangle.Stretched, 2, 9, SizeType.Weight);
		info_grid.ClearWithAnimation();
		info_grid.Transfer(grid, 0, 0, 1, 1);
		grid.SetColumn(0, SizeType.Pixels, MainData.Size_button * 4);
		grid.SetRow(0, SizeType.Pixels, MainData.Size_button);
		grid.SetRow(1, SizeType.Pixels, MainData.Size_button);
		grid.SetRow(2, SizeType.Pixels, MainData.Margin_content);
		grid.SetRow(3, SizeType.Pixels, MainData.Size_button);
		grid.SetRow(4, SizeType.Pixels, MainData.Size_button);
		grid.SetRow(5, SizeType.Pixels, MainData.Margin_content);
		grid.SetRow(6, SizeType.Pixels, MainData.Size_button);
		grid.SetRow(7, SizeType.Pixels, MainData.Size_button);
		Image image = new Image(MainData.Logos_back[info.Logo]);
		image.horizontal_alignment = HorizontalAlignment.Center;
		image.Color = info.Color_secondary;
		grid.Transfer(image, 0, 0, 1, grid.Rows_count);
		Image image2 = new Image(MainData.Logos_front[info.Logo]);
		image2.horizontal_alignment = HorizontalAlignment.Center;
		image2.Color = info.Color_main;
		grid.Transfer(image2, 0, 0, 1, grid.Rows_count);
		CurrencyEntity ent = Main.Settings.GetCurrencyEntity();
		grid.Transfer(GetLine(Localization.GetCompany("company")), 1, 0, 1, 1);
		grid.Transfer(GetLabel(info.Company_name), 1, 1, 1, 1);
		grid.Transfer(GetLine(Localization.GetGeneral("bank_balance")), 1, 3, 1, 1);
		grid.Transfer(GetLabel(StrConversions.GetBalance(info.Wealth, ent)), 1, 4, 1, 1);
		grid = new Grid(ContentRectangle.Stretched, 1, 7, SizeType.Weight);
		info_grid.Transfer(grid, 0, 1, 1, 1);
		grid.SetRow(0, SizeType.Pixels, MainData.Size_button);
		grid.SetRow(1, SizeType.Pixels, MainData.Size_button);
		grid.SetRow(2, SizeType.Pixels, MainData.Size_button);
		grid.SetRow(3, SizeType.Pixels, MainData.Size_button);
		grid.SetRow(4, SizeType.Pixels, MainData.Size_button);
		grid.SetRow(5, SizeType.Pixels, MainData.Size_button);
		grid.SetRow(6, SizeType.Pixels, MainData.Size_button);
		grid.Transfer(GetLine(Localization.GetInfrastructure("vehicles"), info.Road_vehicles + info.Trains + info.Planes + info.Ships), 0, 0, 1, 1);
		grid.Transfer(GetStat(Localization.GetInfrastructure("road_vehicles"), info.Road_vehicles), 0, 1, 1, 1);
		grid.Transfer(GetStat(Localization.GetInfrastructure("trains"), info.Trains), 0, 2, 1, 1);
		grid.Transfer(GetStat(Localization.GetInfrastructure("planes"), info.Planes), 0, 3, 1, 1);
		grid.Transfer(GetStat(Localization.GetInfrastructure("ships"), info.Ships), 0, 4, 1, 1);
	}

	/// <summary>
	/// Header strip: the text drawn on the highlight panel at 75% opacity.
	/// </summary>
	private IControl GetLine(string text)
	{
		Panel panel = new Panel(ContentRectangle.Stretched, MainData.Panel_load_highlight);
		Label label = LabelPresets.GetDefault(text, engine);
		label.Margin_local = new FloatSpace(MainData.Margin_content);
		label.Opacity = 0.75f;
		panel.TransferContent(label);
		return panel;
	}

	/// <summary>
	/// Header strip that also shows a right-aligned number, used for the vehicle total.
	/// </summary>
	private IControl GetLine(string text, int amount)
	{
		Panel panel = new Panel(ContentRectangle.Stretched, MainData.Panel_load_highlight);
		ControlCollection control_collection = new ControlCollection(ContentRectangle.Stretched);
		panel.TransferContent(control_collection);
		Label label = LabelPresets.GetDefault(text, engine);
		label.Margin_local = new FloatSpace(MainData.Margin_content);
		label.Opacity = 0.75f;
		control_collection.Transfer(label);
		label = LabelPresets.GetDefault(StrConversions.CleanNumber(amount), engine);
		label.horizontal_alignment = HorizontalAlignment.Right;
		label.Margin_local = new FloatSpace(MainData.Margin_content);
		control_collection.Transfer(label);
		return panel;
	}

	private IControl GetLabel(string text)
	{
		Label label = LabelPresets.GetDefault(text, engine);
		label.Margin_local = new FloatSpace(MainData.Margin_content);
		return label;
	}

	/// <summary>
	/// Plain label-and-number row without the highlight panel, used for each vehicle type under the
	/// total.
	/// </summary>
	private IControl GetStat(string text, int amount)
	{
		ControlCollection control_collection = new ControlCollection(ContentRectangle.Stretched);
		Label label = LabelPresets.GetDefault(text, engine);
		label.Margin_local = new FloatSpace(MainData.Margin_content);
		label.Opacity = 0.75f;
		control_collection.Transfer(label);
		label = LabelPresets.GetDefault(StrConversions.CleanNumber(amount), engine);
		label.horizontal_alignment = HorizontalAlignment.Right;
		label.Margin_local = new FloatSpace(MainData.Margin_content);
		control_collection.Transfer(label);
		return control_collection;
	}

	/// <summary>
	/// Values 0, 1 and 2 match the dropdown item ids and are saved as ints under "save_sort".
	/// </summary>
	private enum FileSort
	{
		Name,
		Date,
		Time
	}
}
