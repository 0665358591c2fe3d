/*
 * Builds and runs the mods screen: a left column of category buttons or a mod's file tree, and a
 * right scroll area that shows mod tiles, one mod's details or an editor for one mod file.
 * Everything is driven by three pieces of state: selected_category, selection and edit_mod.
 * Populate rebuilds both panes from that state. Each rebuild takes existing controls whose name
 * matches, moves them to their new places with an animation, and closes the rest. Workshop
 * searches only start a query. The static results, reload_ui and reload_path fields are read back
 * on the next update, or after a full reload, to refresh the screen or restore the mod being
 * edited.
 */
using Microsoft.Xna.Framework;
using Steamworks;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using IXVIRO.UI.Modding;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using PriraVio.DefReader;
using PriraVio.Utility;
using System;
using System.IO;
using static Steamworks.SteamFriends;

namespace IXVIRO.UI.MainMenu
{
    /// <summary>
    /// Holds its own controls and per-screen state. The static fields carry data between instances
    /// and across the reload cycle started by Reload and SafeMode.
    /// </summary>
    public class ModsUI
    {
        /// <summary>
        /// One value is used for several sizes: the side of each square tile, the width of the left
        /// column and of the search bar, and the unit for the grid width (columns * Mod_size).
        /// </summary>
        public const int Mod_size = 400;
        private GameEngine engine;
        private ControlCollection main_control;
        /// <summary>
        /// Left pane inside a vertical scroll; its height is set by hand in PopulateButtons from
        /// the summed heights of its items.
        /// </summary>
        private ControlCollection collection_buttons;
        /// <summary>
        /// Right pane inside a vertical scroll; PopulateContent sets its height and restores its
        /// scroll offset from UIHistory.
        /// </summary>
        private ControlCollection collection_content;
        private Grid main_grid;

        /// <summary>
        /// The whole search bar control, shown or hidden as a unit, while search is the text block
        /// inside it whose text filters the lists.
        /// </summary>
        private IControl search_control;
        private TextBlock search;

        /// <summary>
        /// Pairs a control with a stable name so a rebuild can find and reuse the same control
        /// instead of creating a new one. The optional label is the count shown on category
        /// buttons.
        /// </summary>
        private class NamedButton
        {
            public string Name { get; private set; }
            public IControl Control { get; private set; }
            public Label Label { get; private set; }

            public NamedButton(string name, IControl control, Label label = null)
            {
                Name = name;
                Control = control;
                Label = label;
            }
        }

        /// <summary>
        /// Tile columns in the content grid, kept between 3 and 6 by UpdateGridSize; it starts at
        /// 0, so the first UpdateGridSize call always counts as a change.
        /// </summary>
        private int columns;
        /// <summary>
        /// Controls currently shown in the left and right panes. During a rebuild, reused entries
        /// are set to null here, and whatever is still non-null afterwards is closed.
        /// </summary>
        private NamedButton[] buttons;
        private NamedButton[] mods;
        /// <summary>
        /// Labels paired with their general localization key, so a language change can rewrite
        /// their text in place.
        /// </summary>
        private GrowArray<Tuple<Label, string>> labels;

        /// <summary>
        /// Category that was open before entering edit mode; GoBack returns to it when leaving the
        /// editor.
        /// </summary>
        private string last_category;
        /// <summary>
        /// In browse mode this holds "group:filter", such as "installed:all" or "trending:map". In
        /// edit mode it holds "header" or a path local to the mod folder, with a trailing separator
        /// for folders.
        /// </summary>
        private string selected_category;
        /// <summary>
        /// A ModHeader while one mod is shown or edited, otherwise null; edit_mod tells which of
        /// the two views applies.
        /// </summary>
        private object selection;
        private bool edit_mod;
        /// <summary>
        /// Set while a pane is rebuilt so that scroll callbacks fired by the layout change do not
        /// overwrite the saved scroll position.
        /// </summary>
        private bool ignore_scroll_save;
        /// <summary>
        /// Static, so it survives a reload; Reload copies it into reload_path, letting the reopened
        /// screen return to the mod and file that were open.
        /// </summary>
        private static string last_category_mod;

        /// <summary>
        /// When set, the next update of the main control rebuilds the screen: everything with no
        /// selection, only the left pane with one.
        /// </summary>
        public static bool reload_ui;
        /// <summary>
        /// Encodes "mod path|category", for example "Mods/Foo/|header". Populate consumes it, looks
        /// the mod up again and turns edit mode on if the mod still exists.
        /// </summary>
        public static string reload_path;

        /// <summary>
        /// Workshop query results. When non-null, the update handler rebuilds the screen and
        /// PopulateContent turns each entry into a tile before clearing the field.
        /// </summary>
        public static SteamQueryResults results;

        /// <summary>
        /// Names of tiles that Populate removes before rebuilding, so they are created fresh rather
        /// than reused; the list is emptied after each pass.
        /// </summary>
        public static GrowArray<string> subscribed;
        /// <summary>
        /// Workshop ids with a subscribe in progress; a rebuilt tile whose id is in here shows a
        /// spinner and stays disabled.
        /// </summary>
        public static GrowArray<string> loading;

        /// <summary>
        /// Order matters here: GetMainControl creates main_control, GetBack places every pane
        /// inside it, and only then can Populate fill the panes.
        /// </summary>
        public ModsUI(GameEngine engine)
        {
            StateLog.SetState("Entered Mods", true);

            this.engine = engine;
            labels = new GrowArray<Tuple<Label, string>>(8);
            // Recreated for each screen, so spinners from an earlier visit are not shown again.
            loading = new GrowArray<string>(8);
            // With no installed mods, the default opens the trending list instead of an empty
            // installed list. A category saved in UIHistory overrides either default.
            if (ModsManager.All_mods.Count > 0)
            {
                selected_category = UIHistory.Get<string>("mods_category", "installed:all");
            }
            else
            {
                selected_category = UIHistory.Get<string>("mods_category", "trending:all");
            }
            buttons = new NamedButton[0];
            mods = new NamedButton[0];
            GetMainControl();
            GetBack();
            // GetBack already filled both panes through UpdateGridSize, because columns starts at
            // 0 and so counts as changed; this call fills them again with the same state.
            Populate();


        }

        /// <summary>
        /// Opens the main menu background first and then shows a new instance's root control on it.
        /// </summary>
        public static void Open(GameEngine engine)
        {
            MainMenuBack.Open(engine);
            MainMenuBack.Show(new ModsUI(engine).main_control);
        }

        /// <summary>
        /// Per-frame handler. While the screen closes or is detached it hides the mouse and does
        /// nothing else; otherwise the back hotkey steps back one level unless Main.BlockInput says
        /// input is taken.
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
            }
        }

        /// <summary>
        /// Steps back one level at a time: from the file editor to the category that was open
        /// before it, from a mod's detail view to the list, and from the list to the main menu.
        /// Before leaving, it asks for a reload if ModsManager.Dirty reports unapplied changes.
        /// </summary>
        private void GoBack()
        {
            if (edit_mod)
            {
                edit_mod = false;
                SelectCategory(last_category ?? "installed:all");
                last_category = null;
            }
            else if (selection != null)
            {
                selection = null;
                Populate();
            }
            else if (ModsManager.Dirty())
            {
                // One choice of the dialog opens the main menu without reloading; the other runs
                // Reload.
                ConfirmUI.Get(Localization.GetMainMenu("reload_question"), Localization.GetInfo("mod_reload"), 
                    () =>
                    {
                        MainMenuUI.Open(engine);
                    }, Reload, engine, null, Localization.GetGeneral("reload"));
            }
            else
            {
                MainMenuUI.Open(engine);
            }
        }

        /// <summary>
        /// Creates the root control and attaches its handlers. Subscribed is created here, so it
        /// must exist before the first Populate.
        /// </summary>
        private void GetMainControl()
        {
            main_control = new ControlCollection(ContentRectangle.Stretched);
            main_control.Zoom_local = Main.Settings.ui_zoom;

            main_control.OnUpdate += Update;
            main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.1f));

            // Static list reset per screen, before any Populate reads it.
            subscribed = new GrowArray<string>(8);

            // Settings are saved whenever the screen closes, whatever path closed it.
            main_control.OnClose += () => { Main.Settings.Save(engine); };

            // Polls the static flags once per frame, so code outside this instance can request a
            // refresh just by setting results or reload_ui.
            main_control.OnUpdate += () =>
            {
                // Rebuilding with results set lets PopulateContent turn them into tiles. Results
                // is cleared here too, for categories where PopulateContent never reads it.
                if (results != null)
                {
                    Populate();
                    results = null;
                    reload_ui = false;
                }
                else if (reload_ui)
                {
                    reload_ui = false;
                    // While a mod is selected or edited, only the left pane is rebuilt, which
                    // leaves an open editor in the right pane untouched.
                    if (selection == null)
                    {
                        Populate();
                    }
                    else
                    {
                        PopulateButtons();
                    }
                }
            };
        }

        /// <summary>
        /// Lays out the whole screen. The main grid has two columns and three rows. Column 0 holds
        /// the left pane over a backing panel, with the back button in its last row. Column 1 holds
        /// the title and search bar in row 0 and the content scroll area in rows 1 and 2.
        /// </summary>
        private void GetBack()
        {
            Image overlay = new Image(MainData.Panel_settings_shadow);
            overlay.horizontal_alignment = HorizontalAlignment.Stretch;
            overlay.vertical_alignment = VerticalAlignment.Stretch;
            // The shade is drawn at 15x zoom, so its margin is divided by that zoom to come out as
            // 300 on screen; it opens to 150 and closes back to 300.
            overlay.Zoom_local = 15;
            overlay.Opacity = 0;
            overlay.Margin_local = new FloatSpace(0, 300) / overlay.Zoom_local;
            main_control.Transfer(overlay);
            Animation anim = AnimationPresets.Opacity(1, 0.2f);
            anim.Add(AnimationPresets.Margin(new FloatSpace(0, 150) / overlay.Zoom_local, 0.2f));
            overlay.SetAnimation(anim);

            anim = AnimationPresets.Opacity(0, 0.2f);
            // Margin_local still holds the starting margin at this point, so the close animation
            // returns the shade to where it began.
            anim.Add(AnimationPresets.Margin(overlay.Margin_local, 0.2f));
            overlay.SetCloseAnimation(anim);

            //back
            main_grid = new Grid(new ContentRectangle(0, 0, 1600, 0, 1), 2, 3, SizeType.Weight);
            main_grid.horizontal_alignment = HorizontalAlignment.Center;
            main_grid.vertical_alignment = VerticalAlignment.Stretch;
            main_grid.Margin_local = new FloatSpace(0, 150);
            main_grid.Opacity = 0;
            main_control.Transfer(main_grid);
            main_grid.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            main_grid.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

            // Column 0 is fixed at Mod_size pixels and column 1 takes the rest. Row 0 is two
            // button heights, row 2 matches the settings screen's bottom bar, and row 1 fills what
            // remains.
            main_grid.SetColumn(0, SizeType.Pixels, Mod_size);
            main_grid.SetRow(0, SizeType.Pixels, MainData.Size_button * 2);
            main_grid.SetRow(2, SizeType.Pixels, SettingsUI.Height_bottom_buttons);

            //search bar
            AddSearchBar();

            // Shares cell (1,0) with the search bar: the title is centred and the search bar is
            // left aligned.
            Label title = LabelPresets.GetMainMenu(Localization.GetSteam("mods"), engine);
            title.horizontal_alignment = HorizontalAlignment.Center;
            title.Zoom_local = 0.7f;
            main_grid.Transfer(title, 1, 0);
            // Shows the edited mod's name in edit mode and the plain title otherwise; it is
            // recomputed every frame so it follows mode changes.
            title.OnUpdate += () =>
            {
                Label label = title;
                string text;
                ModHeader mod;
                if (edit_mod)
                {
                    mod = selection as ModHeader;
                    text = mod != null ? mod.GetName(false) : Localization.GetSteam("mods");
                }
                else
                {
                    text = Localization.GetSteam("mods");
                }
                label.Text = text;
            };

            Panel panel = new Panel(ContentRectangle.Stretched, MainData.Panel_settings_back);
            panel.use_multi_texture = true;
            panel.Opacity = 0;
            // Spans column 0 across all three rows, behind the left pane and the back button.
            main_grid.Transfer(panel, 0, 0, 1, 3);
            panel.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            panel.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

            //content
            collection_buttons = new ControlCollection(ContentRectangle.Zero);
            collection_buttons.horizontal_alignment = HorizontalAlignment.Stretch;
            ScrollSettings scroll = ContentPreset.GetScrollSettings();
            IControl scroll_buttons = ScrollPreset.GetVertical(ContentRectangle.Stretched, collection_buttons,scroll);
            // Spans rows 0 and 1 of column 0, leaving row 2 for the back button.
            main_grid.Transfer(scroll_buttons, 0, 0, 1, 2);

            collection_content = new ControlCollection(ContentRectangle.Zero);
            collection_content.horizontal_alignment = HorizontalAlignment.Stretch;
            scroll = ContentPreset.GetScrollSettings();
            // The content pane scrolls three times further per step than the left pane, since its
            // items are full tiles.
            scroll.scroll_step *= 3;
            // SaveScroll is given to the scroll preset as its callback, which records the content
            // offset under the key from GetScroll.
            scroll_buttons = ScrollPreset.GetVertical(ContentRectangle.Stretched, collection_content, scroll, SaveScroll);
            main_grid.Transfer(scroll_buttons, 1, 1, 1, 2);

            //back button
            Button back;
            ControlCollection back_content;
            back = ButtonPresets.GetSettings(ContentRectangle.Stretched, engine, out back_content);
            back.Margin_local = new FloatSpace(MainData.Margin_content_items, MainData.Margin_content, MainData.Margin_content_items, MainData.Margin_content);
            ISpriteUI icon_b = engine.Data.GetSprite(Hotkeys.GetSteamDeckIcon(engine.Keys.GetGamepadKey((int)GameKeys.Back)));
            // Registering the label in labels lets OnLanguageSelect translate its "go_back" key
            // again after a language change.
            SettingsUI.SetUpBottomButton(back_content, "go_back", icon_b, engine, labels);
            back.OnButtonPress += () => { GoBack(); };
            main_grid.Transfer(back, 0, 2);

            // Run once now to set columns and the grid width, then again each time the grid's size
            // changes.
            UpdateGridSize();
            main_grid.OnSizeChange += UpdateGridSize;
        }

        /// <summary>
        /// Builds the UIHistory key for the content scroll offset from the view and the current
        /// child count of the content pane. The count keeps views of one category with a different
        /// number of items apart. In edit mode, the mod's hash code is prefixed so that files with
        /// the same local path in different mods do not share a key.
        /// </summary>
        private string GetScroll()
        {
            string type = "";
            if (edit_mod)
            {
                ModHeader mod = selection as ModHeader;
                if (mod != null)
                {
                    type = mod.GetHashCode() + ":" + selected_category;
                }
                else
                {
                    type = selected_category;
                }
            }
            else
            {
                type = selected_category;
            }
            // Example: category "installed:all" with five children gives the key "installed:all5".
            return type + collection_content.Count;
        }

        /// <summary>
        /// Skipped while a pane is being rebuilt, otherwise the position reset by relayout would
        /// replace the stored one.
        /// </summary>
        private void SaveScroll()
        {
            if (!ignore_scroll_save)
            {
                UIHistory.Add(GetScroll(), collection_content.Location_local.Y);
            }
        }

        /// <summary>
        /// Works out the tile column count from the UI width in unzoomed units. Example: width 2560
        /// at zoom 1 gives 2560/400 = 6.4, so 6 columns. Width 1280 at zoom 1.25 gives 1024/400 =
        /// 2.56, so 2, which is raised to the minimum of 3.
        /// </summary>
        private void UpdateGridSize()
        {
            int new_columns = (int)(engine.UI.controls.Size_local.X / Main.Settings.ui_zoom / Mod_size);
            if (new_columns < 3)
            {
                new_columns = 3;
            }
            else if (new_columns > 6)
            {
                new_columns = 6;
            }
            // An unchanged count skips the rebuild, so small resizes do not repopulate.
            if (columns == new_columns)
            {
                return;
            }
            columns = new_columns;

            // The grid keeps its height and becomes exactly columns * Mod_size wide; column 0
            // takes Mod_size of that.
            main_grid.Size_local = new Vector2(new_columns * Mod_size, main_grid.Size_local.Y);

            Populate();
        }

        /// <summary>
        /// Switches the open category and repopulates. In edit mode the mod stays selected and
        /// "path|name" is stored both for the next Populate and, through the static
        /// last_category_mod, for a later reload. Outside edit mode, choosing a category closes any
        /// open mod detail view.
        /// </summary>
        private void SelectCategory(string name)
        {
            if (edit_mod)
            {
                ModHeader header = selection as ModHeader;
                if (header != null)
                {
                    // Populate below reads reload_path at once and finds the mod again by path; if
                    // the mod has gone, edit mode is dropped.
                    last_category_mod = reload_path = header.Path + "|" + name;
                }
            }
            else
            {
                selection = null;
                reload_path = null;
            }

            selected_category = name;
            // Stored so that reopening the screen starts on the same category.
            UIHistory.Add("mods_category", selected_category);

            Populate();
        }

        /// <summary>
        /// Full rebuild of both panes. Tiles named in subscribed are removed first so they are
        /// built fresh. A pending reload_path is then applied: the mod is looked up, and the
        /// selection, category and edit mode are set from it. Both panes are filled last.
        /// </summary>
        private void Populate()
        {
            for (int i = 0; i < subscribed.Count; i++)
            {
                RemoveControl(subscribed[i]);
            }
            subscribed.Clear();

            // Example: "Mods/Foo/|Data/a.define" selects the mod at "Mods/Foo/" and opens
            // "Data/a.define"; if GetMod finds nothing, edit mode is switched off.
            if (reload_path != null)
            {
                string[] split = reload_path.Split("|");
                selection = ModsManager.GetMod(split[0]);
                if (selection != null)
                {
                    selected_category = split[1];
                    UIHistory.Add("mods_category", selected_category);

                    edit_mod = true;
                }
                else
                {
                    edit_mod = false;
                }
                reload_path = null;
            }

            PopulateButtons();
            PopulateContent();
        }

        /// <summary>
        /// Builds the left pane as a new ordered list, reusing existing controls by name through
        /// the Get*Button helpers. It closes every old control that was not reused, then stacks the
        /// list top to bottom, animating each control to its position.
        /// </summary>
        private void PopulateButtons()
        {
            ignore_scroll_save = true;


            GrowArray<NamedButton> items = new GrowArray<NamedButton>(8);
            // Edit mode shows the language and header entries and the mod's file tree, followed by
            // delete and open-folder buttons.
            if (edit_mod && selection is ModHeader)
            {
                PopulateModContent(items);

                AddSpace(items);
                GetDeleteModButton(items);
                AddSpace(items);
                GetExplorerModButton(items);
            }
            else
            {
                // Browse mode: only the installed and "my mods" groups show counts, because only
                // they pass CountMods.
                GetButton("installed", Localization.GetGeneral("installed"), items, true, CountMods);
                AddSpace(items);
                GetButton("trending", Localization.GetGeneral("trending"), items, true);
                GetButton("top_rated", Localization.GetGeneral("top_rated"), items, true);
                GetButton("latest_uploads", Localization.GetGeneral("latest_uploads"), items, true);
                AddSpace(items);
                GetCreateAModButton(items);
                GetButton("my_mods", Localization.GetMods("my_mods"), items, true, CountMods);
                GetButton("friends_mods", Localization.GetMods("friends_mods"), items, true);
                GetButton("favorites", Localization.GetGeneral("favorites"), items, true);
                // A mod opened from the list in browse mode, not in edit mode, gets a delete
                // button here as well.
                if (selection is ModHeader)
                {
                    AddSpace(items);
                    GetDeleteModButton(items);
                }
            }

            AddSpace(items);
            // The safe mode toggle appears only when at least one mod is loaded, and the reload
            // button only outside safe mode; the help button is always shown.
            if (ModsManager.Loaded_count > 0)
            {
                GetSafeModeButton(items);
            }
            if (!ModsManager.safe_mode)
            {
                GetReloadButton(items);
            }
            GetHelpButton(items);

            // Entries taken for reuse were set to null by the helpers, so only controls that are
            // no longer wanted get closed here.
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i]?.Control.CloseWithAnimation(true);
            }
            buttons = items.ToArray();
            int y = 0;
            for (int i = 0; i < buttons.Length; i++)
            {
                // New controls start fully transparent; placing them at their target first makes
                // them fade in on the spot instead of sliding in from the top.
                if (buttons[i].Control.Opacity == 0)
                {
                    buttons[i].Control.Location_local = new Vector2(0, y);
                }
                Animation anim = AnimationPresets.Opacity(1, 0.1f);
                anim.Add(AnimationPresets.Location(new Vector2(0, y), 0.1f));
                buttons[i].Control.SetAnimation(anim);
                // Uses each control's total size, margins included. Example: two buttons 60 high
                // with 10 margin on each side stack at y = 0 and y = 80.
                y += (int)buttons[i].Control.Size_local_total.Y;
            }

            // Only the height matters, since the pane stretches horizontally; the scroll control
            // two levels up is told to recompute its range.
            collection_buttons.Size_local = new Vector2(0, y);
            collection_buttons.Parent.Parent.UpdateSize();

            ignore_scroll_save = false;
        }

        /// <summary>
        /// Left pane entries for the mod being edited: the language menu, the "header" entry that
        /// opens the header editor, and then the file tree starting at the mod's root.
        /// </summary>
        private void PopulateModContent(GrowArray<NamedButton> items)
        {
            ModHeader mod = selection as ModHeader;
            GetSelectLanguageButton(items);

            GetButton("header", Localization.GetMods("header"), items);

            AddSpace(items);
            PopulateModFolders("", mod.Path, items);
        }

        /// <summary>
        /// Adds one button per folder, then one per file, at one level of the mod folder. Each
        /// button's name is the path local to the mod, with a trailing separator for folders, and
        /// selecting it sets selected_category to that path. A folder is expanded only while the
        /// selected path lies inside it. Each level ends with its own add button and a spacer.
        /// </summary>
        private void PopulateModFolders(string local_path, string path, GrowArray<NamedButton> items, string offset = "")
        {
            string[] directories = Directory.GetDirectories(path);
            for (int i = 0; i < directories.Length; i++)
            {
                string name = Path.GetFileName(directories[i]);
                // Passing DeleteModItem gives the button a trash icon; the trailing separator lets
                // a folder's highlight and expansion match any path inside it.
                GetButton(local_path + name + Path.DirectorySeparatorChar, offset + "<!cicon_folder> " + name, items, false, null, DeleteModItem);
                //populate subfolder
                if (selected_category.StartsWith(local_path + name + Path.DirectorySeparatorChar))
                {
                    // Example: with "Data/Stuff/test.jpg" selected, "Data/" and "Data/Stuff/"
                    // expand with prefixes "- " and "- - ", and all other folders stay closed.
                    PopulateModFolders(local_path + name + Path.DirectorySeparatorChar, directories[i], items, offset + "- ");
                }
            }
            string[] files = Directory.GetFiles(path);
            for (int i = 0; i < files.Length; i++)
            {
                string name = Path.GetFileName(files[i]);
                // Only the root-level header file is hidden, since local_path is empty only at the
                // root; it is edited through the separate "header" entry.
                if (local_path + name == "header.define")
                {
                    continue;
                }
                // The file ending only picks the icon in the label; every file gets the same kind
                // of button.
                if (name.EndsWith(".define"))
                {
                    GetButton(local_path + name, offset + "<!cicon_def> " + name, items, false, null, DeleteModItem);
                }
                else if (name.EndsWith(".jpg") || name.EndsWith(".png"))
                {
                    GetButton(local_path + name, offset + "<!cicon_image> " + name, items, false, null, DeleteModItem);
                }
                else
                {
                    GetButton(local_path + name, offset + "<!cicon_file> " + name, items, false, null, DeleteModItem);
                }
            }

            // Named "add_mod_item:" plus the folder's local path, so each level keeps its own add
            // button across rebuilds.
            GetAddModItemButton(local_path, items);
            AddSpace(items);
        }

        /// <summary>
        /// Resolves the local path against the selected mod's folder. An empty folder is deleted
        /// straight away; a folder with content, or any file, is deleted only after a confirmation
        /// that names it.
        /// </summary>
        private void DeleteModItem(string path)//path is local: Data/Stuff/test.jpg
        {
            ModHeader mod = selection as ModHeader;
            if (mod == null)
            {
                return;
            }
            string local_path = path;
            path = mod.Path + path;
            if (Directory.Exists(path))
            {
                if (Directory.GetDirectories(path).Length + Directory.GetFiles(path).Length == 0)
                {
                    DoDeleteModItem(path);
                }
                else
                {
                    ConfirmUI.Get(Localization.GetMainMenu("delete_save").Replace("{name}", local_path), null,
                        () => { }, () => { DoDeleteModItem(path); }, engine);
                }
            }
            else
            {
                // For a file the dialog shows just the file name, not its local path.
                ConfirmUI.Get(Localization.GetMainMenu("delete_save").Replace("{name}", Path.GetFileName(path)), null,
                        () => { }, () => { DoDeleteModItem(path); }, engine);
            }
        }

        /// <summary>
        /// Deletes a folder with its content, or a single file. If the deleted item was open, or
        /// was a folder holding the open item, the view falls back to the header editor before the
        /// rebuild.
        /// </summary>
        private void DoDeleteModItem(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            else
            {
                File.Delete(path);
            }
            string open_path = (selection as ModHeader)?.Path + selected_category;
            // Example: deleting "Mods/Foo/Data/" while "Data/a.define" is open gives open_path
            // "Mods/Foo/Data/a.define", which starts with the deleted folder, so "header" is
            // selected.
            if (open_path == path || (path.EndsWith(Path.DirectorySeparatorChar) && open_path.StartsWith(path)))
            {
                selected_category = "header";
            }
            Populate();
        }

        /// <summary>
        /// Spacer two content margins high; every spacer shares the name "space", so spacers are
        /// reused in list order.
        /// </summary>
        private void AddSpace(GrowArray<NamedButton> items)
        {
            ControlContainer space = new ControlContainer(new ContentRectangle(0, 0, 0, MainData.Margin_content * 2, 1));
            items.Add(new NamedButton("space", space));
        }

        /// <summary>
        /// Counts installed mods that pass the category and search filters, or, for "my_mods", only
        /// those whose creator is the current user. Other groups count 0.
        /// </summary>
        private int CountMods(string category)
        {
            // Example: "installed:vehicles" gives "vehicles", while the plain group name
            // "installed" gives "all".
            string type = category.Contains(':') ? category.Split(':')[1] : "all";
            int count = 0;
            if (category.StartsWith("installed"))
            {
                GrowArrayRead<ModHeader> mods = ModsManager.All_mods;
                for (int i = 0; i < mods.Count; i++)
                {
                    if (CategoryValid(mods[i].Categories, type, mods[i].GetName(false)))
                    {
                        count++;
                    }
                }
            }
            else if (category.StartsWith("my_mods"))
            {
                GrowArrayRead<ModHeader> mods = ModsManager.All_mods;
                for (int i = 0; i < mods.Count; i++)
                {
                    if (CategoryValid(mods[i].Categories, type, mods[i].GetName(false)) && mods[i].Creator == Main.User)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Adds one left-pane entry, reusing an old control of the same name if there is one. A
        /// reused control keeps its original text; only its count label is refreshed. For a group
        /// (categories true), a press selects name+":all", and while the group is open its six
        /// filter entries follow it, each selecting its own "name:filter". The highlight stays on
        /// while selected_category starts with the name.
        /// </summary>
        private void GetButton(string name, string translated, GrowArray<NamedButton> items, bool categories = false, Func<string, int> count = null, Action<string> delete = null)
        {
            bool valid = false;
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] != null && buttons[i].Name == name)
                {
                    items.Add(buttons[i]);
                    buttons[i] = null;
                    valid = true;
                    // Counts are recomputed on every rebuild, so enabling or filtering mods
                    // updates the numbers without new controls.
                    if (count != null && items.Last.Label != null)
                    {
                        items.Last.Label.Text = StrConversions.CleanNumber(count(name));
                    }
                    break;
                }
            }

            if (!valid)//add if no entry
            {
                ButtonItem item = ButtonPresets.TextSettingsItem(new ContentRectangle(0, 0, 0, MainData.Size_button), translated, engine);
                item.Control.horizontal_alignment = HorizontalAlignment.Stretch;
                item.Control.Margin_local = new FloatSpace(MainData.Margin_content_items);
                // Starts transparent so PopulateButtons both places it at its target and fades it
                // in.
                item.Control.Opacity = 0;
                collection_buttons.Transfer(item.Control);
                item.Label.horizontal_alignment = HorizontalAlignment.Left;
                item.Label.Margin_local = new FloatSpace(MainData.Margin_content);
                // Compares by prefix, so "installed" stays lit while any "installed:..." filter is
                // open, and a folder stays lit while a file inside it is open.
                ButtonPresets.AddHighlight((item.Control as ControlContainer).Content as ControlCollection, () => { return selected_category.StartsWith(name); });
                item.Control.OnButtonPress += () =>
                {
                    if (categories)
                    {
                        SelectCategory(name + ":all");
                    }
                    else
                    {
                        SelectCategory(name);
                    }
                };
                // The count label is stored in NamedButton so later rebuilds can update its text.
                if (count != null)
                {
                    Label number = LabelPresets.GetDefault(StrConversions.CleanNumber(count(name)), engine, LabelPresets.Color_stats);
                    number.Margin_local = new FloatSpace(MainData.Margin_content);
                    number.horizontal_alignment = HorizontalAlignment.Right;
                    ((item.Control as ControlContainer).Content as ControlCollection).Transfer(number);

                    items.Add(new NamedButton(name, item.Control, number));
                }
                else
                {
                    items.Add(new NamedButton(name, item.Control));
                }
                // Mouse_visible on the content lets the trash button inside the row take clicks.
                // The delete action receives the entry's name, which for file tree entries is the
                // local path.
                if (delete != null)
                {
                    ControlCollection item_content = (item.Control as ControlContainer).Content as ControlCollection;
                    item_content.Mouse_visible = true;
                    Button trash = ButtonPresets.IconClose(new ContentRectangle(0, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_trash, engine).Control;
                    trash.horizontal_alignment = HorizontalAlignment.Right;
                    trash.vertical_alignment = VerticalAlignment.Center;
                    item_content.Transfer(trash);
                    trash.OnButtonPress += () =>
                    {
                        delete(name);
                    };
                }
                item.Control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.1f));
            }

            // Filter entries pass categories false, so pressing one selects its exact
            // "name:filter" string; they inherit the group's counter.
            if (categories && selected_category.StartsWith(name))
            {
                GetButton(name + ":all", "<!cicon_right> " + Localization.GetMods("all_mods"), items, false, count);
                GetButton(name + ":vehicles", "<!cicon_right> " + Localization.GetInfrastructure("vehicles"), items, false, count);
                GetButton(name + ":balance", "<!cicon_right> " + Localization.GetMainMenu("feedback_balancing"), items, false, count);
                GetButton(name + ":map", "<!cicon_right> " + Localization.GetMods("category_map"), items, false, count);
                GetButton(name + ":loc", "<!cicon_right> " + Localization.GetMainMenu("feedback_loc"), items, false, count);
                GetButton(name + ":other", "<!cicon_right> " + Localization.GetMods("category_other"), items, false, count);
                AddSpace(items);
            }
        }

        /// <summary>
        /// Green add button at the end of one folder level, reused per folder path. Pressing it
        /// opens the add menu for that folder.
        /// </summary>
        private void GetAddModItemButton(string path, GrowArray<NamedButton> items)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] != null && buttons[i].Name == ("add_mod_item:" + path))
                {
                    items.Add(buttons[i]);
                    buttons[i] = null;
                    return;
                }
            }

            ButtonItem button = ButtonPresets.IconGreen(new ContentRectangle(0, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_add, engine);
            button.Control.horizontal_alignment = HorizontalAlignment.Center;
            button.Control.Margin_local = new FloatSpace(MainData.Margin_content_items);
            button.Control.Opacity = 0;
            collection_buttons.Transfer(button.Control);
            button.Control.OnButtonPress += () =>
            {
                AddItem(button.Control, path);
            };
            button.Control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.1f));
            items.Add(new NamedButton("add_mod_item:" + path, button.Control));
        }

        /// <summary>
        /// Shows a three-entry menu under the add button: definition (0), folder (1) and file (2).
        /// The choice goes to the overload below with the same folder path.
        /// </summary>
        private void AddItem(IControl parent, string path)
        {
            GrowArray<SimpleDropdownItem> list = new GrowArray<SimpleDropdownItem>(8);
            list.Add(new SimpleDropdownItem(0, Localization.GetMods("add_definition")));
            list.Add(new SimpleDropdownItem(1, Localization.GetMods("add_folder")));
            list.Add(new SimpleDropdownItem(2, Localization.GetMods("add_file")));

            // Returning -1 marks no entry as the current one.
            DropdownSettings settings = new DropdownSettings(() => { return -1; },
                list, (item) => { AddItem(item, path); });
            settings.type = 1;
            ButtonPresets.OpenDropdown(parent, () => { return settings; }, engine);
        }

        /// <summary>
        /// Definitions and folders ask for a name, checked by DefValid or FolderValid before
        /// confirming. Files are chosen with a system file dialog and copied into the folder.
        /// Unknown ids do nothing.
        /// </summary>
        private void AddItem(SimpleDropdownItem item, string path)
        {
            switch (item.Id)
            {
                default:
                    break;
                case 0://definition
                    ConfirmUI.Get(Localization.GetMods("add_definition"), Localization.GetGeneral("name"),
                        (name) => { return DefValid(path, name); }, () => { }, (name) => { AddDeff(path, name); }, engine);
                    break;
                case 1://folder
                    ConfirmUI.Get(Localization.GetMods("add_folder"), Localization.GetGeneral("name"),
                        (name) => { return FolderValid(path, name); }, () => { }, (name) => { AddAFolder(path, name); }, engine);
                    break;
                case 2://file
                    // Exclusive fullscreen is changed to borderless, and the resolution applied
                    // again, before the system dialog opens; the borderless setting stays on
                    // afterwards.
                    if (Main.Settings.fullscreen && !Main.Settings.borderless)
                    {
                        Main.Settings.borderless = true;
                        engine.Window_control.SetWindowed();
                        engine.Window_control.SetFullScreen(Main.Settings.GetResolution(engine), Main.Settings.borderless);
                    }
                    using (System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog())
                    {
                        // Only jpg and png files can be picked, which matches the two image kinds
                        // the file tree shows with an image icon.
                        openFileDialog.Filter = "*.jpg;*.png|*.jpg;*.png";
                        openFileDialog.FilterIndex = 1;
                        openFileDialog.RestoreDirectory = true;
                        openFileDialog.CheckFileExists = true;
                        openFileDialog.CheckPathExists = true;
                        if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            ModHeader mod = selection as ModHeader;
                            // The file goes into the folder whose add button was pressed. An
                            // existing file with the same name is overwritten.
                            string new_path = mod.Path + path + Path.GetFileName(openFileDialog.FileName);
                            File.Copy(openFileDialog.FileName, new_path, true);
                            PopulateButtons();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// A definition name is accepted if a mod is selected, the name passes NameCharactersValid,
        /// and no "&lt;name&gt;.define" file exists in the target folder yet.
        /// </summary>
        private bool DefValid(string path, string name)
        {
            ModHeader mod = selection as ModHeader;
            return mod != null && NameCharactersValid(name) && !File.Exists(mod.Path + path + name + ".define");
        }

        /// <summary>
        /// Checks the name again when confirmed, then creates an empty definition file; the stream
        /// from File.Create is closed at once so the file is not held open.
        /// </summary>
        private void AddDeff(string path, string name)
        {
            ModHeader mod = selection as ModHeader;
            if (!DefValid(path, name) || mod == null)
            {
                return;
            }
            File.Create(mod.Path + path + name + ".define").Close();

            PopulateButtons();
        }

        /// <summary>
        /// Same rule as DefValid, but checks for an existing folder and uses PathCharactersValid.
        /// </summary>
        private bool FolderValid(string path, string name)
        {
            ModHeader mod = selection as ModHeader;
            return mod != null && PathCharactersValid(name) && !Directory.Exists(mod.Path + path + name);
        }

        private void AddAFolder(string path, string name)
        {
            ModHeader mod = selection as ModHeader;
            if (!FolderValid(path, name) || mod == null)
            {
                return;
            }
            Directory.CreateDirectory(mod.Path + path + name);

            PopulateButtons();
        }

        /// <summary>
        /// Green button at the top of the edit list that opens the language menu built by
        /// GetLanguageSettings.
        /// </summary>
        private void GetSelectLanguageButton(GrowArray<NamedButton> items)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] != null && buttons[i].Name == "lang")
                {
                    items.Add(buttons[i]);
                    buttons[i] = null;
                    return;
                }
            }

            ButtonItem button = ButtonPresets.TextGreen(new ContentRectangle(0, 0, 0, MainData.Size_button), Localization.GetMainMenu("language"), engine);
            button.Control.horizontal_alignment = HorizontalAlignment.Stretch;
            button.Control.Margin_local = new FloatSpace(MainData.Margin_content_items);
            button.Control.Opacity = 0;
            collection_buttons.Transfer(button.Control);
            button.Label.horizontal_alignment = HorizontalAlignment.Left;
            button.Label.Margin_local = new FloatSpace(MainData.Margin_content);
            button.Control.OnButtonPress += () =>
            {
                ButtonPresets.OpenDropdown(button.Control, GetLanguageSettings, engine);
            };
            button.Control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.1f));
            items.Add(new NamedButton("lang", button.Control));
        }

        /// <summary>
        /// Lists every configured language by index, followed by the special actions export (-2),
        /// import (-3) and new language (-4); OnLanguageSelect dispatches on these ids.
        /// </summary>
        private DropdownSettings GetLanguageSettings()
        {
            //select languages
            GrowArray<SimpleDropdownItem> list = new GrowArray<SimpleDropdownItem>(8);
            for (int i = 0; i < UserSettings.Languages.Length; i++)
            {
                list.Add(new SimpleDropdownItem(i, Localization.GetLanguages(UserSettings.Languages[i])));
            }
            list.Add(new SimpleDropdownItem(-2, Localization.GetMods("export_xml")));
            list.Add(new SimpleDropdownItem(-3, Localization.GetMods("import_xml")));
            list.Add(new SimpleDropdownItem(-4, Localization.GetMods("new_language")));

            return new DropdownSettings("", list, OnLanguageSelect)
            {
                get_current = CurrentLanguage,
                type = 1,
            };
        }

        /// <summary>
        /// Index of the active language in UserSettings.Languages, used to mark the current menu
        /// entry; -1 if it is not in the list.
        /// </summary>
        private int CurrentLanguage()
        {
            for (int i = 0; i < UserSettings.Languages.Length; i++)
            {
                if (UserSettings.Languages[i] == Localization.Language)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Negative ids run the spreadsheet and new-language actions. Any other id switches the UI
        /// language, then closes and drops every pane control, because reused controls would keep
        /// their old text. Registered labels are translated again, and both panes are rebuilt from
        /// scratch.
        /// </summary>
        private void OnLanguageSelect(SimpleDropdownItem item)
        {
            if (item.Id == -2)//export
            {
                // Exports to "loc.xlsx" in the selected mod's folder; import reads from the same
                // file.
                LocEdit.Export((selection as ModHeader).Path + "loc.xlsx", engine);
                PopulateButtons();
                return;
            }
            else if (item.Id == -3)//import
            {
                // Imported files go into the mod's Localization folder, which is created first if
                // it does not exist.
                ModHeader header = selection as ModHeader;
                if (!Directory.Exists(header.Path + "Localization"))
                {
                    Directory.CreateDirectory(header.Path + "Localization");
                }
                LocEdit.Import(header.Path + "loc.xlsx", header.Path + "Localization" + Path.DirectorySeparatorChar, engine);
                // The left pane is rebuilt on the next update through the reload_ui poll.
                reload_ui = true;
                return;
            }
            else if (item.Id == -4)//new language
            {
                // The prompt starts with "en"; NewLangaugeCodeValid accepts only codes that are
                // new.
                ConfirmUI.Get(Localization.GetMods("language_code"), "en", NewLangaugeCodeValid,
                    () => { }, CreateANewLanguage, engine);
                return;
            }
            SettingsUI.SetLangauge(item.Id, engine);

            // Unlike PopulateButtons, this loop has no null check, because the array holds only
            // live controls between rebuilds.
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i].Control.CloseWithAnimation(true);
            }
            buttons = new NamedButton[0];

            for (int i = 0; i < mods.Length; i++)
            {
                mods[i].Control.CloseWithAnimation(true);
            }
            mods = new NamedButton[0];

            for (int i = 0; i < labels.Count; i++)
            {
                labels[i].Item1.Text = Localization.GetGeneral(labels[i].Item2);
            }

            Populate();
        }

        /// <summary>
        /// Accepts exactly two lowercase characters that are not already a configured language.
        /// Example: "de" passes if it is not configured, while "DE" and "deu" fail.
        /// </summary>
        private bool NewLangaugeCodeValid(string code)
        {
            if (code.Length != 2 || code.ToLower() != code)
            {
                return false;
            }
            for (int i = 0; i < UserSettings.Languages.Length; i++)
            {
                if (UserSettings.Languages[i] == code)
                {
                    return false;
                }
            }
            return true;
        }

        private void CreateANewLanguage(string code)
        {
            // Second step: asks for the display name, which must not be blank after trimming, then
            // creates the language.
            ConfirmUI.Get(Localization.GetMods("language_name"), "English", (s) => { return s.Trim().Length > 0; }, () => { }, (s) => { CreateANewLanguage(code, s); }, engine);
        }

        //creates a new language based on the current one
        private void CreateANewLanguage(string code, string name)
        {
            // The new language is written in several places in turn: an entry under "loc" in the
            // mod header, which is saved; the settings language list; the in-memory Languages
            // table; and the mod's language definition for its current language, which is saved
            // too.
            ModHeader mod = selection as ModHeader;
            mod.GetDefinition().GetOrAddChild("loc").GetOrAddChild(code);//add line to header
            mod.Save();//save header

            Main.Settings.AddLanguage(code);

            Localization.Definition.GetChild("Languages").AddOrReplaceValue(new DefValue(code, name), true, true);

            DefValueArray arr = ModDefineEdit.GetLanguageDefinition(mod, mod.Language);
            arr.GetOrAddChild("Languages").AddOrReplaceValue(new DefValue(code, name), true, true);
            ModDefineEdit.SaveLanguageDefinition(mod, arr, mod.Language);
            // Switches the UI to the last entry of UserSettings.Languages.
            SettingsUI.SetLangauge(UserSettings.Languages.Length - 1, engine);

            PopulateButtons();
        }

        /// <summary>
        /// Rejects names shorter than two characters and names containing any invalid path or file
        /// name character for the current platform. Example: "a" fails on length, and a name with a
        /// separator fails the file name check.
        /// </summary>
        public static bool PathCharactersValid(string name)
        {
            if (name.Length < 2)
            {
                return false;
            }
            char[] invalid = Path.GetInvalidPathChars();
            for (int i = 0; i < name.Length; i++)
            {
                for (int u = 0; u < invalid.Length; u++)
                {
                    if (name[i] == invalid[u])
                    {
                        return false;
                    }
                }
            }
            invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < name.Length; i++)
            {
                for (int u = 0; u < invalid.Length; u++)
                {
                    if (name[i] == invalid[u])
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Same checks as PathCharactersValid, used for definition names.
        /// </summary>
        public static bool NameCharactersValid(string name)
        {
            if (name.Length < 2)
            {
                return false;
            }
            char[] invalid = Path.GetInvalidPathChars();
            for (int i = 0; i < name.Length; i++)
            {
                for (int u = 0; u < invalid.Length; u++)
                {
                    if (name[i] == invalid[u])
                    {
                        return false;
                    }
                }
            }
            invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < name.Length; i++)
            {
                for (int u = 0; u < invalid.Length; u++)
                {
                    if (name[i] == invalid[u])
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Mod names must be at least two characters and differ from the localized placeholder
        /// name. They must not match any installed mod's display name exactly, contain no invalid
        /// path or file name characters, and not match any folder name already in the mods
        /// directory.
        /// </summary>
        public static bool NameValid(string name)
        {
            if (name.Length < 2 || name == Localization.GetMods("mod_name"))
            {
                return false;
            }
            GrowArrayRead<ModHeader> mods = ModsManager.All_mods;
            for (int i = 0; i < mods.Count; i++)
            {
                // Comparison is exact, so names that differ only in case count as different.
                if (mods[i].GetName(false) == name)
                {
                    return false;
                }
            }
            char[] invalid = Path.GetInvalidPathChars();
            for (int i = 0; i < name.Length; i++)
            {
                for (int u = 0; u < invalid.Length; u++)
                {
                    if (name[i] == invalid[u])
                    {
                        return false;
                    }
                }
            }
            invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < name.Length; i++)
            {
                for (int u = 0; u < invalid.Length; u++)
                {
                    if (name[i] == invalid[u])
                    {
                        return false;
                    }
                }
            }
            // Checked in addition to the display names, because the new folder is named after the
            // mod.
            var dirs = Directory.GetDirectories(Main.GetModsPath());
            for (int i = 0; i < dirs.Length; i++)
            {
                if (Path.GetFileName(dirs[i]) == name)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Blue help button, reused by name across rebuilds; pressing it opens a fixed help page
        /// through MainMenuUI.OpenLink.
        /// </summary>
        private void GetHelpButton(GrowArray<NamedButton> items)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] != null && buttons[i].Name == "help")
                {
                    items.Add(buttons[i]);
                    buttons[i] = null;
                    return;
                }
            }

            ButtonItem button = ButtonPresets.TextBlue(new ContentRectangle(0, 0, 0, MainData.Size_button), Localization.GetGeneral("help"), engine);
            button.Control.horizontal_alignment = HorizontalAlignment.Stretch;
            button.Control.Margin_local = new FloatSpace(MainData.Margin_content_items);
            button.Control.Opacity = 0;
            collection_buttons.Transfer(button.Control);
            button.Label.horizontal_alignment = HorizontalAlignment.Left;
            button.Label.Margin_local = new FloatSpace(MainData.Margin_content);
            button.Control.OnButtonPress += OpenHelp;

            button.Control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.1f));
            items.Add(new NamedButton("help", button.Control));
        }

        private void OpenHelp()
        {
            MainMenuUI.OpenLink("https://steamcommunity.com/sharedfiles/filedetails/?id=3625062377");
        }

        /// <summary>
        /// Blue button in edit mode that opens the mod's folder in the system file browser.
        /// </summary>
        private void GetExplorerModButton(GrowArray<NamedButton> items)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] != null && buttons[i].Name == "explore")
                {
                    items.Add(buttons[i]);
                    buttons[i] = null;
                    return;
                }
            }

            ButtonItem button = ButtonPresets.TextBlue(new ContentRectangle(0, 0, 0, MainData.Size_button), Localization.GetIO("show_in_explorer"), engine);
            button.Control.horizontal_alignment = HorizontalAlignment.Stretch;
            button.Control.Margin_local = new FloatSpace(MainData.Margin_content_items);
            button.Control.Opacity = 0;
            collection_buttons.Transfer(button.Control);
            button.Label.horizontal_alignment = HorizontalAlignment.Left;
            button.Label.Margin_local = new FloatSpace(MainData.Margin_content);
            button.Control.OnButtonPress += OpenModFolder;

            button.Control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.1f));
            items.Add(new NamedButton("explore", button.Control));
        }

        /// <summary>
        /// Starts explorer.exe on the mod's folder; any exception from starting the process is
        /// caught and ignored, and the screen carries on.
        /// </summary>
        private void OpenModFolder()
        {
            ModHeader mod = selection as ModHeader;
            if (mod == null)
            {
                return;
            }
            try
            {
                System.Diagnostics.Process.Start("explorer.exe", mod.Path);
            }
            catch { }
        }

        /// <summary>
        /// Red delete button used in edit mode and in the detail view of a mod opened from the
        /// list.
        /// </summary>
        private void GetDeleteModButton(GrowArray<NamedButton> items)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] != null && buttons[i].Name == "delete")
                {
                    items.Add(buttons[i]);
                    buttons[i] = null;
                    return;
                }
            }

            ButtonItem button = ButtonPresets.TextClose(new ContentRectangle(0, 0, 0, MainData.Size_button), Localization.GetMods("delete_mod"), engine);
            button.Control.horizontal_alignment = HorizontalAlignment.Stretch;
            button.Control.Margin_local = new FloatSpace(MainData.Margin_content_items);
            button.Control.Opacity = 0;
            collection_buttons.Transfer(button.Control);
            button.Label.horizontal_alignment = HorizontalAlignment.Left;
            button.Label.Margin_local = new FloatSpace(MainData.Margin_content);
            button.Control.OnButtonPress += DeleteMod;

            button.Control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.1f));
            items.Add(new NamedButton("delete", button.Control));
        }

        /// <summary>
        /// Asks for confirmation only if a mod is selected and its folder still exists; the empty
        /// action cancels.
        /// </summary>
        private void DeleteMod()
        {
            ModHeader mod = selection as ModHeader;
            if (mod != null && Directory.Exists(mod.Path))
            {
                ConfirmUI.Get(Localization.GetMods("delete_mod"), Localization.GetInfo("delete_mod"),
                    () =>
                    {

                    },
                    DoDeleteMod, engine);
            }
        }

        /// <summary>
        /// A mod loaded this session is removed from the manager, its folder deletion is queued on
        /// Main.Tasks, and the game reloads. An unloaded mod is removed and deleted at once, and
        /// the screen steps back one level.
        /// </summary>
        private void DoDeleteMod()
        {
            ModHeader mod = selection as ModHeader;
            if (mod == null)
            {
                return;
            }
            if (ModsManager.Loaded(mod.Path))
            {
                ModsManager.RemoveMod(mod);
                Main.Tasks.Add(() => { mod.Delete(); });
                Reload();
            }
            else
            {
                ModsManager.RemoveMod(mod);
                mod.Delete();
                GoBack();
            }
        }

        /// <summary>
        /// Green button in browse mode that starts the create-a-mod prompt; hovering shows an
        /// explaining tooltip.
        /// </summary>
        private void GetCreateAModButton(GrowArray<NamedButton> items)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] != null && buttons[i].Name == "create")
                {
                    items.Add(buttons[i]);
                    buttons[i] = null;
                    return;
                }
            }

            ButtonItem button = ButtonPresets.TextGreen(new ContentRectangle(0, 0, 0, MainData.Size_button), Localization.GetMods("create_a_mod"), engine);
            button.Control.horizontal_alignment = HorizontalAlignment.Stretch;
            button.Control.Margin_local = new FloatSpace(MainData.Margin_content_items);
            button.Control.Opacity = 0;
            collection_buttons.Transfer(button.Control);
            button.Label.horizontal_alignment = HorizontalAlignment.Left;
            button.Label.Margin_local = new FloatSpace(MainData.Margin_content);
            button.Control.OnButtonPress += CreateAMod;
            button.Control.OnMouseStillTime += () =>
            {
                TooltipPreset tool = TooltipPreset.Get(Localization.GetMods("create_a_mod"), engine);
                tool.AddDescription(Localization.GetInfo("create_a_mod"));
                tool.AddToControlAuto(button.Control);
            };

            button.Control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.1f));
            items.Add(new NamedButton("create", button.Control));
        }

        /// <summary>
        /// Prompts for a name checked by NameValid; confirming calls the overload below.
        /// </summary>
        private void CreateAMod()
        {
            ConfirmUI.Get(Localization.GetMods("create_a_mod"), Localization.GetMods("mod_name"), NameValid, () => { }, CreateAMod, engine, null, null, Localization.GetInfo("mod_name"));
        }

        /// <summary>
        /// Creates a folder-backed header named after the mod under the mods directory, adds and
        /// enables it, saves the mod list, then opens the new mod in edit mode on its header and
        /// shows a short usage note.
        /// </summary>
        private void CreateAMod(string name)
        {
            if (!NameValid(name))
            {
                return;
            }
            var header = new ModHeader(Path.Combine(Main.GetModsPath(), name) + Path.DirectorySeparatorChar, name);
            ModsManager.AddMod(header);
            ModsManager.EnableMod(Path.Combine(Main.GetModsPath(), name) + Path.DirectorySeparatorChar, true);
            ModsManager.Save();
            selection = header;
            edit_mod = true;
            // SelectCategory records reload_path, and its Populate call consumes it, turning the
            // new mod back into the edit selection by path.
            SelectCategory("header");
            Populate();
            ConfirmUI.Get(Localization.GetMods("create_a_mod"), Localization.GetMods("usage"), null, () => { }, engine);
        }

        /// <summary>
        /// Blue reload button; it is enabled only while there are unapplied mod changes or a mod is
        /// being edited.
        /// </summary>
        private void GetReloadButton(GrowArray<NamedButton> items)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] != null && buttons[i].Name == "reload")
                {
                    items.Add(buttons[i]);
                    buttons[i] = null;
                    return;
                }
            }

            ButtonItem button = ButtonPresets.TextBlue(new ContentRectangle(0, 0, 0, MainData.Size_button), Localization.GetGeneral("reload"), engine);
            button.Control.horizontal_alignment = HorizontalAlignment.Stretch;
            button.Control.Margin_local = new FloatSpace(MainData.Margin_content_items);
            button.Control.Opacity = 0;
            collection_buttons.Transfer(button.Control);
            button.Label.horizontal_alignment = HorizontalAlignment.Left;
            button.Label.Margin_local = new FloatSpace(MainData.Margin_content);
            button.Control.OnUpdate += () => { button.Control.Enabled = ModsManager.Dirty() || edit_mod; };
            button.Control.OnButtonPress += Reload;
            button.Control.OnMouseStillTime += () =>
            {
                TooltipPreset tool = TooltipPreset.Get(Localization.GetGeneral("reload"), engine);
                tool.AddDescription(Localization.GetInfo("reload_game"));
                tool.AddToControlAuto(button.Control);
            };

            button.Control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.1f));
            items.Add(new NamedButton("reload", button.Control));
        }

        /// <summary>
        /// Static, so dialogs can call it without an instance. It stores the open mod and file for
        /// restoring, queues the reload, replaces the scene with an empty game scene, and reopens
        /// this screen; the tasks are queued in that order.
        /// </summary>
        public static void Reload()
        {
            // The reopened screen's first Populate reads this and goes back into edit mode on the
            // same mod and file.
            reload_path = last_category_mod;
            Main.AddReloadTask();
            Main.AddTask((Main m) =>
            {
                m.engine.CreateScene(new GameScene(NewGameSettings.GetEmpty(), false));
            });
            Main.AddTask((Main m) =>
            {
                Open(m.engine);
            });
        }

        /// <summary>
        /// Red toggle whose text and tooltip show whether pressing it enters or leaves safe mode.
        /// </summary>
        private void GetSafeModeButton(GrowArray<NamedButton> items)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] != null && buttons[i].Name == "safe")
                {
                    items.Add(buttons[i]);
                    buttons[i] = null;
                    return;
                }
            }

            ButtonItem button = ButtonPresets.TextClose(new ContentRectangle(0, 0, 0, MainData.Size_button), 
                Localization.GetMods(ModsManager.safe_mode ? "exit_safe_mode" : "enter_safe_mode"), engine);
            button.Control.horizontal_alignment = HorizontalAlignment.Stretch;
            button.Control.Margin_local = new FloatSpace(MainData.Margin_content_items);
            button.Control.Opacity = 0;
            collection_buttons.Transfer(button.Control);
            button.Label.horizontal_alignment = HorizontalAlignment.Left;
            button.Label.Margin_local = new FloatSpace(MainData.Margin_content);
            button.Control.OnButtonPress += SafeMode;
            button.Control.OnMouseStillTime += () =>
            {
                TooltipPreset tool = TooltipPreset.Get(Localization.GetMods(ModsManager.safe_mode ? "exit_safe_mode" : "enter_safe_mode"), engine);
                tool.AddDescription(Localization.GetInfo("safe_mode"));
                tool.AddToControlAuto(button.Control);
            };

            button.Control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.1f));
            items.Add(new NamedButton("safe", button.Control));
        }

        /// <summary>
        /// Flips the safe mode flag and runs the same queued reload, scene and reopen steps as
        /// Reload, but without restoring an edited mod.
        /// </summary>
        private void SafeMode()
        {
            ModsManager.safe_mode = !ModsManager.safe_mode;
            Main.AddReloadTask();
            Main.AddTask((Main m) =>
            {
                m.engine.CreateScene(new GameScene(NewGameSettings.GetEmpty(), false));
            });
            Main.AddTask((Main m) =>
            {
                Open(m.engine);
            });
        }

        /// <summary>
        /// Example: "trending:map" gives "map". A value without exactly one colon gives null, which
        /// is passed on to the workshop search as the category.
        /// </summary>
        private string GetCategory()
        {
            string[] strs = selected_category.Split(":");
            return strs.Length == 2 ? strs[1] : null;
        }

        /// <summary>
        /// Creates the search bar on the first call and only shows it again on later calls.
        /// PopulateContent hides it for the detail and editor views, so it is re-shown at the start
        /// of every content rebuild.
        /// </summary>
        private void AddSearchBar()
        {
            if (search != null)
            {
                search_control.Mouse_visible = true;
                search_control.Opacity = 1;
                return;
            }

            search_control = TypeBarUI.GetSearch(out search, engine);
            search_control.horizontal_alignment = HorizontalAlignment.Left;
            search_control.vertical_alignment = VerticalAlignment.Stretch;
            search_control.Size_local = new Vector2(Mod_size, 0);
            search_control.Margin_local = new FloatSpace(MainData.Margin_content);
            main_grid.Transfer(search_control, 1, 0);
            // Each change of the typed text rebuilds both panes, which refilters the lists and
            // starts a new workshop query.
            search.OnTypedTextChange += Populate;
        }

        /// <summary>
        /// Returns null when there is no search bar or the trimmed text is empty; MatchesSearch
        /// treats null as "match all".
        /// </summary>
        private string GetSearchText()
        {
            if (search == null)
            {
                return null;
            }
            string str = search.Text.Trim();
            return str == "" ? null : str;
        }

        /// <summary>
        /// Fills the right pane from the current state. Edit mode shows the editor for "header", an
        /// image or a definition. A selected mod shows its detail view. Installed and "my mods"
        /// show local tiles, and waiting results become workshop tiles. Other groups only start a
        /// workshop query and leave the pane empty until results arrive. The result is then laid
        /// out as a tile grid, or as one full-width item.
        /// </summary>
        private void PopulateContent()
        {
            ignore_scroll_save = true;

            AddSearchBar();
            GrowArray<NamedButton> items = new GrowArray<NamedButton>(8);
            // A file path with an unknown ending adds nothing, so the editor area stays empty.
            ModHeader header = edit_mod ? selection as ModHeader : null;
            if (header != null)
            {
                search_control.Mouse_visible = false;
                search_control.Opacity = 0;
                if (selected_category == "header")
                {
                    items.Add(new NamedButton("", ModHeaderEdit.Create(header, collection_content, engine)));
                }
                else if (selected_category.EndsWith(".jpg") || selected_category.EndsWith(".png"))
                {
                    items.Add(new NamedButton("", ModImageView.Create(selected_category, header, collection_content, engine)));
                }
                else if (selected_category.EndsWith(".define"))
                {
                    items.Add(new NamedButton("", ModDefineEdit.Create(selected_category, header, collection_content, engine)));
                }
            }
            else if (selection != null)
            {
                // The search bar is hidden in the detail view because it filters nothing there.
                search_control.Mouse_visible = false;
                search_control.Opacity = 0;
                GetSelectedMod(items);
            }
            else if (selected_category.StartsWith("installed"))
            {
                GetInstalledMods(items);
            }
            else if (selected_category.StartsWith("my_mods"))
            {
                GetMyMods(items);
            }
            else if (results != null)
            {
                // Reached only for workshop groups. The results are turned into tiles and cleared,
                // so the next rebuild of the same category starts a new query.
                for (int i = 0; i < results.Count; i++)
                {
                    AddMod(i, items);
                }
                results = null;
            }
            else if (selected_category.StartsWith("trending"))
            {
                // Only page 1 is requested. The filter from GetCategory and the search text are
                // passed on, and the tiles appear once results is set and the update poll
                // rebuilds.
                ModsManager.SearchWorkshop(ModsManager.SteamSearchSort.Trending,1, GetCategory(), GetSearchText());
            }
            else if (selected_category.StartsWith("top_rated"))
            {
                ModsManager.SearchWorkshop(ModsManager.SteamSearchSort.TopRated, 1, GetCategory(), GetSearchText());
            }
            else if (selected_category.StartsWith("latest_uploads"))
            {
                ModsManager.SearchWorkshop(ModsManager.SteamSearchSort.Latest, 1, GetCategory(), GetSearchText());
            }
            else if (selected_category.StartsWith("friends_mods"))
            {
                ModsManager.SearchWorkshopFriends(1, GetCategory(), GetSearchText());
            }
            else if (selected_category.StartsWith("favorites"))
            {
                ModsManager.SearchWorkshopFavorites(1, GetCategory(), GetSearchText());
            }

            // Tiles reused by AddMod were set to null, so only the rest are closed.
            for (int i = 0; i < mods.Length; i++)
            {
                mods[i]?.Control.CloseWithAnimation(true);
            }
            mods = items.ToArray();

            int y = 0;
            int x = 0;

            // A single item is the layout for the editor and detail views, where the pane height
            // is the item's own height. A single tile is treated the same way.
            if (mods.Length == 1)
            {
                if (mods[0].Control.Opacity == 0)
                {
                    mods[0].Control.Location_local = new Vector2(x, y);
                }
                Animation anim = AnimationPresets.Opacity(1, 0.1f);
                anim.Add(AnimationPresets.Location(new Vector2(x, y), 0.1f));
                mods[0].Control.SetAnimation(anim);
                y = (int)mods[0].Control.Size_local_total.Y;
            }
            else
            {
                // Places tiles left to right and wraps after columns. Example: columns 3 and 7
                // tiles: tiles 0–2 at y 0, 3–5 at y 400, tile 6 at (0, 800). The final step adds
                // 400 for the last row, so the height is 1200. With no tiles the height is still
                // 400.
                for (int i = 0; i < mods.Length; i++)
                {
                    if (mods[i].Control.Opacity == 0)
                    {
                        mods[i].Control.Location_local = new Vector2(x, y);
                    }
                    Animation anim = AnimationPresets.Opacity(1, 0.1f);
                    anim.Add(AnimationPresets.Location(new Vector2(x, y), 0.1f));
                    mods[i].Control.SetAnimation(anim);
                    if (i % columns < columns - 1)
                    {
                        x += Mod_size;
                    }
                    else if (i < mods.Length - 1)
                    {
                        x = 0;
                        y += Mod_size;
                    }
                }
                y += Mod_size;
            }

            // The offset saved for this key is restored after the items are in place, so the key
            // includes the new child count.
            collection_content.Size_local = new Vector2(0, y);
            collection_content.Location_local = new Vector2(0, UIHistory.Get(GetScroll(), 0f));
            collection_content.Parent.Parent.UpdateSize();

            ignore_scroll_save = false;
        }

        /// <summary>
        /// Stacks the detail view in one collection using a running y: header image, name and
        /// creator, action buttons, then stats and description, with separators in between. Each
        /// helper advances y by the height it used, and that total becomes the collection's size.
        /// </summary>
        private void GetSelectedMod(GrowArray<NamedButton> items)
        {
            ModHeader mod = selection as ModHeader;
            ControlCollection outer = new ControlCollection(ContentRectangle.Zero);
            outer.horizontal_alignment = HorizontalAlignment.Stretch;
            outer.Opacity = 0;
            collection_content.Transfer(outer);
            items.Add(new NamedButton("selected mod", outer));
            outer.SetAnimation(AnimationPresets.Opacity(1, 0.1f));
            outer.SetCloseAnimation(AnimationPresets.Opacity(0, 0.1f));

            float y = 0;

            Image image = new Image(mod.GetHeader(engine));
            image.horizontal_alignment = HorizontalAlignment.Center;
            image.Margin_local = new FloatSpace(MainData.Margin_content);
            // The image is zoomed to fit columns * Mod_size by 600, and its height on screen is
            // its size times the zoom.
            image.ZoomFit(columns * Mod_size, 600);
            outer.Transfer(image);
            y += image.Size_local_total.Y * image.Zoom_local;

            AddSeparator(outer, ref y);

            Label text = LabelPresets.GetBold(mod.GetName(false), engine);
            text.horizontal_alignment = HorizontalAlignment.Center;
            text.vertical_alignment = VerticalAlignment.Top;
            text.Location_local = new Vector2(0, y);
            text.Margin_local = new FloatSpace(MainData.Margin_content);
            outer.Transfer(text);
            y += text.Size_local_total.Y;
            text = LabelPresets.GetDefault(mod.Creator_name, engine);
            text.horizontal_alignment = HorizontalAlignment.Center;
            text.vertical_alignment = VerticalAlignment.Top;
            text.Location_local = new Vector2(0, y);
            text.Margin_local = new FloatSpace(MainData.Margin_content);
            text.Opacity = 0.75f;
            outer.Transfer(text);
            y += text.Size_local_total.Y;

            AddModButtons(mod, outer, ref y);
            AddSeparator(outer, ref y);

            AddStat(Localization.GetMods("categories"), mod.GetCategoriesList(), outer, ref y);
            AddStat(Localization.GetMods("version_mod"), mod.GetVersionMod(), outer, ref y);
            AddStat(Localization.GetMods("version_game"), mod.GetVersionGame(), outer, ref y);
            AddSeparator(outer, ref y);
            AddModDescription(mod, outer, ref y);
            AddSeparator(outer, ref y);

            // Vector2(y) sets both components to y; the collection stretches horizontally, so only
            // the height is used.
            outer.Size_local = new Vector2(y);
        }

        /// <summary>
        /// Builds the action row in a grid that grows by one auto column per extra button, adding
        /// up the widths in x so the row can be centred. The enable/disable button is always there.
        /// The edit button appears for the user's own mods or mods without a creator, unless
        /// SteamManager.Steam_deck is set. A workshop button appears for uploaded mods.
        /// </summary>
        private void AddModButtons(ModHeader header, ControlCollection parent, ref float y)
        {
            Grid buttons = new Grid(new ContentRectangle(0, y, 0, 0), 1, 1);
            buttons.horizontal_alignment = HorizontalAlignment.Center;
            parent.Transfer(buttons);
            int x = 0;


            if (ModsManager.Enabled(header.Path))
            {
                ButtonItem button = ButtonPresets.TextClose(ContentRectangle.Zero, Localization.GetMods("disable_mod"), engine);
                button.Control.vertical_alignment = VerticalAlignment.Stretch;
                // Width is the text width plus one content margin on each side.
                button.Control.Size_local = new Vector2(button.Label.GetSizeText.X + MainData.Margin_content * 2);
                button.Control.Margin_local = new FloatSpace(MainData.Margin_content_items, 0);
                buttons.Transfer(button.Control, 0, 0);
                x += (int)button.Control.Size_local_total.X;

                button.Control.OnButtonPress += () =>
                {
                    ToggleMod(header);
                };
            }
            else
            {
                ButtonItem button = ButtonPresets.TextGreen(ContentRectangle.Zero, Localization.GetMods("enable_mod"), engine);
                button.Control.vertical_alignment = VerticalAlignment.Stretch;
                button.Control.Size_local = new Vector2(button.Label.GetSizeText.X + MainData.Margin_content * 2);
                button.Control.Margin_local = new FloatSpace(MainData.Margin_content_items, 0);
                buttons.Transfer(button.Control, 0, 0);
                x += (int)button.Control.Size_local_total.X;

                button.Control.OnButtonPress += () =>
                {
                    ToggleMod(header);
                };
            }

            if (header.Creator == Main.User || header.Creator == "")
            {
                if (!SteamManager.Steam_deck)
                {
                    ButtonItem button = ButtonPresets.TextGreen(ContentRectangle.Zero, Localization.GetMods("edit_mod"), engine);
                    button.Control.vertical_alignment = VerticalAlignment.Stretch;
                    button.Control.Size_local = new Vector2(button.Label.GetSizeText.X + MainData.Margin_content * 2);
                    button.Control.Margin_local = new FloatSpace(MainData.Margin_content_items, 0);
                    buttons.AddColumn(SizeType.Auto);
                    buttons.Transfer(button.Control, 1, 0);
                    x += (int)button.Control.Size_local_total.X;

                    button.Control.OnButtonPress += () =>
                    {
                        EditMod(header);
                    };
                }
            }

            if (header.UploadedToSteam())
            {
                ButtonItem button = ButtonPresets.IconGreen(ContentRectangle.Zero, MainData.Icon_social_steam, engine);
                button.Control.vertical_alignment = VerticalAlignment.Stretch;
                button.Control.Size_local = new Vector2(MainData.Size_button);
                button.Control.Margin_local = new FloatSpace(MainData.Margin_content_items, 0);
                button.Icon.Zoom_local = 0.25f;
                buttons.AddColumn(SizeType.Auto);
                // Put in the last column, which is column 1 or 2 depending on whether the edit
                // button was added.
                buttons.Transfer(button.Control, buttons.Columns_count - 1, 0);
                x += (int)button.Control.Size_local_total.X;

                button.Control.OnButtonPress += () =>
                {
                    ActivateGameOverlayToWebPage("https://steamcommunity.com/sharedfiles/filedetails/?id=" + header.GetSteamID());
                };
            }

            // The row is as wide as its buttons together and one button high.
            buttons.Size_local = new Vector2(x, MainData.Size_button);

            y += buttons.Size_local_total.Y;
        }

        /// <summary>
        /// Flips whether the mod is enabled, saves the list and rebuilds only the right pane, which
        /// also updates the enable/disable button in the detail view.
        /// </summary>
        private void ToggleMod(ModHeader header)
        {
            ModsManager.EnableMod(header.Path, !ModsManager.Enabled(header.Path));
            ModsManager.Save();
            PopulateContent();
        }

        /// <summary>
        /// Shows the description entries in their stored order: "text" values as wrapped text and
        /// "image" values as images from the mod; other names are skipped, as is a missing
        /// description.
        /// </summary>
        private void AddModDescription(ModHeader header, ControlCollection parent, ref float y)
        {
            DefValueArray arr = header.GetDescription();
            if (arr == null)
            {
                return;
            }
            for (int i = 0; i < arr.Values.Count; i++)
            {
                if (arr.Values[i].name == "text")
                {
                    AddDescription(arr.Values[i].value, parent, ref y);
                }
                else if (arr.Values[i].name == "image")
                {
                    AddImage(header.TryGetImage(arr.Values[i].value, engine), parent, ref y);
                }
            }
        }

        private void AddDescription(string text, ControlCollection parent, ref float y)
        {
            // Wrap width is one column less than the grid, minus both margins. Example: 3 columns
            // gives 800 minus two margins.
            LongText desc = LabelPresets.GetText(text, engine, (columns - 1) * Mod_size - MainData.Margin_content * 2);
            desc.horizontal_alignment = HorizontalAlignment.Center;
            desc.vertical_alignment = VerticalAlignment.Top;
            desc.Margin_local = new FloatSpace(MainData.Margin_content);
            desc.Location_local = new Vector2(0, y);
            parent.Transfer(desc);
            y += desc.Size_local_total.Y;
        }

        /// <summary>
        /// Missing images are skipped without taking space; others fit within the grid width and
        /// 600 high, like the header image.
        /// </summary>
        private void AddImage(ISpriteUI image, ControlCollection parent, ref float y)
        {
            if (image == null)
            {
                return;
            }
            Image img = new Image(image);
            img.horizontal_alignment = HorizontalAlignment.Center;
            img.Margin_local = new FloatSpace(MainData.Margin_content);
            img.ZoomFit(columns * Mod_size, 600);
            img.Location = new Vector2(0, y);
            parent.Transfer(img);
            y += img.Size_local_total.Y * img.Zoom_local;
        }

        /// <summary>
        /// One row: a dimmed right-aligned name, an arrow in an auto-sized middle column, and a
        /// bold left-aligned value; the two outer columns share the remaining width by weight.
        /// </summary>
        private void AddStat(string left, string right, ControlCollection parent, ref float y)
        {
            Grid g = new Grid(new ContentRectangle(0, y, 0, MainData.Size_button), 3, 1, SizeType.Weight);
            g.horizontal_alignment = HorizontalAlignment.Stretch;
            g.SetColumn(1, SizeType.Auto, 1);
            parent.Transfer(g);
            Label label;
            Image image;

            label = LabelPresets.GetDefault(left, engine);
            label.horizontal_alignment = HorizontalAlignment.Right;
            label.vertical_alignment = VerticalAlignment.Top;
            label.Margin_local = new FloatSpace(MainData.Margin_content);
            label.Opacity = 0.75f;
            g.Transfer(label, 0, 0);

            image = new Image(MainData.Icon_right);
            image.horizontal_alignment = HorizontalAlignment.Center;
            image.vertical_alignment = VerticalAlignment.Center;
            g.Transfer(image, 1, 0);

            label = LabelPresets.GetBold(right, engine, LabelPresets.Color_stats);
            label.horizontal_alignment = HorizontalAlignment.Left;
            label.vertical_alignment = VerticalAlignment.Top;
            label.Margin_local = new FloatSpace(MainData.Margin_content);
            g.Transfer(label, 2, 0);

            y += g.Size_local_total.Y;
        }

        /// <summary>
        /// Horizontal rule placed at y and stretched to the width; it advances y by its height with
        /// margins.
        /// </summary>
        private void AddSeparator(ControlCollection parent, ref float y)
        {
            Image sep = new Image(MainData.Panel_load_separator);
            sep.horizontal_alignment = HorizontalAlignment.Stretch;
            sep.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content * 2);
            sep.Location_local = new Vector2(0, y);
            parent.Transfer(sep);
            y += sep.Size_local_total.Y;
        }

        /// <summary>
        /// Local tiles for installed mods, in ModsManager's sorted order, filtered by category and
        /// search text.
        /// </summary>
        private void GetInstalledMods(GrowArray<NamedButton> items)
        {
            GrowArrayRead<ModHeader> mods = ModsManager.GetSortedMods();
            for (int i = 0; i < mods.Count; i++)
            {
                if (CategoryValid(mods[i].Categories, selected_category, mods[i].GetName(false)))
                {
                    AddMod(mods[i], items);
                }
            }
        }

        /// <summary>
        /// Like GetInstalledMods, but keeps only mods whose creator is the current user.
        /// </summary>
        private void GetMyMods(GrowArray<NamedButton> items)
        {
            GrowArrayRead<ModHeader> mods = ModsManager.GetSortedMods();
            for (int i = 0; i < mods.Count; i++)
            {
                if (CategoryValid(mods[i].Categories, selected_category, mods[i].GetName(false)) && mods[i].Creator == Main.User)
                {
                    AddMod(mods[i], items);
                }
            }
        }

        /// <summary>
        /// A selection ending in "all" accepts every mod; otherwise a mod matches if the selection
        /// ends with one of its categories. In both cases the search text must match too. Example:
        /// categories {"map","loc"} and "installed:map" match. The same test works for a bare
        /// filter such as "map" passed by CountMods.
        /// </summary>
        private bool CategoryValid(string[] categories, string selected_category, string name)
        {
            if (selected_category.EndsWith("all"))
            {
                return MatchesSearch(name);
            }
            for (int i = 0; i < categories.Length; i++)
            {
                if (selected_category.EndsWith(categories[i]))
                {
                    return MatchesSearch(name);
                }
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive substring match on the mod's name; no search text matches everything.
        /// </summary>
        private bool MatchesSearch(string name)
        {
            string search = GetSearchText();
            if (search == null)
            {
                return true;
            }
            return name.ToLower().Contains(search.ToLower());
        }

        /// <summary>
        /// Builds or reuses one workshop result tile, keyed by its published file id string. The
        /// icon can still be loading, so a transparent placeholder polls the result set each frame
        /// until the icon arrives. A press opens the local mod if it is installed, otherwise the
        /// workshop page in the overlay.
        /// </summary>
        private void AddMod(int id, GrowArray<NamedButton> items)
        {
            // Kept in a local because the static results is set to null right after the tiles are
            // built, while the icon poll below keeps using it.
            SteamQueryResults _results = results;
            PublishedFileId_t _id = _results.GetId(id);
            ISpriteUI icon = _results.GetIcon(id);
            DefValueArray data = _results.GetMetadata(id);

            // A tile with the same id is reused unchanged, so its icon and button state come from
            // when it was built.
            for (int i = 0; i < mods.Length; i++)
            {
                if (mods[i] != null && mods[i].Name == _id.ToString())
                {
                    items.Add(mods[i]);
                    mods[i] = null;
                    return;
                }
            }
            ControlCollection content;
            var button = ButtonPresets.GetBlack(new ContentRectangle(0, 0, 400, 400), engine, out content);
            content.Mouse_visible = true;
            button.Opacity = 0;
            collection_content.Transfer(button);
            button.OnButtonPress += () =>
            {
                ModHeader mod = ModsManager.GetMod(_id);
                if (mod != null)
                {
                    selection = mod;
                    Populate();
                }
                else
                {
                    ActivateGameOverlayToWebPage($"https://steamcommunity.com/sharedfiles/filedetails/?id={_id}");
                }
            };

            Image preview = new Image(ContentRectangle.Stretched, icon ?? MainData.Icon_close);
            preview.Margin_local = new FloatSpace(MainData.Margin_content_items);
            content.Transfer(preview);
            // The poll runs on every update; once the icon is there, the graphic is replaced and
            // faded in.
            if (icon == null)
            {
                preview.Opacity = 0;
                preview.OnUpdate += () =>
                {
                    ISpriteUI header = _results.GetIcon(id);
                    if (header != null)
                    {
                        preview.Graphics = header;
                        preview.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
                    }
                };
            }

            Grid grid = new Grid(ContentRectangle.Stretched, 1, 3, SizeType.Weight);
            grid.SetRow(0, SizeType.Pixels, MainData.Size_button);
            grid.SetRow(2, SizeType.Pixels, MainData.Size_button);
            content.Transfer(grid);

            Panel panel = new Panel(ContentRectangle.Zero, MainData.Panel_button_black);
            panel.horizontal_alignment = HorizontalAlignment.Center;
            panel.vertical_alignment = VerticalAlignment.Stretch;
            panel.use_multi_texture = true;
            grid.Transfer(panel, 0, 0);
            Label label = LabelPresets.GetBold(data.GetString("name", ""), engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            grid.Transfer(label, 0, 0);
            panel.Size_local = new Vector2(label.GetSizeText.X + MainData.Margin_content * 2);

            panel = new Panel(ContentRectangle.Zero, MainData.Panel_button_black);
            panel.horizontal_alignment = HorizontalAlignment.Center;
            panel.vertical_alignment = VerticalAlignment.Stretch;
            panel.use_multi_texture = true;
            grid.Transfer(panel, 0, 2);
            label = LabelPresets.GetDefault(data.GetString("creator_name", ""), engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            grid.Transfer(label, 0, 2);
            panel.Size_local = new Vector2(label.GetSizeText.X + MainData.Margin_content * 2);

            if (ModsManager.Enabled(_id))
            {
                ButtonItem _enabled = ButtonPresets.IconClose(new ContentRectangle(0, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_close, engine);
                _enabled.Control.horizontal_alignment = HorizontalAlignment.Right;
                _enabled.Control.vertical_alignment = VerticalAlignment.Center;
                grid.Transfer(_enabled.Control, 0, 2);
                _enabled.Control.OnMouseStillTime += () =>
                {
                    TooltipPreset tool = TooltipPreset.Get(Localization.GetMods("disable_mod"), engine);
                    tool.AddToControlAbove(_enabled.Control);
                };
                _enabled.Control.OnButtonPress += () =>
                {
                    ModHeader mod = ModsManager.GetMod(_id);
                    if (mod == null)
                    {
                        return;
                    }
                    // The tile is removed before ToggleMod rebuilds the pane, so it is built fresh
                    // with the enable button instead of being reused with the disable button.
                    RemoveControl(_id.ToString());
                    ToggleMod(mod);
                };
            }
            else
            {
                ButtonItem _enabled = ButtonPresets.IconGreen(new ContentRectangle(0, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_add, engine);
                _enabled.Control.horizontal_alignment = HorizontalAlignment.Right;
                _enabled.Control.vertical_alignment = VerticalAlignment.Center;
                grid.Transfer(_enabled.Control, 0, 2);
                _enabled.Control.OnMouseStillTime += () =>
                {
                    TooltipPreset tool = TooltipPreset.Get(Localization.GetMods("enable_mod"), engine);
                    tool.AddToControlAbove(_enabled.Control);
                };

                _enabled.Control.OnButtonPress += () =>
                {
                    // The spinner and the disabled tile appear only if Subscribe returns true. The
                    // id goes into loading so a rebuilt tile shows the same state until
                    // RemoveControl takes it out.
                    if (ModsManager.Subscribe(_id))
                    {
                        IControl spinner = LoadingIcon.GetControl();
                        spinner.horizontal_alignment = HorizontalAlignment.Center;
                        spinner.vertical_alignment = VerticalAlignment.Center;
                        content.Transfer(spinner);
                        button.Enabled = false;
                        loading.Add(_id.ToString());
                    }
                };

                // Covers tiles rebuilt while a subscribe for this id is still listed in loading.
                if (loading.Contains(_id.ToString()))
                {
                    IControl spinner = LoadingIcon.GetControl();
                    spinner.horizontal_alignment = HorizontalAlignment.Center;
                    spinner.vertical_alignment = VerticalAlignment.Center;
                    content.Transfer(spinner);
                    button.Enabled = false;
                }
            }

            items.Add(new NamedButton(_id.ToString(), button));
        }

        /// <summary>
        /// Builds or reuses the tile for an installed mod, keyed by its folder path. A press opens
        /// the detail view; the toggle and edit icons act on the mod directly.
        /// </summary>
        private void AddMod(ModHeader header, GrowArray<NamedButton> items)
        {
            for (int i = 0; i < mods.Length; i++)
            {
                if (mods[i] != null && mods[i].Name == header.Path)
                {
                    items.Add(mods[i]);
                    mods[i] = null;
                    return;
                }
            }
            ControlCollection content;
            var button = ButtonPresets.GetBlack(new ContentRectangle(0, 0, 400, 400), engine, out content);
            content.Mouse_visible = true;
            button.Opacity = 0;
            collection_content.Transfer(button);
            button.OnButtonPress += () =>
            {
                selection = header;
                Populate();
            };

            Image preview = new Image(ContentRectangle.Stretched, header.GetIcon(engine));
            preview.Margin_local = new FloatSpace(MainData.Margin_content_items);
            content.Transfer(preview);

            Grid grid = new Grid(ContentRectangle.Stretched, 1, 3, SizeType.Weight);
            grid.SetRow(0, SizeType.Pixels, MainData.Size_button);
            grid.SetRow(2, SizeType.Pixels, MainData.Size_button);
            content.Transfer(grid);

            Panel panel = new Panel(ContentRectangle.Zero, MainData.Panel_button_black);
            panel.horizontal_alignment = HorizontalAlignment.Center;
            panel.vertical_alignment = VerticalAlignment.Stretch;
            panel.use_multi_texture = true;
            grid.Transfer(panel, 0, 0);
            Label label = LabelPresets.GetBold(header.GetName(false), engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            grid.Transfer(label, 0, 0);
            panel.Size_local = new Vector2(label.GetSizeText.X + MainData.Margin_content * 2);

            panel = new Panel(ContentRectangle.Zero, MainData.Panel_button_black);
            panel.horizontal_alignment = HorizontalAlignment.Center;
            panel.vertical_alignment = VerticalAlignment.Stretch;
            panel.use_multi_texture = true;
            grid.Transfer(panel, 0, 2);
            label = LabelPresets.GetDefault(header.Creator_name, engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            grid.Transfer(label, 0, 2);
            panel.Size_local = new Vector2(label.GetSizeText.X + MainData.Margin_content * 2);

            if (ModsManager.Enabled(header.Path))
            {
                ButtonItem _enabled = ButtonPresets.IconClose(new ContentRectangle(0, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_close, engine);
                _enabled.Control.horizontal_alignment = HorizontalAlignment.Right;
                _enabled.Control.vertical_alignment = VerticalAlignment.Center;
                grid.Transfer(_enabled.Control, 0, 2);
                _enabled.Control.OnMouseStillTime += () =>
                {
                    TooltipPreset tool = TooltipPreset.Get(Localization.GetMods("disable_mod"), engine);
                    tool.AddToControlAbove(_enabled.Control);
                };

                _enabled.Control.OnButtonPress += () =>
                {
                    // Removing the tile first makes the rebuild after the toggle create a new tile
                    // showing the new enabled state.
                    RemoveControl(header.Path);
                    ToggleMod(header);
                };
            }
            else
            {
                ButtonItem _enabled = ButtonPresets.IconGreen(new ContentRectangle(0, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_add, engine);
                _enabled.Control.horizontal_alignment = HorizontalAlignment.Right;
                _enabled.Control.vertical_alignment = VerticalAlignment.Center;
                grid.Transfer(_enabled.Control, 0, 2);
                _enabled.Control.OnMouseStillTime += () =>
                {
                    TooltipPreset tool = TooltipPreset.Get(Localization.GetMods("enable_mod"), engine);
                    tool.AddToControlAbove(_enabled.Control);
                };

                _enabled.Control.OnButtonPress += () =>
                {
                    RemoveControl(header.Path);
                    ToggleMod(header);
                };
            }

            // Same rule as the detail view: only the user's own or creator-less mods get an edit
            // icon, and none while SteamManager.Steam_deck is set.
            if (header.Creator == Main.User || header.Creator == "")
            {
                if (!SteamManager.Steam_deck)
                {
                    Button _edit = ButtonPresets.IconGreen(new ContentRectangle(0, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_select, engine).Control;
                    _edit.vertical_alignment = VerticalAlignment.Center;
                    grid.Transfer(_edit, 0, 2);
                    _edit.OnMouseStillTime += () =>
                    {
                        TooltipPreset tool = TooltipPreset.Get(Localization.GetMods("edit_mod"), engine);
                        tool.AddToControlAbove(_edit);
                    };

                    _edit.OnButtonPress += () =>
                    {
                        EditMod(header);
                    };
                }
            }

            items.Add(new NamedButton(header.Path, button));
        }

        /// <summary>
        /// Enters edit mode on the mod. It remembers the current category for GoBack and calls
        /// header.GenerateDefines, then opens the header editor. After that it stores "path|header"
        /// in reload_path, so the next Populate selects the mod again by path.
        /// </summary>
        private void EditMod(ModHeader header)
        {
            last_category = selected_category;
            selection = header;
            edit_mod = true;

            header.GenerateDefines();

            // Runs in edit mode, so SelectCategory keeps the selection and fills the panes right
            // away.
            SelectCategory("header");
            reload_path = header.Path + "|" + selected_category;
        }

        /// <summary>
        /// Drops the name from loading and closes the first tile with that name, setting its entry
        /// to null so the next rebuild creates a new one; names with no tile do nothing.
        /// </summary>
        private void RemoveControl(string name)
        {
            loading.Remove(name);
            for (int i = 0; i < mods.Length; i++)
            {
                if (mods[i] != null && mods[i].Name == name)
                {
                    mods[i].Control.CloseWithAnimation(true);
                    mods[i] = null;
                    return;
                }
            }
        }
    }
}
