/*
 * Builds and runs the main-menu settings screen: a header, four category tabs, a scrolling list of
 * setting rows and a bottom bar with back, default, revert and apply. Edits go into working copies
 * (new_settings, new_keys). original_settings and original_keys keep the state at opening, so
 * CanRevert compares against that snapshot, while CanApply compares against the live Main.Settings
 * and engine keys. Each category switch clears the rows and rebuilds them through a Populate
 * method. Those methods stack rows by a running y offset and register focus targets in nav.
 * Update, hooked on the root control, handles gamepad shortcuts every frame.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using JALVOTRO;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using KeyState = JALVOTRO.Utility.KeyState;

namespace IXVIRO.UI.MainMenu
{
    public class SettingsUI
    {
        /// <summary>
        /// Height of each of the two button bars inside the panel: one button plus a content margin
        /// above and below. For example, a Size_button of 40 and a Margin_content of 10 give 60.
        /// </summary>
        public static int Height_bottom_buttons { get { return MainData.Size_button + MainData.Margin_content * 2; } }


        GameEngine engine;

        /// <summary>
        /// Root control handed to MainMenuBack in Open. Its OnUpdate drives Update, its Zoom_local
        /// follows the UI zoom setting, and closing it saves Main.Settings.
        /// </summary>
        ControlCollection main_control;

        /// <summary>
        /// Container for the rows of the current category; it scrolls inside the panel. Every
        /// SelectCategory clears and refills it, and each Populate method sets its height to the
        /// final y offset.
        /// </summary>
        private ControlCollection items;

        /// <summary>
        /// Each label paired with the localization key it was built from, so Apply and SetLangauge
        /// can re-read every text through Localization.GetGeneral after a language change. Category
        /// tabs add two entries each, and bottom buttons add one.
        /// </summary>
        private GrowArray<Tuple<Label, string>> labels;

        private Label label_header;
        private Button[] categories;
        /// <summary>
        /// Index of the shown tab: 0 general, 1 graphics, 2 controls, 3 audio. Apply, Revert,
        /// Default and SetSettingsByCategory all branch on it.
        /// </summary>
        private int current_category;

        /// <summary>
        /// Values from a fresh UserSettings with first-time settings and a guessed zoom; Default
        /// copies the current category's fields from here.
        /// </summary>
        private UserSettings default_settings;
        /// <summary>
        /// Snapshot of Main.Settings taken when the screen opened. Rows use it for their "changed"
        /// marker, and Revert copies its fields back into new_settings.
        /// </summary>
        private UserSettings original_settings;
        /// <summary>
        /// Working copy that the row setters edit. Apply passes it to Main.Settings.Apply.
        /// </summary>
        private UserSettings new_settings;
        /// <summary>
        /// Key bindings as they were on opening. Revert restores them for the controls tab, and
        /// KeyChanged compares each row against them.
        /// </summary>
        private KeyData[] original_keys;
        /// <summary>
        /// Working copy of the key bindings that rebinding, Revert and Default replace. Apply hands
        /// it to engine.Keys.OverrideKeys.
        /// </summary>
        private KeyData[] new_keys;
        /// <summary>
        /// Seconds the accept input has been held with a gamepad while there are changes to apply.
        /// Past one second, Update calls Apply.
        /// </summary>
        private float accept_timer = 0;

        /// <summary>
        /// Navigable controls of the current rows in list order. SelectCategory clears it before
        /// repopulating and passes it to NewGameUI.SetupNavigation afterwards.
        /// </summary>
        private GrowArray<IControl> nav;

        /// <summary>
        /// Scroll settings from the vertical scroll built in GetBack. Row mouse-enter handlers call
        /// its focus with their row grid.
        /// </summary>
        private ScrollSettings settings;


        /// <summary>
        /// The order matters: the settings and key copies must exist before GetMainControl and
        /// GetBack build controls that read them, and GetBack must create items before
        /// SelectCategory fills it. The last tab is restored from UIHistory with force set. Force
        /// is needed because current_category starts at 0, and without it a restored value of 0
        /// would skip populating.
        /// </summary>
        private SettingsUI(GameEngine engine)
        {
            StateLog.SetState("Entered Settings", true);

            this.engine = engine;
            nav = new GrowArray<IControl>(8);

            // Two separate copies, so edits to new_settings never reach the snapshot that revert
            // and the changed markers compare against.
            original_settings = Main.Settings.Copy();
            new_settings = Main.Settings.Copy();

            labels = new GrowArray<Tuple<Label, string>>(8);

            // The default values are built once per screen, with first-time settings applied and
            // the UI zoom guessed from the engine rather than fixed.
            default_settings = new UserSettings();
            default_settings.ApplyFirstTimeSettings(this.engine);
            default_settings.ui_zoom = UserSettings.GuessZoom(engine);

            original_keys = Copy(engine.Keys.Key_data);
            new_keys = Copy(engine.Keys.Key_data);

            GetMainControl();

            GetBack();

            SelectCategory(UIHistory.Get("settings_c", 0), true);
        }



        /// <summary>
        /// Opens the shared menu backdrop first, then shows the root control of a new instance. The
        /// instance lives on only through the handlers attached to its controls.
        /// </summary>
        public static void Open(GameEngine engine)
        {
            MainMenuBack.Open(engine);
            MainMenuBack.Show(new SettingsUI(engine).main_control);
        }



        /// <summary>
        /// Copies into a new array, so later assignments to entries of one array (rebinding,
        /// clearing a conflicting key) do not touch the other.
        /// </summary>
        private KeyData[] Copy(KeyData[] keys)
        {
            KeyData[] k = new KeyData[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                k[i] = keys[i];
            }
            return k;
        }

        /// <summary>
        /// Runs every frame through main_control.OnUpdate. The checks run in priority order, and
        /// each shortcut returns early so that only one acts per frame.
        /// </summary>
        private void Update()
        {
            // Once the control is detached or closing, it stops taking mouse input and ignores all
            // shortcuts.
            if (main_control.Ui == null || main_control.Closing)
            {
                main_control.Mouse_visible = false;
                return;
            }

            if (Main.BlockInput())
                return;

            if (Hotkeys.BackPressed())
            {
                GoBack();
                return;
            }

            // Hold-to-apply is only for gamepads. Each frame the accept input stays pressed while
            // CanApply is true, the frame time is added. For example, at 60 frames per second the
            // sum passes 1 after 61 frames, and from then on Apply runs each frame the hold
            // continues. This branch returns before the timer reset, so the sum survives only
            // while the hold lasts.
            if (Hotkeys.AcceptPressed() && CanApply() && engine.Keys.control_type == ControlType.Gamepad)
            {
                accept_timer += main_control.Ui.Frame_time;
                if (accept_timer > 1f)
                {
                    Apply();
                }
                return;
            }
            else
            {
                // These gamepad face buttons map to the Default and Revert bottom buttons. Revert
                // only fires when the current tab has changes.
                if (Hotkeys.GamePadYPressed())
                {
                    Default();
                    return;
                }
                if (Hotkeys.GamePadXPressed() && CanRevert())
                {
                    Revert();
                    return;
                }

                // Cycles the tabs with wrap-around. Adding categories.Length before subtracting
                // keeps the value non-negative: from tab 0 with 4 tabs, (0 + 4 - 1) % 4 = 3, and
                // Next from 3 gives (3 + 1) % 4 = 0.
                if (main_control.Ui.Navigation.Last_pressed)
                {
                    SelectCategory((current_category + categories.Length - 1) % categories.Length);
                    return;
                }
                else if (main_control.Ui.Navigation.Next_pressed)
                {
                    SelectCategory((current_category + 1) % categories.Length);
                    return;
                }

                // Reached only on frames with no shortcut acting, including frames where accept is
                // released, so the hold timer starts over.
                accept_timer = 0;
            }
        }

        /// <summary>
        /// With pending changes, asks whether to apply them. Declining leaves without applying, and
        /// agreeing applies then leaves. In both cases DoGoBack still saves Main.Settings, which
        /// already holds any values the live setters wrote.
        /// </summary>
        private void GoBack()
        {
            if (CanApply())
            {
                ConfirmUI.Get(Localization.GetMainMenu("apply_settings"),
                    null,
                    DoGoBack,
                    () => 
                    {
                        Apply();
                        DoGoBack();
                    },
                    engine);
            }
            else
            {
                DoGoBack();
            }
        }

        /// <summary>
        /// Saves settings and hotkeys before switching screens to the main menu.
        /// </summary>
        private void DoGoBack()
        {
            Main.Settings.Save(engine);
            Hotkeys.Save();
            MainMenuUI.Open(engine);
        }


        /// <summary>
        /// Compares the working state with what is live, not with the opening snapshot. A different
        /// key count, or any key whose Same check fails, counts as a change before the settings are
        /// compared. After Apply copies everything in, this becomes false until the next edit.
        /// </summary>
        private bool CanApply()
        {
            if (new_keys.Length != engine.Keys.Key_data.Length)
            {
                return true;
            }

            for (int i = 0; i < new_keys.Length; i++)
            {
                if (!new_keys[i].Same(engine.Keys.Key_data[i]))
                {
                    return true;
                }
            }

            return !new_settings.Same(Main.Settings);
        }

        /// <summary>
        /// Pushes new_settings into Main.Settings and new_keys into the engine. It then rebuilds
        /// the current tab so the rows reflect the applied values, and re-reads every registered
        /// label and the header, since the language may have changed. On the audio tab it also
        /// resets the background volume to audio × music through GameEngine.Last.
        /// </summary>
        private void Apply()
        {
            Main.Settings.Apply(new_settings, engine);
            if (current_category == 3)
            {
                GameEngine.Last.Sound_system.SetBackgroundVolume(Main.Settings.audio * Main.Settings.music);
            }
            
            engine.Keys.OverrideKeys(new_keys);

            // Syncs the screen's own zoom with the applied UI zoom before the rows are rebuilt.
            main_control.Zoom_local = Main.Settings.ui_zoom;
            SelectCategory(current_category, true);

            for (int i = 0; i < labels.Count; i++) // localization change
            {
                labels[i].Item1.Text = Localization.GetGeneral(labels[i].Item2);
            }

            // Same prefix as the header built in GetBack, followed by the localized title.
            string s = "<!cicon_cogwheel_x2> ";
            label_header.Text = s + Localization.GetMainMenu("settings");
        }

        /// <summary>
        /// Reports whether the working values differ from the opening snapshot for one tab, the
        /// current tab by default. Category tabs call it per tab for their marker icon, and the
        /// revert button calls it to enable itself. Each branch lists exactly the fields that
        /// SetSettingsByCategory copies for that tab.
        /// </summary>
        private bool CanRevert(int category_override = -1)
        {
            if (category_override == -1)
            {
                category_override = current_category;
            }

            if (category_override == 0) // general
            {
                return new_settings.language != original_settings.language ||
                    new_settings.ui_zoom != original_settings.ui_zoom ||
                    new_settings.run_in_background != original_settings.run_in_background ||
                    new_settings.analytics != original_settings.analytics ||
                    new_settings.tutorial != original_settings.tutorial ||
                    new_settings.real_clock != original_settings.real_clock ||
                    new_settings.tooltip_delay != original_settings.tooltip_delay ||
                    new_settings.screen_blink != original_settings.screen_blink ||
                    new_settings.zoom_to_cursor != original_settings.zoom_to_cursor ||
                    new_settings.edge_scrolling != original_settings.edge_scrolling ||
                    new_settings.camera_speed != original_settings.camera_speed ||
                    new_settings.ui_zoom_mouse != original_settings.ui_zoom_mouse ||
                    new_settings.custom_cursor != original_settings.custom_cursor ||
                    new_settings.custom_cursor_color != original_settings.custom_cursor_color ||
                    new_settings.lock_cursor != original_settings.lock_cursor ||
                    new_settings.mouse_sensitivity != original_settings.mouse_sensitivity ||
                    new_settings.mouse_movement != original_settings.mouse_movement ||
                    new_settings.autosaves != original_settings.autosaves ||
                    new_settings.autosaves_interval != original_settings.autosaves_interval ||
                    new_settings.metric != original_settings.metric ||
                    new_settings.currency != original_settings.currency ||
                    new_settings.date_format != original_settings.date_format;
            }
            else if (category_override == 1) // graphics
            {
                return new_settings.resolution != original_settings.resolution ||
                    new_settings.fullscreen != original_settings.fullscreen ||
                    new_settings.borderless != original_settings.borderless ||
                    new_settings.vsync != original_settings.vsync ||
                    new_settings.fps_cap != original_settings.fps_cap ||
                    new_settings.day_night != original_settings.day_night ||
                    new_settings.fireworks != original_settings.fireworks ||
                    new_settings.chromatic != original_settings.chromatic ||
                    new_settings.world_quality != original_settings.world_quality ||
                    new_settings.world_resolution != original_settings.world_resolution ||
                    new_settings.road_rail_quality != original_settings.road_rail_quality ||
                    new_settings.road_rail_draw_distance != original_settings.road_rail_draw_distance ||
                    new_settings.vehicles_quality != original_settings.vehicles_quality ||
                    new_settings.vehicles_scale != original_settings.vehicles_scale;

            }
            else if (category_override == 2) // controls
            {
                // The controls tab compares key bindings rather than settings. A different count
                // or any differing entry is a change; otherwise it falls through to false.
                if (new_keys.Length != original_keys.Length)
                {
                    return true;
                }
                for (int i = 0; i < new_keys.Length; i++)
                {
                    if (!new_keys[i].Same(original_keys[i]))
                    {
                        return true;
                    }
                }
            }
            else if (category_override == 3) // audio
            {
                return new_settings.audio != original_settings.audio ||
                    new_settings.audio_ui != original_settings.audio_ui ||
                    new_settings.music != original_settings.music ||
                    new_settings.ambience != original_settings.ambience ||
                    new_settings.cruise != original_settings.cruise;

            }
            // Also reached for an index outside 0..3, which therefore never counts as changed.
            return false;
        }

        /// <summary>
        /// Restores only the current tab. For controls, new_keys gets a fresh copy of
        /// original_keys; otherwise that tab's fields come back from original_settings. Apply then
        /// makes the result live and rebuilds the rows.
        /// </summary>
        private void Revert()
        {
            if (current_category == 2)
            {
                new_keys = Copy(original_keys);
            }
            else
            {
                SetSettingsByCategory(original_settings);
            }
            Apply();
        }

        /// <summary>
        /// Copies into new_settings only the fields belonging to the current tab, so Revert and
        /// Default leave the other tabs' pending edits alone. Category 2 copies nothing here, since
        /// key bindings are handled by the callers.
        /// </summary>
        private void SetSettingsByCategory(UserSettings settings)
        {
            if (current_category == 0)
            {
                new_settings.language = settings.language;
                new_settings.ui_zoom = settings.ui_zoom;
                new_settings.run_in_background = settings.run_in_background;
                new_settings.analytics = settings.analytics;
                new_settings.tutorial = settings.tutorial;
                new_settings.real_clock = settings.real_clock;
                new_settings.tooltip_delay = settings.tooltip_delay;
                new_settings.screen_blink = settings.screen_blink;
                new_settings.zoom_to_cursor = settings.zoom_to_cursor;
                new_settings.edge_scrolling = settings.edge_scrolling;
                new_settings.camera_speed = settings.camera_speed;
                new_settings.ui_zoom_mouse = settings.ui_zoom_mouse;
                new_settings.custom_cursor = settings.custom_cursor;
                new_settings.custom_cursor_color = settings.custom_cursor_color;
                new_settings.lock_cursor = settings.lock_cursor;
                new_settings.mouse_sensitivity = settings.mouse_sensitivity;
                new_settings.mouse_movement = settings.mouse_movement;
                new_settings.autosaves = settings.autosaves;
                new_settings.autosaves_interval = settings.autosaves_interval;
                new_settings.metric = settings.metric;
                new_settings.currency = settings.currency;
                new_settings.date_format = settings.date_format;
            }
            else if (current_category == 1)
            {
                new_settings.resolution = settings.resolution;
                new_settings.fullscreen = settings.fullscreen;
                new_settings.borderless = settings.borderless;
                new_settings.vsync = settings.vsync;
                new_settings.fps_cap = settings.fps_cap;
                new_settings.day_night = settings.day_night;
                new_settings.fireworks = settings.fireworks;
                new_settings.chromatic = settings.chromatic;
                new_settings.world_quality = settings.world_quality;
                new_settings.world_resolution = settings.world_resolution;
                new_settings.road_rail_quality = settings.road_rail_quality;
                new_settings.road_rail_draw_distance = settings.road_rail_draw_distance;
                new_settings.vehicles_quality = settings.vehicles_quality;
                // Vehicle scale is also pushed to the static VehicleBaseUser.scale at once, as
                // SetVehiclesScale does.
                VehicleBaseUser.scale = new_settings.vehicles_scale = settings.vehicles_scale;
            }
            else if (current_category == 3)
            {
                new_settings.audio = settings.audio;
                new_settings.audio_ui = settings.audio_ui;
                new_settings.music = settings.music;
                new_settings.ambience = settings.ambience;
                new_settings.cruise = settings.cruise;
            }
        }

        /// <summary>
        /// For the controls tab, new_keys becomes the validated default binding set. If the current
        /// keyboard layout reports differing keys, the set is then adjusted with that difference.
        /// Other tabs copy their fields from default_settings. Nothing is applied here; the rows
        /// are only rebuilt to show the new working values.
        /// </summary>
        private void Default()
        {
            if (current_category == 2)
            {
                new_keys = Hotkeys.Validate(Hotkeys.Get());

                GrowArray<Keys> diff = Hotkeys.GetDiff(engine.Keys.Layout);
                if (diff.Count > 0)
                {
                    new_keys = Hotkeys.UpdateKeys(new_keys, diff);
                }
            }
            else
            {
                SetSettingsByCategory(default_settings);
            }
            // Uses the live Main.Settings zoom, so a defaulted ui_zoom in new_settings changes the
            // screen's scale only after Apply.
            main_control.Zoom_local = Main.Settings.ui_zoom;
            SelectCategory(current_category, true);
        }


        /// <summary>
        /// The root stretches over the screen and fades out in 0.1 s on close. The close handler
        /// saves Main.Settings, so values written live by setters are kept even when the screen is
        /// left another way.
        /// </summary>
        private void GetMainControl()
        {
            main_control = new ControlCollection(ContentRectangle.Stretched);
            main_control.Zoom_local = Main.Settings.ui_zoom;
            main_control.OnUpdate += Update;
            main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.1f));
            main_control.OnClose += () =>
            {
                Main.Settings.Save(engine);
            };
        }

        /// <summary>
        /// Builds the visible frame: a shadow image behind everything, then a centred grid of
        /// 1350×1000 with one column and three rows. Row 0 holds the header and row 2 a bottom
        /// spacer, each a pixel height in button units. The settings panel fills the middle row.
        /// Inside the panel, a second grid puts the tab bar and the bottom bar around the scrolling
        /// item list.
        /// </summary>
        private void GetBack()
        {
            Image back = new Image(MainData.Panel_settings_shadow);
            back.horizontal_alignment = HorizontalAlignment.Stretch;
            back.vertical_alignment = VerticalAlignment.Center;
            // Size is stored in local units before zoom, so heights are divided by 15. The shadow
            // opens from 1300/15 ≈ 86.7 to 1000/15 ≈ 66.7 local units, about 1300 to 1000 after
            // zoom.
            back.Zoom_local = 15.000f;
            back.Opacity = 0;
            back.Size_local = new Vector2(0, 1300f / back.Zoom_local);
            main_control.Transfer(back);

            Animation animation = AnimationPresets.Opacity(1, 0.2f);
            animation.Add(AnimationPresets.Size(new Vector2(0, 1000 / back.Zoom_local), 0.2f));
            back.SetAnimation(animation);
            animation = AnimationPresets.Opacity(0, 0.2f);
            // back.Size_local is read here, before the open animation runs, so closing shrinks the
            // shadow back to its starting height.
            animation.Add(AnimationPresets.Size(back.Size_local, 0.2f));
            back.SetCloseAnimation(animation);

            Grid grid = new Grid(new ContentRectangle(0, 0, 1350, 1000, 1), 1, 3);
            grid.horizontal_alignment = HorizontalAlignment.Center;
            grid.vertical_alignment = VerticalAlignment.Center;
            main_control.Transfer(grid);

            grid.SetRow(0, SizeType.Pixels, MainData.Size_button * 2);
            grid.SetRow(2, SizeType.Pixels, MainData.Size_button);

            Label header = LabelPresets.GetMainMenu(
                "<!cicon_cogwheel_x2> " + Localization.GetMainMenu("settings"), engine);
            header.horizontal_alignment = HorizontalAlignment.Center;
            header.Zoom_local = 0.7f;
            grid.Transfer(header, 0, 0, 1, 1);
            // Kept so Apply and SetLangauge can rewrite the title after a language change.
            label_header = header;

            Panel panel = new Panel(ContentRectangle.Stretched, MainData.Panel_settings_back);
            panel.use_multi_texture = true;
            panel.Opacity = 0;
            grid.Transfer(panel, 0, 1, 1, 1);
            panel.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            panel.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

            grid = new Grid(ContentRectangle.Stretched, 1, 3);
            grid.SetRow(0, SizeType.Pixels, Height_bottom_buttons);
            grid.SetRow(2, SizeType.Pixels, Height_bottom_buttons);
            panel.TransferContent(grid);

            // Starts with zero size and stretches horizontally; each Populate method sets its
            // height to the stacked row total.
            items = new ControlCollection(ContentRectangle.Zero);
            items.horizontal_alignment = HorizontalAlignment.Stretch;

            // Stored in the field so rows can ask the scroll to bring themselves into view on
            // mouse enter.
            settings = ContentPreset.GetScrollSettings();
            IControl scroll = ScrollPreset.GetVertical(ContentRectangle.Stretched, items, settings);
            grid.Transfer(scroll, 0, 1, 1, 1);

            grid.Transfer(GetTopButtons(), 0, 0, 1, 1);
            grid.Transfer(GetBottomButtons(), 0, 2, 1, 1);
        }


        /// <summary>
        /// Four equal columns, one tab per column. The local grid named categories hides the field
        /// of the same name, so the field is reached through this.categories. The tab array order
        /// matches the category indices used everywhere else.
        /// </summary>
        private IControl GetTopButtons()
        {
            Grid categories = new Grid(ContentRectangle.Stretched, 4, 1);
            categories.Margin_local = new FloatSpace(MainData.Margin_content_items, 0);

            this.categories = new Button[] { 
                GetCategoryButton(categories, "general", 0),
                GetCategoryButton(categories, "graphics", 1),
                GetCategoryButton(categories, "controls", 2),
                GetCategoryButton(categories, "audio", 3)
            };

            Image icon_left = new Image(MainData.Icon_left);
            icon_left.vertical_alignment = VerticalAlignment.Center;
            // The left arrow sits outside the first column. Its x is minus its own width minus 1.5
            // button sizes, which leaves its right edge at x_dist = -1.5 × Size_button, for
            // example -60 when Size_button is 40.
            icon_left.Location_local = new Vector2(-icon_left.Size_local.X - MainData.Size_button * 1.5f, 0);
            icon_left.Opacity = 0;
            float x_dist = icon_left.Location_local.X + icon_left.Size_local.X + 0;
            Image icon_left_arrow = icon_left;
            categories.Transfer(icon_left, 0, 0, 1, 1);

            icon_left = new Image(MainData.Icon_sd_l1);
            icon_left.vertical_alignment = VerticalAlignment.Center;
            // The shoulder-button icon has Zoom_local 0.7, so the offset is divided by 0.7 to land
            // at the arrow's edge in its own scaled units: -60 / 0.7 ≈ -85.7.
            icon_left.Location_local = new Vector2(x_dist / 0.7f, 0);
            icon_left.Opacity = 0;
            icon_left.Zoom_local = 0.7f;
            categories.Transfer(icon_left, 0, 0, 1, 1);

            Image icon_right = new Image(MainData.Icon_right);
            icon_right.horizontal_alignment = HorizontalAlignment.Right;
            icon_right.vertical_alignment = VerticalAlignment.Center;
            // Mirror of the left side in the last column: the right arrow starts 1.5 button sizes
            // past the right edge, and x_dist becomes +1.5 × Size_button for the icon next to it.
            icon_right.Location_local = new Vector2(icon_right.Size_local.X + MainData.Size_button * 1.5f, 0);
            icon_right.Opacity = 0;
            x_dist = icon_right.Location_local.X - icon_right.Size_local.X - 0;
            Image icon_right_arrow = icon_right;
            categories.Transfer(icon_right, 3, 0, 1, 1);

            icon_right = new Image(MainData.Icon_sd_r1);
            icon_right.horizontal_alignment = HorizontalAlignment.Right;
            icon_right.vertical_alignment = VerticalAlignment.Center;
            icon_right.Location_local = new Vector2(x_dist / 0.7f, 0);
            icon_right.Opacity = 0;
            icon_right.Zoom_local = 0.7f;
            categories.Transfer(icon_right, 3, 0, 1, 1);

            categories.OnUpdate += () =>
            {
                if (engine.Keys.control_type == ControlType.Gamepad && icon_left.Opacity == 0)
                {
                    icon_left.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
                    icon_left_arrow.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
                    icon_right.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
                    icon_right_arrow.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
                }
                else if (engine.Keys.control_type != ControlType.Gamepad && icon_left.Opacity == 1)
                {
                    icon_left.SetAnimation(AnimationPresets.Opacity(0, 0.2f));
                    icon_left_arrow.SetAnimation(AnimationPresets.Opacity(0, 0.2f));
                    icon_right.SetAnimation(AnimationPresets.Opacity(0, 0.2f));
                    icon_right_arrow.SetAnimation(AnimationPresets.Opacity(0, 0.2f));
                }
            };

            return categories;
        }

        /// <summary>
        /// Builds one tab and returns it. A tab is disabled while its category is shown; the
        /// disable and enable events fade a "selected" overlay panel with a dimmed copy of the
        /// label in or out. A marker icon shows when that tab has revertible changes.
        /// </summary>
        private Button GetCategoryButton(Grid grid, string text, int category)
        {
            Button button = ButtonPresets.GetSettings(ContentRectangle.Stretched, engine, out ControlCollection cc);
            button.Margin_local = new FloatSpace(0, MainData.Margin_content);
            grid.Transfer(button, category, 0, 1, 1);

            button.OnButtonPress += () =>
            {
                SelectCategory(category);
            };

            button.OnUpdate += () =>
            {
                // Evaluated every frame, so switching tabs by any means (shortcut, Apply,
                // UIHistory) updates which tab looks selected.
                button.Enabled = current_category != category;
            };

            Label label = LabelPresets.GetBold(Localization.GetGeneral(text), engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            cc.Transfer(label);
            // Both the button label and the overlay label are registered, so both follow a
            // language change.
            labels.Add(Tuple.Create(label, text));

            Panel selected = new Panel(ContentRectangle.Stretched, MainData.Panel_button_settings_selected);
            selected.Margin_local = new FloatSpace(0, MainData.Margin_content);
            selected.use_multi_texture = true;
            selected.Mouse_visible = false;
            selected.Opacity = 0;
            grid.Transfer(selected, category, 0, 1, 1);

            label = LabelPresets.GetBold(Localization.GetGeneral(text), engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            label.Opacity = 0.75f;
            selected.TransferContent(label);
            labels.Add(Tuple.Create(label, text));

            button.OnEnabled += () =>
            {
                selected.SetAnimation(AnimationPresets.Opacity(0, 0.2f));
            };

            button.OnDisabled += () =>
            {
                selected.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            };

            Image icon = new Image(MainData.Icon_play);
            icon.vertical_alignment = VerticalAlignment.Center;
            icon.Opacity = 0;
            cc.Transfer(icon);
            icon.OnUpdate += () =>
            {
                icon.Opacity = CanRevert(category) ? 1 : 0;
            };

            return button;
        }

        /// <summary>
        /// Rebuilds the row list for a category. A repeated index is ignored unless force is set.
        /// An index outside 0..3 leaves current_category unchanged but still rebuilds it, so a bad
        /// stored history value shows the last valid tab.
        /// </summary>
        private void SelectCategory(int category, bool force = false)
        {
            if (current_category == category && !force)
            {
                return;
            }

            nav.Clear();
            if (category >= 0 && category < 4)
            {
                current_category = category;
            }
            // Remembers the tab for the next time the screen opens, as read in the constructor.
            UIHistory.Add("settings_c", current_category);
            // Resets background music volume from the live audio × music values; for example 0.8 ×
            // 0.5 gives 0.4.
            engine.Sound_system.SetBackgroundVolume(Main.Settings.audio * Main.Settings.music);
            items.ClearWithAnimation();
            if (current_category == 0)
            {
                PopulateGeneral();
            }
            else if (current_category == 1)
            {
                PopulateGraphics();
            }
            else if (current_category == 2)
            {
                PopulateControls();
            }
            else
            {
                // The else covers category 3, the only value left, since current_category stays
                // within 0..3.
                PopulateAudio();
            }

            // Navigation is wired only after all rows have added their controls to nav. The size
            // flag on the scroll ancestor makes it lay out again for the new content height.
            NewGameUI.SetupNavigation(nav);
            items.Parent.Parent.dirty_size = true;
        }

        /// <summary>
        /// Rows stack downward: each GetItem places its row at y and then advances y by the row's
        /// total height. Extra Margin_content steps separate groups. The final y becomes the
        /// container height the scroll uses.
        /// </summary>
        private void PopulateGeneral()
        {
            int y = 0;

            GetItem(Localization.GetMainMenu("language"), GetLangaugeSettings, GetCurrentLangauge(original_settings.language), ref y);
            GetItem(Localization.GetMainMenu("ui_zoom"), 0.7f, UserSettings.GetMaxZoom(engine), original_settings.ui_zoom, GetZoom, SetZoom, ref y, tooltip: Localization.GetMainMenu("ui_zoom_info"));
            // Index 0 is metric and 1 imperial, matching GetMetricSettings and GetCurrentMetric.
            GetItem(Localization.GetMainMenu("units_of_measurement"), GetMetricSettings, !original_settings.metric ? 1 : 0, ref y);
            GetItem(Localization.GetCurrency("currency"), GetCurrencySettings, GetCurrentCurrency(original_settings.currency), ref y);
            // The original index is read from new_settings when the list is built, not from
            // original_settings, so the marker compares against the value at the last rebuild.
            GetItem(Localization.GetMainMenu("date_format"), GetDateFormatSettings, GetCurrentDateFormat(), ref y);
            y += MainData.Margin_content;

            GetItem(Localization.GetMainMenu("custom_cursor"), GetCustomCursor, SetCustomCursor, original_settings.custom_cursor, ref y);
            GetItem(Localization.GetMainMenu("custom_cursor_color"), GetCustomCursorColorSettings, original_settings.custom_cursor_color ? 1 : 0, ref y);
            GetItem(Localization.GetMainMenu("mouse_ui_zoom"), 0.5f, 1f, original_settings.ui_zoom_mouse, GetMouseZoom, SetMouseZoom, ref y);
            y += MainData.Margin_content;

            GetItem(Localization.GetMainMenu("zoom_to_mouse"), GetZoomToCursor, SetZoomToCursor, original_settings.zoom_to_cursor, ref y, Localization.GetMainMenu("zoom_to_mouse_info"));
            GetItem(Localization.GetMainMenu("edge_scroll"), GetEdgeScrolling, SetEdgeScrolling, original_settings.edge_scrolling, ref y, Localization.GetMainMenu("edge_scroll_info"));
            GetItem(Localization.GetMainMenu("camera_sensitivity"), 0.25f, 2f, original_settings.camera_speed, GetEdgeScrollingSpeed, SetEdgeScrollingSpeed, ref y, tooltip: Localization.GetMainMenu("camera_sensitivity_info"));

            GetItem(Localization.GetMainMenu("contain_mouse"), GetLockCursor, SetLockCursor, original_settings.lock_cursor, ref y);
            GetItem(Localization.GetMainMenu("mouse_movement"), GetMouseMovementSettings, original_settings.mouse_movement, ref y, tooltip: Localization.GetMainMenu("mouse_movement_info"));
            GetItem(Localization.GetMainMenu("mouse_sensitivity"), 0.5f, 2f, original_settings.mouse_sensitivity, GetMouseSensitivity, SetMouseSensitivity, ref y, number: true, tooltip: Localization.GetMainMenu("mouse_sensitivity_info"));
            y += MainData.Margin_content;

            // Integer slider 0..30 with its number shown; 0 disables the interval row below.
            GetItem(Localization.GetMainMenu("autosaves"), 0, 30, original_settings.autosaves, 
                () =>
                {
                    return new_settings.autosaves;
                }, 
                (val) =>
                {
                    new_settings.autosaves = val;
                }, 
                ref y, true);
            // The interval row is enabled only while autosaves is above 0, re-checked every frame.
            GetItem(Localization.GetMainMenu("autosaves_interval"), GetAutosavesSettings, GetCurrentAutosaveInterval(original_settings.autosaves_interval), ref y, enabled: 
                () => 
                { 
                    return new_settings.autosaves > 0; 
                });
            GetItem(Localization.GetMainMenu("run_in_background"), GetRunInBackground, SetRunInBackground, original_settings.run_in_background, ref y, Localization.GetMainMenu("run_in_background_info"));
            GetItem(Localization.GetMainMenu("analytics"), GetAnalytics, SetAnalytics, original_settings.analytics, ref y);
            GetItem(Localization.GetMainMenu("tutorial"), GetTutorialSettings, original_settings.tutorial ? 1 : 0, ref y);
            GetItem(Localization.GetMainMenu("tooltip_lock"), GetTooltipSettings, original_settings.tooltip_delay ? 1 : 0, ref y);
            GetItem(Localization.GetMainMenu("screen_blink"),
                () => 
                { 
                    return new_settings.screen_blink; 
                },
                (val) => 
                { 
                    new_settings.screen_blink = val;
                },  
                original_settings.screen_blink, ref y);
            GetItem(Localization.GetMainMenu("real_clock"),
                () =>
                {
                    return new_settings.real_clock;
                },
                (val) =>
                {
                    new_settings.real_clock = val;
                },
                original_settings.real_clock, ref y);
            // Its getter always reports 0, the same as the original passed here, so this row never
            // shows the changed marker.
            GetItem(Localization.GetMainMenu("achievements"), GetAchievementSettings, 0, ref y);

            items.Size_local = new Vector2(0, y);
        }

        private void PopulateGraphics()
        {
            int y = 0;

            // Uses the overload with a changed function, since the current value comes from the
            // back buffer, not from an index. The row is disabled while both fullscreen and
            // borderless are on, the same condition under which SetResolution ignores picks.
            GetItem(Localization.GetMainMenu("resolution"), GetResolutionSettings, () => { return original_settings.resolution != new_settings.resolution; }, ref y, () => { return !new_settings.fullscreen || !new_settings.borderless; });
            GetItem(Localization.GetMainMenu("fullscreen"), GetFullscreen, SetFullscreen, original_settings.fullscreen, ref y);
            GetItem(Localization.GetMainMenu("borderless"), GetBorderless, SetBorderless, original_settings.borderless, ref y);
            GetItem(Localization.GetMainMenu("vsync"), GetVSync, SetVSync, original_settings.vsync, ref y);
            // 0..240 as an integer slider with its number shown, editable only while vsync is off.
            GetItem(Localization.GetMainMenu("fps_limit"), 0, 240, original_settings.fps_cap, 
                () =>
                {
                    return new_settings.fps_cap;
                },
                (val) =>
                {
                    new_settings.fps_cap = val;
                },
                ref y, true, 
                () => 
                { 
                    return !new_settings.vsync; 
                }
            );
            y += MainData.Margin_content;

            GetItem(Localization.GetMainMenu("world_quality"), GetWorldQuality, SetWorldQuality, original_settings.world_quality, ref y);
            GetItem(Localization.GetMainMenu("world_resolution"), GetWorldResolution, SetWorldResolution, original_settings.world_resolution, ref y);
            // max 1 gives a two-step low/high dropdown instead of the default three steps.
            GetItem(Localization.GetMainMenu("road_rail_quality"), GetRoadRailQuality, SetRoadRailQuality, original_settings.road_rail_quality, ref y, max: 1);
            // Stored as a fraction but shown as 0..10: slider value 7 stores 7 / 10f = 0.7, and a
            // stored 0.7 reads back as 7. The original is scaled the same way, so the marker
            // compares like with like.
            GetItem(Localization.GetMainMenu("road_rail_draw_distance"), 0, 10, original_settings.road_rail_draw_distance * 10, 
                () =>
                {
                    return new_settings.road_rail_draw_distance * 10;
                },
                (val) =>
                {
                    new_settings.road_rail_draw_distance = val / 10f;
                },
                ref y, true
            );
            GetItem(Localization.GetMainMenu("vehicles_quality"), GetVehiclesQuality, SetVehiclesQuality, original_settings.vehicles_quality, ref y);
            // Float slider 0.5..1.25 with its value shown as a percentage.
            GetItem(Localization.GetMainMenu("vehicles_scale"), 0.5f, 1.25f, original_settings.vehicles_scale, GetVehiclesScale, SetVehiclesScale, ref y, true, percent: true);
            y += MainData.Margin_content;

            GetItem(Localization.GetMainMenu("day_night_cycle"), GetDayNightSettings, original_settings.day_night, ref y);
            GetItem(Localization.GetMainMenu("fireworks"), GetFireworksSettings, original_settings.fireworks, ref y);
            GetItem(Localization.GetMainMenu("chromatic_aberration"), GetChromatic, SetChromatic, original_settings.chromatic, ref y);

            items.Size_local = new Vector2(0, y);
        }

        /// <summary>
        /// With a gamepad active, the whole tab is the gamepad controls panel sized to the visible
        /// area, and no key rows are built. Otherwise there is one row per binding in a fixed
        /// order, grouped with margins.
        /// </summary>
        private void PopulateControls()
        {
            int y = 0;
            if (engine.Keys.control_type == ControlType.Gamepad)
            {
                items.Transfer(GamepadControls.Get(engine));
                // The panel height matches the items' parent rather than a stacked y, so the
                // scroll has nothing extra to scroll.
                items.Size_local = items.Parent.Size_local;
                return;
            }

            GetItem(GameKeys.Move_up, ref y);
            GetItem(GameKeys.Move_down, ref y);
            GetItem(GameKeys.Move_left, ref y);
            GetItem(GameKeys.Move_right, ref y);
            GetItem(GameKeys.Zoom_in, ref y);
            GetItem(GameKeys.Zoom_out, ref y);
            y += MainData.Margin_content;

            GetItem(GameKeys.Toggle_pause, ref y);
            GetItem(GameKeys.Speed_play, ref y);
            GetItem(GameKeys.Speed_fast, ref y);
            GetItem(GameKeys.Speed_fastest, ref y);
            GetItem(GameKeys.Speed_increase, ref y);
            GetItem(GameKeys.Speed_decrease, ref y);
            y += MainData.Margin_content;

            GetItem(GameKeys.New_road, ref y);
            GetItem(GameKeys.New_route, ref y);
            GetItem(GameKeys.New_rails, ref y);
            GetItem(GameKeys.Remove_mode, ref y);
            y += MainData.Margin_content;

            GetItem(GameKeys.Focus, ref y);
            GetItem(GameKeys.Rename, ref y);
            GetItem(GameKeys.View_normal, ref y);
            GetItem(GameKeys.View_company, ref y);
            GetItem(GameKeys.View_profit, ref y);
            y += MainData.Margin_content;

            GetItem(GameKeys.Quick_save, ref y);
            GetItem(GameKeys.Quick_load, ref y);
            GetItem(GameKeys.Toggle_fullscreen, ref y);
            GetItem(GameKeys.Cheat_mode, ref y);
            GetItem(GameKeys.Toggle_ui, ref y);
            GetItem(GameKeys.UI_zoom_in, ref y);
            GetItem(GameKeys.UI_zoom_out, ref y);

            items.Size_local = new Vector2(0, y);
        }

        /// <summary>
        /// Volume sliders run 0..1. Their setters also write Main.Settings at once, so changes are
        /// heard while dragging and are not waiting for Apply.
        /// </summary>
        private void PopulateAudio()
        {
            int y = 0;

            GetItem(Localization.GetMainMenu("volume"), 0, 1, original_settings.audio, () => { return new_settings.audio; }, SetAudio, ref y);
            GetItem(Localization.GetMainMenu("volume_interface"), 0, 1, original_settings.audio_ui, () => { return new_settings.audio_ui; }, SetAudioUI, ref y);
            GetItem(Localization.GetMainMenu("music"), 0, 1, original_settings.music, () => { return new_settings.music; }, SetMusic, ref y);
            GetItem(Localization.GetMainMenu("ambience"), 0, 1, original_settings.ambience, () => { return new_settings.ambience; }, SetAmbience, ref y);
            GetItem(Localization.GetMainMenu("cruise"), 0, 1, original_settings.cruise, () => { return new_settings.cruise; }, SetCruise, ref y);

            items.Size_local = new Vector2(0, y);
        }


        /// <summary>
        /// Four equal columns. Outer edges get a full Margin_content_items and inner edges half, so
        /// every gap between buttons also totals one full margin.
        /// </summary>
        private IControl GetBottomButtons()
        {
            Grid grid = new Grid(ContentRectangle.Stretched, 4, 1);

            Button go_back = ButtonPresets.GetSettings(ContentRectangle.Stretched, engine, out ControlCollection go_back_content);
            go_back.Margin_local = new FloatSpace(MainData.Margin_content_items, MainData.Margin_content, MainData.Margin_content_items / 2f, MainData.Margin_content);
            // The icon sprite comes from the gamepad key bound to index 21 in the engine's key
            // table.
            SetUpBottomButton(go_back_content, "go_back", engine.Data.GetSprite(Hotkeys.GetSteamDeckIcon(engine.Keys.GetGamepadKey(21))));
            go_back.OnButtonPress += GoBack;
            grid.Transfer(go_back, 0, 0, 1, 1);

            Button _default = ButtonPresets.GetSettings(ContentRectangle.Stretched, engine, out ControlCollection default_content);
            _default.Margin_local = new FloatSpace(MainData.Margin_content_items / 2f, MainData.Margin_content, MainData.Margin_content_items / 2f, MainData.Margin_content);
            SetUpBottomButton(default_content, "default", MainData.Icon_sd_y);
            _default.OnButtonPress += Default;
            grid.Transfer(_default, 1, 0, 1, 1);

            Button _revert = ButtonPresets.GetSettings(ContentRectangle.Stretched, engine, out ControlCollection revert_content);
            _revert.Margin_local = new FloatSpace(MainData.Margin_content_items / 2f, MainData.Margin_content, MainData.Margin_content_items / 2f, MainData.Margin_content);
            SetUpBottomButton(revert_content, "revert", MainData.Icon_sd_x);
            _revert.OnButtonPress += Revert;
            // Re-checked each frame, so revert is clickable only when the current tab differs from
            // the opening snapshot.
            _revert.OnUpdate += () =>
            {
                _revert.Enabled = CanRevert();
            };
            grid.Transfer(_revert, 2, 0, 1, 1);

            Button apply = ButtonPresets.GetSettings(ContentRectangle.Stretched, engine, out ControlCollection apply_content);
            apply.Margin_local = new FloatSpace(MainData.Margin_content_items / 2f, MainData.Margin_content, MainData.Margin_content_items, MainData.Margin_content);
            // Same pattern as go_back, using gamepad key index 20.
            ISpriteUI img2 = engine.Data.GetSprite(Hotkeys.GetSteamDeckIcon(engine.Keys.GetGamepadKey(20)));
            SetUpBottomButton(apply_content, "apply", img2);
            // Apply is never disabled; with no changes it just reapplies the same values and
            // rebuilds the tab.
            apply.OnButtonPress += Apply;
            grid.Transfer(apply, 3, 0, 1, 1);

            return grid;
        }

        private void SetUpBottomButton(ControlCollection content, string text, ISpriteUI icon)
        {
            SetUpBottomButton(content, text, icon, engine, labels, false, true);
        }

        /// <summary>
        /// Shared with other menus. The label is localized from the main-menu table or the general
        /// table depending on main_menu, and is registered for re-localization only when a list is
        /// passed. A gamepad hint icon is placed just left of the label and fades with the control
        /// type.
        /// </summary>
        internal static void SetUpBottomButton(ControlCollection content, string text, ISpriteUI icon, GameEngine engine, GrowArray<Tuple<Label, string>> labels = null, bool main_menu = false, bool small_icon = true)
        {
            Label label = LabelPresets.GetBold(main_menu ? Localization.GetMainMenu(text) : Localization.GetGeneral(text), engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            content.Transfer(label);
            labels?.Add(Tuple.Create(label, text));

            Image image = new Image(icon);
            image.horizontal_alignment = HorizontalAlignment.Center;
            image.vertical_alignment = VerticalAlignment.Center;
            if (small_icon)
            {
                image.Zoom_local = 0.7f;
            }
            // Centres the icon half a label width plus half an icon width left of centre: a
            // 100-wide label and a 20-wide icon give x = -60.
            image.Location = new Vector2(-label.Size_local.X / 2 - image.Size_local.X / 2, 0);
            image.Opacity = 0;
            content.Transfer(image);

            image.OnUpdate += () =>
            {
                if (engine.Keys.control_type == ControlType.Gamepad && image.Opacity == 0)
                {
                    image.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
                }
                else if (engine.Keys.control_type != ControlType.Gamepad && image.Opacity == 1)
                {
                    image.SetAnimation(AnimationPresets.Opacity(0, 0.2f));
                }
            };
        }


        /// <summary>
        /// Shared row frame: a grid at vertical offset y, one button high, with three columns.
        /// Column 1 is 400 pixels for the control, column 2 is a 2 × Margin_content spacer, and
        /// column 0 takes the rest for the name. It fades and zooms in from 0.5. A faint white
        /// background spans all columns, and a marker at the right of column 0 shows while changed
        /// returns true.
        /// </summary>
        private Grid GetItemBase(string name, int y, Func<bool> changed = null)
        {
            Grid grid = new Grid(new ContentRectangle(0, y, 0, MainData.Size_button, 1), 3, 1)
            {
                horizontal_alignment = HorizontalAlignment.Stretch,
                Margin_local = new FloatSpace(0, MainData.Margin_content_items),
                Opacity = 0,
                Zoom_local = 0.5f
            };
            grid.SetColumn(1, SizeType.Pixels, 400);
            grid.SetColumn(2, SizeType.Pixels, MainData.Margin_content * 2);
            Animation animation = AnimationPresets.Opacity(1, 0.2f);
            animation.Add(AnimationPresets.Zoom(1, 0.2f));
            grid.SetAnimation(animation);
            animation = AnimationPresets.Opacity(0, 0.2f);
            animation.Add(AnimationPresets.Zoom(0.5f, 0.2f));
            grid.SetCloseAnimation(animation);

            Image main = new Image(ContentRectangle.Stretched, MainData.Panel_empty);
            main.Color = Color.White * 0.05f;
            grid.Transfer(main, 0, 0, 3, 1);

            Label label = LabelPresets.GetDefault(name, engine);
            label.Margin_local = new FloatSpace(MainData.Margin_content * 2);
            grid.Transfer(label, 0, 0, 1, 1);

            Image icon = new Image(MainData.Icon_play);
            icon.horizontal_alignment = HorizontalAlignment.Right;
            icon.vertical_alignment = VerticalAlignment.Center;
            icon.Opacity = 0;
            grid.Transfer(icon, 0, 0, 1, 1);

            if (changed != null)
            {
                icon.OnUpdate += () =>
                {
                    // Polled every frame, so the marker appears or disappears as soon as the
                    // working value crosses the original.
                    icon.Opacity = changed() ? 1 : 0;
                };
            }

            return grid;
        }

        // Get DropdownSettings

        public void GetItem(string name, Func<DropdownSettings> settings, Func<bool> changed, ref int y, Func<bool> enabled = null, string tooltip = null)
        {
            Grid grid = GetItemBase(name, y, changed);
            // y moves by the grid's total height including its margins, so the next row starts
            // below this one.
            y += (int)grid.Size_local_total.Y;

            Button button = ButtonPresets.DropdownSettings(ContentRectangle.Stretched, settings, engine);
            grid.Transfer(button, 1, 0, 1, 1);

            if (tooltip != null)
            {
                button.OnGetFocus += () =>
                {
                    TooltipPreset preset = TooltipPreset.Get(name, engine);
                    preset.AddDescription(tooltip);
                    preset.AddToControlLeft(grid);
                };
            }

            // Highlights the row only while the mouse is over the dropdown button itself.
            ButtonPresets.AddHighlight(grid as Grid, () => 
            {
                return button.Ui != null && button.Ui.Mouse.Control == button;
            });

            button.OnMouseEnter += () =>
            {
                this.settings?.focus(grid);
            };

            nav.Add(button);
            if (enabled != null)
            {
                button.OnUpdate += () => 
                {
                    button.Enabled = enabled();
                };
            }

            items.Transfer(grid);
        }

        /// <summary>
        /// Dropdown row whose marker compares the selected index with an original index. The
        /// settings function is called once here to get a dropdown for that comparison, and the
        /// function itself is what the button receives.
        /// </summary>
        public void GetItem(string name, Func<DropdownSettings> settings, int original, ref int y, Func<bool> enabled = null, string tooltip = null)
        {
            DropdownSettings s = settings();
            Grid grid = GetItemBase(name, y, () => { return s.get_current() != original; });
            y += (int)grid.Size_local_total.Y;

            Button button = ButtonPresets.DropdownSettings(ContentRectangle.Stretched, settings, engine);
            grid.Transfer(button, 1, 0, 1, 1);

            nav.Add(button);

            if (tooltip != null)
            {
                button.OnGetFocus += () =>
                {
                    TooltipPreset preset = TooltipPreset.Get(name, engine);
                    preset.AddDescription(tooltip);
                    preset.AddToControlLeft(grid);
                };
            }

            ButtonPresets.AddHighlight(grid as Grid, () =>
            {
                return button.Ui != null && button.Ui.Mouse.Control == button;
            });

            button.OnMouseEnter += () =>
            {
                this.settings?.focus(grid);
            };

            if (enabled != null)
            {
                button.OnUpdate += () =>
                {
                    button.Enabled = enabled();
                };
            }

            items.Transfer(grid);
        }

        // Get DropdownSettings for keys

        public void GetItem(GameKeys key, ref int y)
        {
            for (int i = 0; i < new_keys.Length; i++)
            {
                if (new_keys[i].id == (int)key)
                {
                    GetItem(i, ref y);
                }
            }
        }

        /// <summary>
        /// Rebinding row for the entry at index id in new_keys, not for a GameKeys value. The label
        /// shows the current binding.
        /// </summary>
        public void GetItem(int id, ref int y)
        {
            Grid grid = GetItemBase(Hotkeys.GetName((GameKeys)new_keys[id].id), y, () => { return KeyChanged(id); });
            y += (int)grid.Size_local_total.Y;

            Button button = ButtonPresets.GetSettingsItem(ContentRectangle.Stretched, engine, out ControlCollection cc);
            grid.Transfer(button, 1, 0, 1, 1);

            nav.Add(button);

            ButtonPresets.AddHighlight(grid, () =>
            {
                return button.Ui != null && button.Ui.Mouse.Control == button;
            });

            button.OnMouseEnter += () =>
            {
                settings?.focus(grid);
            };

            Label label = LabelPresets.GetBold(GetKeyString(new_keys[id]), engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            label.can_focus = true;
            cc.Transfer(label);

            // Starts capture. The label takes focus in both the engine UI and the scene UI, the
            // prompt is shown, and the label's per-frame handler is replaced with
            // UpdateHotkeyChange. The lambda captures pressed, so the key and modifiers gathered
            // on one frame are still there on the next.
            button.OnButtonPress += () =>
            {
                engine.UI.Focus(label);
                engine.Main_scene.UI.Focus(label);
                label.Text = Localization.GetHotkeys("press_any_key");
                label.Color = LabelPresets.Color_positive;
                KeyData pressed = new KeyData();
                label.OnUpdate.Clear();
                label.OnUpdate += () => { UpdateHotkeyChange(label, id, ref pressed); };
            };

            items.Transfer(grid);
        }



        /// <summary>
        /// An index past the end of original_keys counts as changed, since nothing exists to
        /// compare it with.
        /// </summary>
        private bool KeyChanged(int id)
        {
            return id >= original_keys.Length || !new_keys[id].Same(original_keys[id]);
        }

        /// <summary>
        /// Runs every frame during capture, in order. Lost focus cancels. A valid key gathered on
        /// an earlier frame completes the capture. Back cancels. Otherwise the current key and
        /// modifiers are read and shown. Completion is tested before polling, so a combination is
        /// committed on the frame after it was read.
        /// </summary>
        private void UpdateHotkeyChange(Label label, int id, ref KeyData pressed)
        {
            if (engine.UI.Focused != label) // exited
            {
                label.OnUpdate.Clear();
                label.Text = GetKeyString(new_keys[id]);
                label.Color = LabelPresets.Color_main;
                return;
            }

            // On completion, the captured entry takes its button and id from the entry being
            // edited, so only the key and modifiers change.
            if (InputKey.ValidInputKey(pressed.key)) // completed
            {
                label.OnUpdate.Clear();
                // If another binding already uses this combination, a confirmation names both.
                // Declining restores the label and leaves new_keys unchanged. Agreeing stores the
                // new binding and replaces the other entry with one carrying only its button and
                // id, then rebuilds the tab.
                int exists = Exists(id, pressed);
                if (exists >= 0)
                {
                    string key = Localization.GetHotkeys("assigned_key");
                    key = key.Replace("{key}", GetKeyString(pressed));
                    key = key.Replace("{name}", Hotkeys.GetName((GameKeys)new_keys[exists].id));

                    pressed.button = new_keys[id].button;
                    pressed.id = new_keys[id].id;
                    // Copied into a local because the ref parameter cannot be captured by the
                    // callback lambdas.
                    KeyData p = pressed;
                    ConfirmUI.Get(Localization.GetHotkeys("override_key"),
                        key,
                        () =>
                        {
                            label.Text = GetKeyString(new_keys[id]);
                            label.Color = LabelPresets.Color_main;
                        },
                        () =>
                        {
                            new_keys[id] = p;
                            new_keys[exists] = new KeyData()
                            {
                                button = new_keys[exists].button,
                                id = new_keys[exists].id
                            };
                            SelectCategory(current_category, true);
                        }, 
                        engine,
                        agree: Localization.GetMainMenu("override"));
                }
                else
                {
                    pressed.button = new_keys[id].button;
                    pressed.id = new_keys[id].id;
                    new_keys[id] = pressed;

                    label.Text = GetKeyString(new_keys[id]);
                    label.Color = LabelPresets.Color_main;
                }
                return;
            }
            
            // Back cancels capture and clears focus in both UIs, so the label stops matching the
            // focus test on later frames.
            if (Hotkeys.BackPressed())
            {
                engine.UI.Focus(null);
                engine.Main_scene.UI.Focus(null);
                label.OnUpdate.Clear();
                label.Text = GetKeyString(new_keys[id]);
                label.Color = LabelPresets.Color_main;
                return;
            }

            // With no key pressed this frame the key resets to 0, so only a key seen during
            // capture can complete it. Modifiers are sampled every frame regardless.
            PressedKeyData kp = engine.Keys.GetInputKey(KeyState.Pressed);
            if (kp != null)
            {
                pressed.key = kp.Key;
            }
            else
            {
                pressed.key = 0;
            }
            pressed.shift = engine.Keys.Shift;
            pressed.alt = engine.Keys.Alt;
            pressed.ctrl = engine.Keys.Ctrl;

            string text = GetKeyString(pressed);
            // Shows the prompt while nothing is held or the key text is empty. Otherwise it shows
            // the combination held so far, for example just Ctrl.
            if (text == "" || pressed.key == 0 && !pressed.shift && !pressed.alt && !pressed.ctrl)
            {
                label.Text = Localization.GetHotkeys("press_any_key");
            }
            else
            {
                label.Text = text;
            }
        }


        /// <summary>
        /// Returns the first other index whose keyboard binding matches, or -1 when none does. The
        /// entry being edited is skipped so rebinding to its own key is not a conflict.
        /// </summary>
        private int Exists(int id, KeyData pressed)
        {
            for (int k = 0; k < new_keys.Length; k++)
            {
                if (k != id && new_keys[k].SameKeyboard(pressed))
                {
                    return k;
                }
            }
            return -1;
        }

        private string GetKeyString(KeyData key)
        {
            return InputKey.GetLocalizedKeyString(Localization.Input, key, false);
        }

        // Get slider

        public void GetItem(string name, float min, float max, float original, Func<float> get, Action<float> set, ref int y, bool number = false, Func<bool> enabled = null, bool percent = false, string tooltip = null)
        {
            Grid grid = GetItemBase(name, y, () => { return original != get(); });
            y += (int)grid.Size_local_total.Y;

            IControl slider = number ?
                SliderPresets.GetHorizontalWithText(min, max, get, set, engine, 0, percent) :
                SliderPresets.GetHorizontal(min, max, get, set, engine);
            grid.Transfer(slider, 1, 0, 1, 1);

            // When the slider comes back as a grid, its child at index 1 is what navigation and
            // mouse focus use.
            if (slider is Grid g)
            {
                nav.Add(g[1]);
                g[1].OnMouseEnter += () =>
                {
                    settings?.focus(grid);
                };
            }
            else
            {
                nav.Add(slider);
                slider.OnMouseEnter += () =>
                {
                    settings?.focus(grid);
                };
            }

            if (tooltip != null)
            {
                // nav.Last is the control just added above, so the tooltip attaches to whichever
                // slider control became navigable.
                nav.Last.OnMouseStillTime += () =>
                {
                    TooltipPreset preset = TooltipPreset.Get(name, engine);
                    preset.AddDescription(tooltip);
                    preset.AddToControlLeft(grid);
                };
            }

            ButtonPresets.AddHighlight(grid as Grid, () =>
            {
                // Highlights when the mouse is on the slider or one of its direct children.
                return slider.Ui != null && slider.Ui.Mouse.Control != null && (slider.Ui.Mouse.Control == slider || slider.Ui.Mouse.Control.Parent == slider);
            });

            // Disabling hides the slider and its inner control from the mouse and halves the
            // opacity instead of using Enabled; it is re-checked each frame.
            if (enabled != null)
            {
                slider.OnUpdate += () =>
                {
                    bool b = enabled();
                    slider.Mouse_visible = b;
                    if (slider is Grid some)
                    {
                        some[1].Mouse_visible = b;
                    }
                    slider.Opacity = b ? 1f : 0.5f;
                };
            }
            items.Transfer(grid);
        }

        /// <summary>
        /// Integer version of the slider row; apart from the types it matches the float overload,
        /// without the percent option.
        /// </summary>
        public void GetItem(string name, int min, int max, int original, Func<int> get, Action<int> set, ref int y, bool number = false, Func<bool> enabled = null, string tooltip = null)
        {
            Grid grid = GetItemBase(name, y, () => { return original != get(); });
            y += (int)grid.Size_local_total.Y;

            IControl slider = number ?
                SliderPresets.GetHorizontalWithText(min, max, get, set, engine, 0) :
                SliderPresets.GetHorizontal(min, max, get, set, engine);
            grid.Transfer(slider, 1, 0, 1, 1);

            if (slider is Grid g)
            {
                nav.Add(g[1]);
                g[1].OnMouseEnter += () =>
                {
                    settings?.focus(grid);
                };
            }
            else
            {
                nav.Add(slider);
                slider.OnMouseEnter += () =>
                {
                    settings?.focus(grid);
                };
            }

            if (tooltip != null)
            {
                nav.Last.OnMouseStillTime += () =>
                {
                    TooltipPreset preset = TooltipPreset.Get(name, engine);
                    preset.AddDescription(tooltip);
                    preset.AddToControlLeft(grid);
                };
            }

            ButtonPresets.AddHighlight(grid as Grid, () =>
            {
                return slider.Ui != null && slider.Ui.Mouse.Control != null && (slider.Ui.Mouse.Control == slider || slider.Ui.Mouse.Control.Parent == slider);
            });

            if (enabled != null)
            {
                slider.OnUpdate += () =>
                {
                    bool b = enabled();
                    slider.Mouse_visible = b;
                    if (slider is Grid some)
                    {
                        some[1].Mouse_visible = b;
                    }
                    slider.Opacity = b ? 1f : 0.5f;
                };
            }
            items.Transfer(grid);
        }

        // Get DropdownSettings wrapper

        public void GetItem(string name, Func<byte> get, Action<byte> set, byte original, ref int y, byte max = 2, string tooltip = null)
        {
            GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
            items.Add(new SimpleDropdownItem(0, Localization.GetMainMenu("low"), false));
            if (max == 1)
            {
                items.Add(new SimpleDropdownItem(1, Localization.GetMainMenu("high"), false));
            }
            else if (max == 2)
            {
                items.Add(new SimpleDropdownItem(1, Localization.GetMainMenu("medium"), false));
                items.Add(new SimpleDropdownItem(2, Localization.GetMainMenu("high"), false));
            }
            else
            {
                items.Add(new SimpleDropdownItem(1, Localization.GetMainMenu("medium"), false));
                items.Add(new SimpleDropdownItem(2, Localization.GetMainMenu("high"), false));
                items.Add(new SimpleDropdownItem(3, Localization.GetGeneral("max"), false));
            }

            DropdownSettings dd = new DropdownSettings(
                () =>
                {
                    return get();
                },
                items,
                (item) =>
                {
                    set((byte)item.Id);
                })
            { type = 1 };

            // The wrapper returns the same dropdown each time, so the marker and the button share
            // one instance.
            GetItem(name, () => { return dd; }, original, ref y, tooltip: tooltip);
        }

        /// <summary>
        /// On/off row made of two buttons. The button matching the current value is disabled and
        /// coloured positive, and the two link to each other for horizontal navigation. Only off is
        /// added to nav, so navigation enters the row there.
        /// </summary>
        public void GetItem(string name, Func<bool> get, Action<bool> set, bool original, ref int y, string tooltip = null)
        {
            Grid grid = GetItemBase(name, y, () => { return get() != original; });
            y += (int)grid.Size_local_total.Y;

            Grid subgrid = new Grid(ContentRectangle.Stretched, 2, 1);
            grid.Transfer(subgrid, 1, 0, 1, 1);

            ButtonItem off = ButtonPresets.TextSettingsItem(ContentRectangle.Stretched, Localization.GetMainMenu("off"), engine, null);
            subgrid.Transfer(off.Control, 0, 0, 1, 1);
            ButtonItem on = ButtonPresets.TextSettingsItem(ContentRectangle.Stretched, Localization.GetMainMenu("on"), engine, null);
            subgrid.Transfer(on.Control, 1, 0, 1, 1);

            nav.Add(off.Control);

            off.Control.Links = NavigationLinks.GetHorizontal(on.Control, on.Control);
            on.Control.Links = NavigationLinks.GetHorizontal(off.Control, off.Control);

            ButtonPresets.AddHighlight(grid as Grid, () =>
            {
                return off.Control.Ui != null && (off.Control.Ui.Mouse.Control == off.Control || off.Control.Ui.Mouse.Control == on.Control);
            });

            off.Control.OnMouseEnter += () =>
            {
                settings?.focus(grid);
            };
            on.Control.OnMouseEnter += () =>
            {
                settings?.focus(grid);
            };

            if (tooltip != null)
            {
                off.Control.OnMouseStillTime += () =>
                {
                    TooltipPreset preset = TooltipPreset.Get(name, engine);
                    preset.AddDescription(tooltip);
                    preset.AddToControlLeft(grid);
                };
                on.Control.OnMouseStillTime += () =>
                {
                    TooltipPreset preset = TooltipPreset.Get(name, engine);
                    preset.AddDescription(tooltip);
                    preset.AddToControlLeft(grid);
                };
            }

            if (get())
            {
                on.Control.Enabled = false;
                on.Label.Color = LabelPresets.Color_positive;
                // The off button is drawn above on while on is the active choice.
                subgrid.MoveToTop(off.Control);
            }
            else
            {
                off.Control.Enabled = false;
                off.Label.Color = LabelPresets.Color_positive;
            }

            // After set(true), the value is read back, and the buttons swap only if the setter
            // accepted it. Navigation is rebuilt and focus moves to off, the button that just
            // became enabled.
            on.Control.OnButtonPress += () =>
            {
                set(true);

                if (get())
                {
                    on.Control.Enabled = false;
                    off.Control.Enabled = true;
                    subgrid.MoveToTop(off.Control);
                    on.Label.Color = LabelPresets.Color_positive;
                    off.Label.Color = LabelPresets.Color_main;
                    NewGameUI.SetupNavigation(nav);
                    on.Control.Ui.Navigation.UpdateControl(off.Control);
                }
            };

            // Mirror of the on handler: focus moves to on once off becomes the active choice.
            off.Control.OnButtonPress += () =>
            {
                set(false);

                if (!get())
                {
                    off.Control.Enabled = false;
                    on.Control.Enabled = true;
                    subgrid.MoveToTop(on.Control);
                    off.Label.Color = LabelPresets.Color_positive;
                    on.Label.Color = LabelPresets.Color_main;
                    NewGameUI.SetupNavigation(nav);
                    on.Control.Ui.Navigation.UpdateControl(on.Control);
                }
            };

            items.Transfer(grid);
        }


        // Get DropdownSettings funcs

        public DropdownSettings GetLangaugeSettings()
        {
            GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
            for (int i = 0; i < UserSettings.Languages.Length; i++)
            {
                items.Add(new SimpleDropdownItem(i, Localization.GetLanguages(UserSettings.Languages[i]), false));
            }

            return new DropdownSettings(
                GetCurrentLangauge,
                items,
                (SimpleDropdownItem item) =>
                {
                    SetLangauge(item.Id);
                })
            {
                type = 1
            };
        }

        private int GetCurrentLangauge()
        {
            return GetCurrentLangauge(Localization.Language);
        }

        /// <summary>
        /// Returns the index of the language in UserSettings.Languages, or 0 when it is not listed.
        /// </summary>
        private int GetCurrentLangauge(string language)
        {
            for (int i = 0; i < UserSettings.Languages.Length; i++)
            {
                if (language == UserSettings.Languages[i])
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Language switches immediately rather than on Apply. new_settings takes the language
        /// Localization reports after the reload, and the rows, tab labels, bottom labels and
        /// header are rebuilt or re-read in the new language.
        /// </summary>
        private void SetLangauge(int id)
        {
            SetLangauge(id, engine);
            new_settings.language = Localization.Language;
            SelectCategory(current_category, true);

            for (int i = 0; i < labels.Count; i++) // localization change
            {
                labels[i].Item1.Text = Localization.GetGeneral(labels[i].Item2);
            }

            string s = "<!cicon_cogwheel_x2> ";
            label_header.Text = s + Localization.GetMainMenu("settings");
        }

        /// <summary>
        /// Reports the chosen language through the connection's flag call, then reloads
        /// localization. The main scene is passed as a GameScene when it is one.
        /// </summary>
        public static void SetLangauge(int id, GameEngine engine)
        {
            Main.Connection.SendFlag("lang", UserSettings.Languages[id], false);
            Localization.Reload(UserSettings.Languages[id], engine, engine.Main_scene as GameScene, false);
        }


        /// <summary>
        /// Ids 0..3 are stored directly as the mouse_movement byte.
        /// </summary>
        public DropdownSettings GetMouseMovementSettings()
        {
            GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
            items.Add(new SimpleDropdownItem(0, Localization.GetMainMenu("grab"), false));
            items.Add(new SimpleDropdownItem(1, Localization.GetMainMenu("grab_inverted"), false));
            items.Add(new SimpleDropdownItem(2, Localization.GetMainMenu("slide"), false));
            items.Add(new SimpleDropdownItem(3, Localization.GetMainMenu("slide_inverted"), false));

            return new DropdownSettings(
                () =>
                {
                    return new_settings.mouse_movement;
                }, 
                items,
                (item) =>
                {
                    new_settings.mouse_movement = (byte)item.Id;
                })
            {
                type = 1
            };
        }

        /// <summary>
        /// Each entry shows the currency's localized name and a sample balance of 100000 formatted
        /// in that currency. Ids stay the indices into MainData.Currencies, so sorting the list for
        /// display does not change which currency SetCurrency stores.
        /// </summary>
        public DropdownSettings GetCurrencySettings()
        {
            GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
            for (int i = 0; i < MainData.Currencies.Length; i++)
            {
                string s = Localization.GetCurrency(MainData.Currencies[i].Name);
                s += " (" + StrConversions.GetBalance(100000L, MainData.Currencies[i], false) + ")";
                items.Add(new SimpleDropdownItem(i, s, false));
            }

            DropdownSettings dd = new DropdownSettings(
                GetCurrentCurrency,
                items,
                (item) =>
                {
                    SetCurrency(item.Id);
                })
            {
                search = true
            };
            dd.Sort();
            dd.type = 1;
            return dd;
        }

        private int GetCurrentCurrency()
        {
            return GetCurrentCurrency(new_settings.currency);
        }

        /// <summary>
        /// Returns the currency's index by name, or 0 when none matches.
        /// </summary>
        private int GetCurrentCurrency(string currency)
        {
            for (int i = 0; i < MainData.Currencies.Length; i++)
            {
                if (currency == MainData.Currencies[i].Name)
                {
                    return i;
                }
            }
            return 0;
        }

        private void SetCurrency(int id)
        {
            new_settings.currency = MainData.Currencies[id].Name;
        }

        public DropdownSettings GetDateFormatSettings()
        {
            GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
            items.Add(new SimpleDropdownItem(0, Localization.GetGeneral("auto"), false));
            items.Add(new SimpleDropdownItem(1, $"{Localization.GetGeneral("month")} - {Localization.GetGeneral("day")} - {Localization.GetGeneral("year")}", false));
            items.Add(new SimpleDropdownItem(2, $"{Localization.GetGeneral("year")} - {Localization.GetGeneral("month")} - {Localization.GetGeneral("day")}", false));
            items.Add(new SimpleDropdownItem(3, $"{Localization.GetGeneral("day")} - {Localization.GetGeneral("month")} - {Localization.GetGeneral("year")}", false));

            return new DropdownSettings(
                () =>
                {
                    return GetCurrentDateFormat();
                },
                items,
                (item) =>
                {
                    SetDateFormat(item.Id);
                })
            {
                type = 1
            };
        }

        /// <summary>
        /// Writes both new_settings and the static StrConversions.custom_date_format, so the new
        /// format is used at once. Id 0, auto, stores null in both; an id outside 0..3 changes
        /// nothing.
        /// </summary>
        private void SetDateFormat(int id)
        {
            if (id == 0)
            {
                new_settings.date_format = StrConversions.custom_date_format = null;
            }
            else if (id == 1)
            {
                StrConversions.custom_date_format = new_settings.date_format = "mdy";
            }
            else if (id == 2)
            {
                StrConversions.custom_date_format = new_settings.date_format = "ymd";
            }
            else if (id == 3)
            {
                StrConversions.custom_date_format = new_settings.date_format = "dmy";
            }
        }

        /// <summary>
        /// Maps the stored format back to its item id: null is 0, "mdy" 1, "ymd" 2, "dmy" 3, and
        /// anything else -1, which matches no item.
        /// </summary>
        private int GetCurrentDateFormat()
        {
            if (new_settings.date_format == null)
            {
                return 0;
            }
            else if (new_settings.date_format == "mdy")
            {
                return 1;
            }
            else if (new_settings.date_format == "ymd")
            {
                return 2;
            }
            else if (new_settings.date_format == "dmy")
            {
                return 3;
            }
            return -1;
        }


        private float GetZoom()
        {
            return new_settings.ui_zoom;
        }

        /// <summary>
        /// Rounds to one decimal before use: 1.26 gives (int)(12.6 + 0.5) = 13, then 1.3. The
        /// rounded value updates this screen, new_settings and, through the static overload, the
        /// whole UI immediately.
        /// </summary>
        private void SetZoom(float value)
        {
            value = (int)(value * 10 + 0.5f) / 10f;
            main_control.Zoom_local = new_settings.ui_zoom = value;
            SetZoom(value, engine);
        }


        private float GetMouseZoom()
        {
            return new_settings.ui_zoom_mouse;
        }

        /// <summary>
        /// Rounded to one decimal the same way as SetZoom, and written to Main.Settings immediately
        /// as well as to new_settings.
        /// </summary>
        private void SetMouseZoom(float value)
        {
            value = (int)(value * 10 + 0.5f) / 10f;
            Main.Settings.ui_zoom_mouse = new_settings.ui_zoom_mouse = value;
        }

        /// <summary>
        /// Does nothing when the zoom is unchanged. Otherwise it updates the setting, the scene UI
        /// zoom and the font resolution, then saves. A game scene with at least one company also
        /// reloads its UI.
        /// </summary>
        public static void SetZoom(float value, GameEngine engine)
        {
            if (Main.Settings.ui_zoom == value)
            {
                return;
            }
            Main.Settings.ui_zoom = value;
            engine.Main_scene.UI.SetZoom(value);
            MainData.ChangeFontResolution(engine, value);
            Main.Settings.Save(engine);
            if (engine.Main_scene is GameScene gs && gs.Session.Companies.Count > 0)
            {
                gs.ReloadUI();
            }
        }


        private bool GetRunInBackground()
        {
            return new_settings.run_in_background;
        }

        private void SetRunInBackground(bool value)
        {
            new_settings.run_in_background = value;
        }

        private bool GetAnalytics()
        {
            return new_settings.analytics;
        }

        private void SetAnalytics(bool value)
        {
            new_settings.analytics = value;
        }

        /// <summary>
        /// Not a stored setting. The getter always returns 0, and picking reset asks for
        /// confirmation before resetting achievements; declining does nothing.
        /// </summary>
        private DropdownSettings GetAchievementSettings()
        {
            GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
            items.Add(new SimpleDropdownItem(0, Localization.GetMainMenu("on"), false));
            items.Add(new SimpleDropdownItem(1, Localization.GetMainMenu("reset"), false));

            return new DropdownSettings(
                () =>
                {
                    return 0;
                },
                items,
                SetAchievements)
            {
                type = 1
            };
        }

        private void SetAchievements(SimpleDropdownItem item)
        {
            if (item.Id == 1)
            {
                ConfirmUI.Get(Localization.GetMainMenu("achievements_reset"),
                    Localization.GetMainMenu("achievements_reset_info"), 
                    () =>
                    {
                    },
                    () =>
                    {
                        Main.Achievements.Reset();
                    }, engine, agree: Localization.GetMainMenu("reset"));
            }
        }

        private DropdownSettings GetTooltipSettings()
        {
            GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
            items.Add(new SimpleDropdownItem(0, Localization.GetMainMenu("tooltip_lock_instant"), false));
            items.Add(new SimpleDropdownItem(1, Localization.GetMainMenu("tooltip_lock_delayed"), false));

            return new DropdownSettings(
                GetTooltip,
                items,
                SetTooltip)
            {
                type = 1
            };
        }

        /// <summary>
        /// Item 0 is instant and 1 is delayed; any non-zero id counts as delayed.
        /// </summary>
        private int GetTooltip()
        {
            return new_settings.tooltip_delay ? 1 : 0;
        }

        private void SetTooltip(SimpleDropdownItem item)
        {
            new_settings.tooltip_delay = item.Id != 0;
        }

        private DropdownSettings GetTutorialSettings()
        {
            GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
            items.Add(new SimpleDropdownItem(0, Localization.GetMainMenu("off"), false));
            items.Add(new SimpleDropdownItem(1, Localization.GetMainMenu("on"), false));
            items.Add(new SimpleDropdownItem(2, Localization.GetMainMenu("reset"), false));

            return new DropdownSettings(
                GetTutorial,
                items,
                SetTutorial)
            {
                type = 1
            };
        }

        private int GetTutorial()
        {
            return new_settings.tutorial ? 1 : 0;
        }

        /// <summary>
        /// Both on (1) and reset (2) turn the tutorial on; reset also clears every tutorial mark at
        /// once, before Apply.
        /// </summary>
        private void SetTutorial(SimpleDropdownItem item)
        {
            new_settings.tutorial = item.Id != 0;
            if (item.Id == 2)
            {
                Main.Tutorial.UnmarkAll();
            }
        }

        private void SetAudio(float value)
        {
            new_settings.audio = Main.Settings.audio = value;
        }

        private void SetAudioUI(float value)
        {
            new_settings.audio_ui = Main.Settings.audio_ui = value;
        }

        private void SetMusic(float value)
        {
            new_settings.music = Main.Settings.music = value;
            engine.Sound_system.SetBackgroundVolume(Main.Settings.music * Main.Settings.audio);
        }

        private void SetAmbience(float value)
        {
            new_settings.ambience = Main.Settings.ambience = value;
        }

        private void SetCruise(float value)
        {
            new_settings.cruise = Main.Settings.cruise = value;
        }

        /// <summary>
        /// Item ids 0..4 stand for 1, 5, 10, 30 and 60 minutes.
        /// </summary>
        private DropdownSettings GetAutosavesSettings()
        {
            GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
            items.Add(new SimpleDropdownItem(0, Localization.GetMainMenu("1_minute"), false));
            items.Add(new SimpleDropdownItem(1, Localization.GetMainMenu("5_minutes"), false));
            items.Add(new SimpleDropdownItem(2, Localization.GetMainMenu("10_minutes"), false));
            items.Add(new SimpleDropdownItem(3, Localization.GetMainMenu("30_minutes"), false));
            items.Add(new SimpleDropdownItem(4, Localization.GetMainMenu("60_minutes"), false));

            return new DropdownSettings(
                GetCurrentAutosaveInterval,
                items,
                SetAutosaveInterval)
            {
                type = 1
            };
        }

        private int GetCurrentAutosaveInterval()
        {
            return GetCurrentAutosaveInterval(new_settings.autosaves_interval);
        }

        /// <summary>
        /// Maps minutes to an item index. Values other than 5, 10, 30 or 60, including 1, show as
        /// index 0, so 15 would show as 1 minute.
        /// </summary>
        private int GetCurrentAutosaveInterval(int interval)
        {
            if (interval == 5)
            {
                return 1;
            }
            else if (interval == 10)
            {
                return 2;
            }
            else if (interval == 30)
            {
                return 3;
            }
            else if (interval == 60)
            {
                return 4;
            }
            return 0;
        }

        /// <summary>
        /// Inverse of the mapping above; index 0 and any unknown id store 1 minute.
        /// </summary>
        private void SetAutosaveInterval(SimpleDropdownItem item)
        {
            if (item.Id == 1)
            {
                new_settings.autosaves_interval = 5;
            }
            else if (item.Id == 2)
            {
                new_settings.autosaves_interval = 10;
            }
            else if (item.Id == 3)
            {
                new_settings.autosaves_interval = 30;
            }
            else if (item.Id == 4)
            {
                new_settings.autosaves_interval = 60;
            }
            else
            {
                new_settings.autosaves_interval = 1;
            }
        }


        private bool GetZoomToCursor()
        {
            return new_settings.zoom_to_cursor;
        }

        private void SetZoomToCursor(bool value)
        {
            new_settings.zoom_to_cursor = value;
        }


        private bool GetCustomCursor()
        {
            return new_settings.custom_cursor;
        }

        /// <summary>
        /// Sets the pointer graphics flag and Main.Settings directly, so the cursor changes without
        /// Apply.
        /// </summary>
        private void SetCustomCursor(bool value)
        {
            PointerControl.Use_graphics = Main.Settings.custom_cursor = new_settings.custom_cursor = value;
        }

        private DropdownSettings GetCustomCursorColorSettings()
        {
            GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
            items.Add(new SimpleDropdownItem(0, Localization.GetGeneral("default"), false));
            items.Add(new SimpleDropdownItem(1, Localization.GetCompany("company_colors"), false));

            return new DropdownSettings(
                GetCurrentCursorColor,
                items,
                SetCurrentCursorColor)
            {
                type = 1
            };
        }

        private int GetCurrentCursorColor()
        {
            return new_settings.custom_cursor_color ? 1 : 0;
        }

        private void SetCurrentCursorColor(SimpleDropdownItem item)
        {
            new_settings.custom_cursor_color = item.Id == 1;
        }


        private bool GetEdgeScrolling()
        {
            return new_settings.edge_scrolling;
        }

        private void SetEdgeScrolling(bool value)
        {
            new_settings.edge_scrolling = value;
        }


        private float GetEdgeScrollingSpeed()
        {
            return new_settings.camera_speed;
        }

        private void SetEdgeScrollingSpeed(float value)
        {
            new_settings.camera_speed = value;
        }


        private float GetMouseSensitivity()
        {
            return new_settings.mouse_sensitivity;
        }

        private void SetMouseSensitivity(float value)
        {
            new_settings.mouse_sensitivity = value;
        }


        private bool GetLockCursor()
        {
            return new_settings.lock_cursor;
        }

        private void SetLockCursor(bool value)
        {
            new_settings.lock_cursor = value;
        }

        private DropdownSettings GetMetricSettings()
        {
            GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
            items.Add(new SimpleDropdownItem(0, Localization.GetMainMenu("metric"), false));
            items.Add(new SimpleDropdownItem(1, Localization.GetMainMenu("imperial"), false));

            return new DropdownSettings(
                GetCurrentMetric,
                items,
                SetMetric)
            {
                type = 1
            };
        }

        /// <summary>
        /// Index 0 is metric, so true maps to 0 and false to 1; SetMetric inverts this.
        /// </summary>
        private int GetCurrentMetric()
        {
            return new_settings.metric ? 0 : 1;
        }

        private void SetMetric(SimpleDropdownItem item)
        {
            new_settings.metric = item.Id == 0;
        }


        private bool GetFullscreen()
        {
            return new_settings.fullscreen;
        }

        private void SetFullscreen(bool value)
        {
            new_settings.fullscreen = value;
        }


        private bool GetBorderless()
        {
            return new_settings.borderless;
        }

        private void SetBorderless(bool value)
        {
            new_settings.borderless = value;
        }


        private bool GetVSync()
        {
            return new_settings.vsync;
        }

        private void SetVSync(bool value)
        {
            new_settings.vsync = value;
        }

        /// <summary>
        /// Lists every display mode the adapter supports as "WxH", with ids equal to the
        /// enumeration order. If the current back-buffer size is not among them, an extra entry
        /// with id -1 is appended so the dropdown can still show it.
        /// </summary>
        public DropdownSettings GetResolutionSettings()
        {
            GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
            var en = engine.Device.Adapter.SupportedDisplayModes.GetEnumerator();
            bool not_exists = false;
            string current = engine.Graphics.PreferredBackBufferWidth + "x" + engine.Graphics.PreferredBackBufferHeight;
            for (int k = 0; en.MoveNext(); k++)
            {
                items.Add(new SimpleDropdownItem(k, en.Current.Width + "x" + en.Current.Height, false));
                // items grows by one on each pass, so items[k] is the entry just added.
                if (items[k].Text == current)
                {
                    not_exists = true;
                }    
            }
            if (!not_exists)
            {
                items.Add(new SimpleDropdownItem(-1, current, false));
            }
            return new DropdownSettings(
                () =>
                {
                    return GetCurrentResolution(items);
                },
                items,
                SetResolution)
            {
                type = 1
            };
        }

        /// <summary>
        /// Matches the current back-buffer size by text and returns that item's id, or -1 when
        /// there is none.
        /// </summary>
        private int GetCurrentResolution(GrowArray<SimpleDropdownItem> items)
        {
            string current = engine.Graphics.PreferredBackBufferWidth + "x" + engine.Graphics.PreferredBackBufferHeight;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Text == current)
                {
                    return items[i].Id;
                }
            }
            return -1;
        }

        /// <summary>
        /// Ignored in borderless fullscreen and for the id -1 entry, which only shows the current
        /// size. Otherwise the text is stored as the resolution and checked against the engine.
        /// </summary>
        private void SetResolution(SimpleDropdownItem item)
        {
            if (new_settings.fullscreen && new_settings.borderless || item.Id == -1)
            {
                return;
            }
            new_settings.resolution = item.Text;
            new_settings.ValidateResolution(engine);
        }


        private DropdownSettings GetFireworksSettings()
        {
            GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
            items.Add(new SimpleDropdownItem(0, Localization.GetMainMenu("off"), false));
            items.Add(new SimpleDropdownItem(1, Localization.GetMainMenu("low"), false));
            items.Add(new SimpleDropdownItem(2, Localization.GetMainMenu("high"), false));

            return new DropdownSettings(
                GetCurrentFireworks,
                items,
                SetFireworks)
            {
                type = 1
            };
        }

        /// <summary>
        /// Item ids 0..2 are stored directly as the fireworks byte; the same holds for the day and
        /// night cycle below.
        /// </summary>
        private int GetCurrentFireworks()
        {
            return new_settings.fireworks;
        }

        private void SetFireworks(SimpleDropdownItem item)
        {
            new_settings.fireworks = (byte)item.Id;
        }

        private DropdownSettings GetDayNightSettings()
        {
            GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
            items.Add(new SimpleDropdownItem(0, Localization.GetMainMenu("on"), false));
            items.Add(new SimpleDropdownItem(1, Localization.GetMainMenu("always_day"), false));
            items.Add(new SimpleDropdownItem(2, Localization.GetMainMenu("always_night"), false));

            return new DropdownSettings(
                GetCurrentDayNight,
                items,
                SetDayNight)
            {
                type = 1
            };
        }

        private int GetCurrentDayNight()
        {
            return new_settings.day_night;
        }

        private void SetDayNight(SimpleDropdownItem item)
        {
            new_settings.day_night = (byte)item.Id;
        }


        private bool GetChromatic()
        {
            return new_settings.chromatic;
        }

        private void SetChromatic(bool value)
        {
            new_settings.chromatic = value;
        }


        private byte GetWorldQuality()
        {
            return new_settings.world_quality;
        }

        private void SetWorldQuality(byte value)
        {
            new_settings.world_quality = value;
        }

        private byte GetWorldResolution()
        {
            return new_settings.world_resolution;
        }

        private void SetWorldResolution(byte value)
        {
            new_settings.world_resolution = value;
        }


        private byte GetRoadRailQuality()
        {
            return new_settings.road_rail_quality;
        }

        private void SetRoadRailQuality(byte value)
        {
            new_settings.road_rail_quality = value;
        }


        private byte GetVehiclesQuality()
        {
            return new_settings.vehicles_quality;
        }

        private void SetVehiclesQuality(byte value)
        {
            new_settings.vehicles_quality = value;
        }


        private float GetVehiclesScale()
        {
            return new_settings.vehicles_scale;
        }

        /// <summary>
        /// Also updates the static VehicleBaseUser.scale immediately, as SetSettingsByCategory
        /// does.
        /// </summary>
        private void SetVehiclesScale(float value)
        {
            VehicleBaseUser.scale = new_settings.vehicles_scale = value;
        }
    }
}
