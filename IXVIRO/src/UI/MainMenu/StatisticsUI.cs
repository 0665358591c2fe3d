/*
 * Builds the main-menu statistics screen. It is a faded-in panel with a header, a scrolling list
 * of counters, a grid of the vehicles bought, and a sorted list of achievements with progress bars
 * and tooltips. The constructor creates the root control and then calls Populate, which does
 * nothing until CheckIfLoaded reports that the scene's default data is present; until then Update
 * retries Populate on every update. Each row helper takes a ref y offset, places its control at
 * that offset inside main_collection and advances it, and Populate finally sizes the list from the
 * total. Toggling between global and session statistics, or resetting achievements, clears
 * main_collection and rebuilds it along the same path.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using JALVOTRO;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using PriraVio.Threading;
using PriraVio.Utility;
using static IXVIRO.Data.Entities.VehicleBaseEntity;

namespace IXVIRO.UI.MainMenu
{
    public class StatisticsUI
    {
        /// <summary>
        /// Engine whose Main_scene is cast to GameScene for cities, countries, settings and session
        /// data.
        /// </summary>
        private GameEngine engine;
        /// <summary>
        /// Root control handed to MainMenuBack.Show; it holds the shadow, the background panel, the
        /// header, the loading icon, the scroll view and the back button.
        /// </summary>
        private ControlCollection main_control;
        /// <summary>
        /// Contents of the vertical scroll view. It stays null until the first successful Populate,
        /// and Update uses that null as its signal to keep retrying.
        /// </summary>
        private ControlCollection main_collection;

        /// <summary>
        /// Background task that loads the scene's default data; it is kept only while that task is
        /// pending.
        /// </summary>
        private ActionReference loading_action;
        /// <summary>
        /// Load state read by CheckIfLoaded: 0 means not checked yet, 1 means the background load
        /// is running, and 2 means the data is ready and the list may be built.
        /// </summary>
        private byte loading = 0;
        /// <summary>
        /// Spinner shown while loading is 1; it is closed with an animation once the task finishes.
        /// </summary>
        private IControl loading_control;

        /// <summary>
        /// Column width shared with FeedbackUI. Every row, header, button and vehicle-grid cell
        /// size in this class is derived from it.
        /// </summary>
        public static int Width => FeedbackUI.Width;

        /// <summary>
        /// Order matters: GetMainControl must run first because AddHeader, CheckIfLoaded and
        /// Populate all transfer children into main_control.
        /// </summary>
        public StatisticsUI(GameEngine engine)
        {
            StateLog.SetState("Entered Statistics");
            this.engine = engine;
            GetMainControl();

            AddHeader(Localization.GetHotkeys("statistics"), MainData.Size_button, 0.7f);

            Populate();
        }

        /// <summary>
        /// MainMenuBack is opened before this screen is built, and the finished root control is
        /// then passed to MainMenuBack.Show to display it.
        /// </summary>
        public static void Open(GameEngine engine)
        {
            MainMenuBack.Open(engine);
            StatisticsUI ui = new StatisticsUI(engine);
            MainMenuBack.Show(ui.main_control);
        }

        /// <summary>
        /// Per-update hook attached in GetMainControl. Until the list exists, it only polls
        /// Populate, so input is ignored while data is loading.
        /// </summary>
        private void Update()
        {
            if (main_collection == null)
            {
                Populate();
                return;
            }

            // A root control that has no Ui or is already closing stops taking mouse input and
            // skips the back-key check, so a second back press during the close animation does
            // nothing.
            if (main_control.Ui == null || main_control.Closing)
            {
                main_control.Mouse_visible = false;
                return;
            }

            if (Main.BlockInput())
            {
                return;
            }

            // The back hotkey reopens the main menu, the same thing the on-screen back button
            // does.
            if (Hotkeys.BackPressed())
            {
                MainMenuUI.Open(engine);
            }
        }

        /// <summary>
        /// The root stretches over the screen and starts fully transparent; SetAnimation fades it
        /// to opacity 1 over 0.1, and the close animation fades it back to 0.
        /// </summary>
        private void GetMainControl()
        {
            main_control = new ControlCollection(ContentRectangle.Stretched);
            main_control.Zoom_local = Main.Settings.ui_zoom;
            main_control.Opacity = 0f;
            main_control.OnUpdate += Update;
            main_control.SetAnimation(AnimationPresets.Opacity(1, 0.1f));
            main_control.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.1f));

            // A stretched shadow image drawn at zoom 10 under the content panel.
            Image shadow = new Image(ContentRectangle.Stretched, MainData.Panel_settings_shadow);
            shadow.Zoom_local = 10;
            main_control.Transfer(shadow);

            // The background panel is Width plus Margin_content on each side, centred horizontally
            // and stretched vertically, so the scroll view of width Width - Size_button fits
            // inside it.
            Image back = new Image(new ContentRectangle(0, 0, Width + MainData.Margin_content * 2, 0, 1), MainData.Panel_load_back);
            back.horizontal_alignment = HorizontalAlignment.Center;
            back.vertical_alignment = VerticalAlignment.Stretch;
            main_control.Transfer(back);
        }

        /// <summary>
        /// Bottom-centred button half a column wide and two button heights tall, with a Size_button
        /// margin. Its icon is the gamepad glyph for GameKeys.Back, and pressing it returns to the
        /// main menu.
        /// </summary>
        private void GetBackButton()
        {
            Button back = ButtonPresets.GetSettings(new ContentRectangle(0, 0, Width / 2, MainData.Size_button * 2), engine, out ControlCollection collection, null, null);
            back.horizontal_alignment = HorizontalAlignment.Center;
            back.vertical_alignment = VerticalAlignment.Bottom;
            back.Margin_local = new FloatSpace(MainData.Size_button);
            ISpriteUI sprite = engine.Data.GetSprite(Hotkeys.GetSteamDeckIcon(engine.Keys.GetGamepadKey((int)GameKeys.Back)));
            SettingsUI.SetUpBottomButton(collection, "go_back", sprite, engine, null);
            main_control.Transfer(back);
            back.OnButtonPress += () =>
            {
                MainMenuUI.Open(engine);
            };
        }

        /// <summary>
        /// Places a centred title container at offset y in main_control rather than in the scroll
        /// list, so the header stays fixed while the list scrolls. The container fades in over 0.5
        /// with ease-out and fades out over 0.2.
        /// </summary>
        private void AddHeader(string name, int y, float zoom = 0.7f)
        {
            ControlContainer header = new ControlContainer(new ContentRectangle(0, y, Width, MainData.Size_button * 2, 1));
            header.horizontal_alignment = HorizontalAlignment.Center;
            header.Opacity = 0;

            main_control.Transfer(header);
            y += (int)header.Size_local_total.Y;

            Label label = LabelPresets.GetMainMenu(name, engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            label.Zoom_local = zoom;
            header.TransferContent(label);

            header.SetAnimation(AnimationPresets.Opacity(1, 0.5f, Keyframe.EaseOutCubic));
            header.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
        }

        /// <summary>
        /// True when the global statistics view is selected. Populate reloads it from UIHistory
        /// under "stats_global" and the toggle button flips it, so the choice persists between
        /// visits.
        /// </summary>
        bool global;

        /// <summary>
        /// Small state machine called from Populate. On the first call it either starts
        /// LoadDefaultData in the background and shows a spinner (state 1) or, if Country_names is
        /// already set, goes straight to 2. Later calls move from 1 to 2 once the task reports
        /// Finished. It returns true only in state 2.
        /// </summary>
        private bool CheckIfLoaded()
        {
            if (loading == 0)//start loading
            {
                // Country_names being null is taken as the sign that the scene's default data has
                // not been loaded yet.
                GameScene scene = (GameScene)engine.Main_scene;
                if (scene.Country_names == null)
                {
                    loading_action = Main.Workers.background_tasks.Add(scene.LoadDefaultData, true);
                    loading = 1;

                    loading_control = LoadingIcon.GetControl();
                    loading_control.horizontal_alignment = HorizontalAlignment.Center;
                    loading_control.vertical_alignment = VerticalAlignment.Center;
                    main_control.Transfer(loading_control);
                }
                else
                {
                    loading = 2;
                }
            }
            else if (loading_action != null && loading_action.Finished)//data is loaded
            {
                // The action is cleared so this branch runs only once; later calls just return
                // true because loading stays 2.
                loading = 2;
                loading_action = null;
                loading_control.CloseWithAnimation(true);
            }

            return loading == 2;
        }

        /// <summary>
        /// Builds or rebuilds the whole list. The first successful call creates the scroll view and
        /// the back button; later calls only clear main_collection, so those controls are not
        /// duplicated. Rows are added from y = 0 down, and each helper advances y.
        /// </summary>
        private void Populate()
        {
            if (!CheckIfLoaded())
            {
                return;
            }

            if (main_collection == null)
            {
                // Starts at zero size; its height is set from the final y at the end of this
                // method so the scroll view knows how far it can scroll.
                main_collection = new ControlCollection(ContentRectangle.Zero);
                main_collection.Margin_local = new FloatSpace(MainData.Size_button, 0);
                main_collection.horizontal_alignment = HorizontalAlignment.Stretch;

                ScrollSettings scroll_settings = ContentPreset.GetScrollSettings();
                // Stores the scroll position under the history key "stats", separate from the
                // "stats_global" toggle.
                scroll_settings.history = "stats";

                // Vertical scroll view Size_button narrower than Width, centred, with a margin of
                // three button heights, which leaves room for the header and the bottom back
                // button.
                IControl content = ScrollPreset.GetVertical(new ContentRectangle(0, 0, Width - MainData.Size_button, 0, 1), main_collection, scroll_settings);
                content.horizontal_alignment = HorizontalAlignment.Center;
                content.vertical_alignment = VerticalAlignment.Stretch;
                content.Margin_local = new FloatSpace(0, MainData.Size_button * 3);
                main_control.Transfer(content);

                GetBackButton();
            }
            else
            {
                main_collection.Clear();
            }

            int y = 0;
            GameScene scene = (GameScene)engine.Main_scene;
            Statistics stats = Main.Statistics;
            // In tutorial mode there is no switch and stats stays Main.Statistics. Otherwise the
            // switch is drawn and, unless global is selected, the counters come from the current
            // scene's statistics.
            if (scene.Settings.Game_mode != GameMode.Tutorial)
            {
                GetGlobalSwitch(ref y);
                global = UIHistory.Get("stats_global", false);

                if (!global)
                {
                    stats = scene.Statistics;
                }
            }

            PopulateStats(stats, ref y);
            PopulateVehicles(stats, ref y);
            PopulateAchievements(ref y);
            // The reset button appears only in the tutorial or in the global view, never in the
            // session view.
            if (scene.Settings.Game_mode == GameMode.Tutorial || global)
            {
                GetResetButton(ResetAchievements, ref y);
            }
            
            // Total height of every row added above, used as the scrollable extent.
            main_collection.Size_local = new Vector2(0, y);
        }

        /// <summary>
        /// Asks for confirmation first. DoResetAchievements is the callback that acts; the other
        /// callback passed is an empty lambda.
        /// </summary>
        private void ResetAchievements()
        {
            ConfirmUI.Get(Localization.GetMainMenu("achievements_reset"), Localization.GetMainMenu("achievements_reset_info"), () => { }, DoResetAchievements, engine);
        }

        /// <summary>
        /// Clears all achievements and rebuilds the list so the unlocked state, sort order and
        /// progress bars refresh immediately.
        /// </summary>
        private void DoResetAchievements()
        {
            Main.Achievements.Reset();
            Populate();
        }

        /// <summary>
        /// Half-width centred button at offset y. y is advanced by its full size including margin,
        /// plus one more Size_button as a gap. The action is invoked only if it is not null.
        /// </summary>
        private void GetResetButton(Action action, ref int y)
        {
            Button delete = ButtonPresets.TextClose(new ContentRectangle(0, y, Width / 2, MainData.Size_button), Localization.GetMainMenu("reset"), engine).Control;
            delete.horizontal_alignment = HorizontalAlignment.Center;
            delete.Margin_local = new FloatSpace(MainData.Margin_content);
            y += (int)delete.Size_local_total.Y;
            main_collection.Transfer(delete);
            delete.OnButtonPress += () =>
            {
                action?.Invoke();
            };

            y += MainData.Size_button;
        }

        /// <summary>
        /// Adds the button that flips global, stores the new value in UIHistory and repopulates.
        /// Populate then reads the same value back from UIHistory, so the field and the history
        /// agree after each click.
        /// </summary>
        private void GetGlobalSwitch(ref int y)
        {
            Button button = ButtonPresets.TextGreenPulse(new ContentRectangle(0, y, Width / 2, MainData.Size_button), Localization.GetHotkeys("Toggle_Stats"), engine).Control;
            button.horizontal_alignment = HorizontalAlignment.Center;
            button.Margin_local = new FloatSpace(MainData.Margin_content);
            y += (int)button.Size_local_total.Y;
            main_collection.Transfer(button);
            button.OnButtonPress += () =>
            {
                global = !global;
                UIHistory.Add("stats_global", global);
                Populate();
            };

            // A label under the switch marks the global view; it is skipped in the session view.
            if (global)
            {
                AddLine(Localization.GetStats("global_stats"), ref y);
            }

            y += MainData.Size_button;
        }

        /// <summary>
        /// Adds the counter rows in groups separated by one Size_button gap. Most values come from
        /// the selected stats, but playtime, companies created, games lost, cities discovered in a
        /// game, and the maximum vehicle counts read Main.Statistics, so they show the same value
        /// in both views.
        /// </summary>
        private void PopulateStats(Statistics stats, ref int y)
        {
            // Heading row with no value, added first in every view.
            AddLine(Localization.GetCompany("sandbox_no_track"), ref y);
            CurrencyEntity currency = Main.Settings.GetCurrencyEntity();

            y += MainData.Size_button;
            AddLine(Localization.GetCompany("playtime"), StrConversions.GetTime(Main.Statistics.GetCounter("play")), ref y);
            AddLine(Localization.GetCompany("companies_created"), StrConversions.CleanNumber(Main.Statistics.GetCounter("ngame")), ref y);
            AddLine(Localization.GetCompany("games_lost"), StrConversions.CleanNumber(Main.Statistics.GetCounter("lost")), ref y);
            AddLine(Localization.GetCompany("months_played"), StrConversions.CleanNumber(stats.GetCounter("nmonth")), ref y);
            AddLine(Localization.GetCompany("max_year"), stats.GetCounter("myear").ToString(), ref y);

            y += MainData.Size_button;
            AddLine(Localization.GetCompany("money_made"), StrConversions.GetBalance(stats.GetLongCounter("mmade"), currency), ref y);
            AddLine(Localization.GetCompany("money_spent"), StrConversions.GetBalance(stats.GetLongCounter("mspent"), currency), ref y);
            // GetAndCount with the "hub_" prefix is passed false and shown as the number of hubs
            // built.
            AddLine(Localization.GetCompany("hubs_built"), StrConversions.CleanNumber(stats.GetAndCount("hub_", false)), ref y);
            // GetMaxName returns the key with the highest count under the prefix; removing the
            // prefix leaves a city name, which City translates. For example, "hub_Paris" becomes
            // "Paris" and then Paris's name in the current language.
            AddLine(Localization.GetCompany("favorite_hub"), City(stats.GetMaxName("hub_").Replace("hub_", "")), ref y);
            AddLine(Localization.GetCompany("favorite_first_hub"), City(stats.GetMaxName("hubf_").Replace("hubf_", "")), ref y);

            y += MainData.Size_button;
            AddLine(Localization.GetCompany("routes"), StrConversions.CleanNumber(stats.GetCounter("routes")), ref y);
            AddLine(Localization.GetCompany("roads_built"), StrConversions.GetDistance(stats.GetLongCounter("roads")), ref y);
            AddLine(Localization.GetCompany("rails_built"), StrConversions.GetDistance(stats.GetLongCounter("rails")), ref y);

            y += MainData.Size_button;
            AddLine(Localization.GetCompany("max_company_value"), StrConversions.GetBalance(stats.GetLongCounter("mvalue"), currency), ref y);
            AddLine(Localization.GetCompany("max_city_level"), StrConversions.CleanNumber(stats.GetCounter("citym")), ref y);
            AddLine(Localization.GetCompany("max_discover_cities"), StrConversions.CleanNumber(stats.GetCounter("city_dis")), ref y);
            AddLine(Localization.GetCompany("max_discover_cities_game"), StrConversions.CleanNumber(Main.Statistics.GetCounter("city_dism")), ref y);
            AddLine(Localization.GetCompany("tasks_completed"), StrConversions.CleanNumber(stats.GetCounter("ntasks")), ref y);
            AddLine(Localization.GetCompany("tasks_failed"), StrConversions.CleanNumber(stats.GetCounter("ftasks")), ref y);

            y += MainData.Size_button;
            AddLine(Localization.GetCompany("stat_vehicles_bought"), StrConversions.CleanNumber(stats.GetAndCount("veh_", false)), ref y);
            AddLine(Localization.GetCompany("max_vehicles"), StrConversions.CleanNumber(Main.Statistics.GetCounter("vehicles_max")), ref y);
            AddLine(Localization.GetCompany("max_road_vehicles"), StrConversions.CleanNumber(Main.Statistics.GetCounter("road_v_max")), ref y);
            AddLine(Localization.GetCompany("max_trains"), StrConversions.CleanNumber(Main.Statistics.GetCounter("trains_max")), ref y);
            AddLine(Localization.GetCompany("max_planes"), StrConversions.CleanNumber(Main.Statistics.GetCounter("planes_max")), ref y);
            AddLine(Localization.GetCompany("max_ships"), StrConversions.CleanNumber(Main.Statistics.GetCounter("ships_max")), ref y);
            // Same prefix pattern with "veh_": the most-bought vehicle's internal name is shown
            // through Vehicle as its translated name.
            AddLine(Localization.GetCompany("favorite_vehicle"), Vehicle(stats.GetMaxName("veh_").Replace("veh_", "")), ref y);
        }

        /// <summary>
        /// Counters store city names in English, so this compares each city's "en" translation and
        /// returns the name in the current Localization.Language. If no city matches, the input is
        /// returned unchanged.
        /// </summary>
        private string City(string name)
        {
            GameScene scene = (GameScene)engine.Main_scene;
            for (int i = 0; i < scene.Cities.Count; i++)
            {
                if (scene.Cities[i].Name.GetTranslation("en") == name)
                {
                    return scene.Cities[i].Name.GetTranslation(Localization.Language);
                }
            }

            return name;
        }

        /// <summary>
        /// Maps an internal vehicle name to its translated name by searching road vehicles, then
        /// trains, then planes, then ships; the first match wins. An unknown name is returned as
        /// given.
        /// </summary>
        private string Vehicle(string name)
        {
            for (int i = 0; i < MainData.Road_vehicles.Length; i++)
            {
                if (MainData.Road_vehicles[i].Name == name)
                {
                    return MainData.Road_vehicles[i].Translated_name;
                }
            }

            for (int i = 0; i < MainData.Trains.Length; i++)
            {
                if (MainData.Trains[i].Name == name)
                {
                    return MainData.Trains[i].Translated_name;
                }
            }

            for (int i = 0; i < MainData.Planes.Length; i++)
            {
                if (MainData.Planes[i].Name == name)
                {
                    return MainData.Planes[i].Translated_name;
                }
            }

            for (int i = 0; i < MainData.Ships.Length; i++)
            {
                if (MainData.Ships[i].Name == name)
                {
                    return MainData.Ships[i].Translated_name;
                }
            }
            
            return name;
        }

        /// <summary>
        /// Full-width row one Size_button tall with a bold, centred text and no value, used for
        /// headings.
        /// </summary>
        private void AddLine(string text, ref int y)
        {
            ControlCollection line = new ControlCollection(new ContentRectangle(0, y, 0, MainData.Size_button, 1));
            line.horizontal_alignment = HorizontalAlignment.Stretch;
            main_collection.Transfer(line);
            y += (int)line.Size_local_total.Y;

            Label label = LabelPresets.GetBold(text, engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            line.Transfer(label);
        }

        /// <summary>
        /// Label row: default-style text on the left and the bold stats-coloured value aligned
        /// right, with a faded separator image between them.
        /// </summary>
        private void AddLine(string text, string value, ref int y)
        {
            ControlCollection line = new ControlCollection(new ContentRectangle(0, y, 0, MainData.Size_button, 1));
            line.horizontal_alignment = HorizontalAlignment.Stretch;
            main_collection.Transfer(line);
            y += (int)line.Size_local_total.Y;

            Label left = LabelPresets.GetDefault(text, engine);
            line.Transfer(left);

            // The text widths must be read after each label is transferred and before the
            // separator is built, because they set the separator's insets.
            float width_left = left.GetSizeText.X;

            Label right = LabelPresets.GetBold(value, engine, LabelPresets.Color_stats);
            right.horizontal_alignment = HorizontalAlignment.Right;
            line.Transfer(right);

            float width_right = right.GetSizeText.X;

            Image separator = new Image(MainData.Panel_load_separator);
            separator.horizontal_alignment = HorizontalAlignment.Stretch;
            separator.vertical_alignment = VerticalAlignment.Center;
            // Insets the separator by the left text's width and the value's width, each minus
            // Size_button, so it fills the gap between them and runs one Size_button under each
            // text.
            separator.Margin_local = new FloatSpace(width_left - MainData.Size_button, 0, width_right - MainData.Size_button, 0);
            separator.Opacity = 0.5f;
            separator.Location_local = new Vector2(0, 1);
            line.Transfer(separator);
        }

        /// <summary>
        /// Collects every vehicle type with a positive "veh_" counter from all four categories and
        /// draws them as a grid of icons with counts. When none was bought, nothing is added, not
        /// even the leading gap.
        /// </summary>
        private void PopulateVehicles(Statistics stats, ref int y)
        {
            GrowArray<ItemCount<VehicleBaseEntity>> items = new GrowArray<ItemCount<VehicleBaseEntity>>(8);

            AddVehicles(items, MainData.Road_vehicles, stats);
            AddVehicles(items, MainData.Trains, stats);
            AddVehicles(items, MainData.Planes, stats);
            AddVehicles(items, MainData.Ships, stats);

            if (items.Count == 0)
            {
                return;
            }

            y += MainData.Size_button;

            // Only lists with more than one entry are sorted, using CompareVehicles as the
            // ordering rule.
            if (items.Count > 1)
            {
                items.Sort(CompareVehicles);
            }

            // Five cells per row, each square with side (Width - 2 * Size_button) / 5. If Width
            // were 800 and Size_button 40, that gives 144, and item 7 would sit at x = 2 * 144 =
            // 288 on the second row.
            int layout = 5;
            int size = (Width - MainData.Size_button * 2) / layout;
            for (int i = 0; i < items.Count; i++)
            {
                int x = i % layout * size;
                // y moves down one cell at the start of each new row (items 5, 10, ...), never
                // before the first.
                if (i > 0 && (i % layout) == 0)
                {
                    y += size;
                }

                ControlCollection collection = new ControlCollection(new ContentRectangle(x, y, size, size, 1));
                // mouse_pass is set to false so the cell itself receives hover time and opens the
                // vehicle tooltip.
                collection.mouse_pass = false;
                main_collection.Transfer(collection);

                // Copied into a local so each tooltip delegate captures its own entity, not the
                // shared item array.
                VehicleBaseEntity _entity = items[i].Item;
                collection.OnMouseStillTime += delegate
                {
                    GeneralTooltips.GetVehicle(_entity, engine).AddToControlAuto(collection);
                };

                Panel icon = new Panel(new VehicleSprite(_entity.Graphics.Entity.Icon));
                icon.horizontal_alignment = HorizontalAlignment.Center;
                icon.Mouse_visible = false;
                icon.Custom_draw = true;
                // The icon is scaled to fit a cell less one Size_button, with the count label
                // aligned to the bottom under it.
                icon.ZoomFit(size - MainData.Size_button);
                collection.Transfer(icon);

                Label label = LabelPresets.GetBold(StrConversions.GetTimes(items[i].count), engine, LabelPresets.Color_stats);
                label.horizontal_alignment = HorizontalAlignment.Center;
                label.vertical_alignment = VerticalAlignment.Bottom;
                label.Margin_local = new FloatSpace(MainData.Size_button);
                collection.Transfer(label);
            }

            // Accounts for the height of the last row, which the loop never adds.
            y += size;
        }

        /// <summary>
        /// Ordering rule for PopulateVehicles: true when a was bought more times than b. Equal
        /// counts give false.
        /// </summary>
        private bool CompareVehicles(ItemCount<VehicleBaseEntity> a, ItemCount<VehicleBaseEntity> b)
        {
            return a.count > b.count;
        }

        /// <summary>
        /// The counter key is "veh_" followed by the entity's Name; only entities with a count
        /// above zero are added, each paired with its count.
        /// </summary>
        private void AddVehicles(GrowArray<ItemCount<VehicleBaseEntity>> items, VehicleBaseEntity[] entities, Statistics stats)
        {
            for (int i = 0; i < entities.Length; i++)
            {
                int count = stats.GetCounter("veh_" + entities[i].Name);
                if (count > 0)
                {
                    items.Add(new ItemCount<VehicleBaseEntity>(entities[i], count));
                }
            }
        }

        /// <summary>
        /// The heading shows completed out of total. The achievements are copied into a separate
        /// GrowArray so that sorting by CompareAchievements does not reorder Main.Achievements
        /// itself.
        /// </summary>
        private void PopulateAchievements(ref int y)
        {
            AddLine(Localization.GetMainMenu("achievements") + " " + StrConversions.OutOf(Main.Achievements.Completed(), Main.Achievements.Count), ref y);

            GrowArray<Achievement> achievements = new GrowArray<Achievement>(8);
            for (int i = 0; i < Main.Achievements.Count; i++)
            {
                achievements.Add(Main.Achievements[i]);
            }

            achievements.Sort(CompareAchievements);

            for (int i = 0; i < achievements.Count; i++)
            {
                AddAchievement(achievements[i], ref y);
            }
        }

        /// <summary>
        /// Each achievement is a 3-by-2 grid one button gap below the previous one. Column 0 is a
        /// square as wide as the grid is tall and holds the icon across both rows, column 1 is a
        /// fixed spacer, and column 2 holds the title in row 0 and the description in row 1.
        /// </summary>
        private void AddAchievement(Achievement ach, ref int y)
        {
            y += MainData.Size_button;
            Grid grid = new Grid(new ContentRectangle(0, y, 0, MainData.Size_button * 2, 1), 3, 2);
            grid.horizontal_alignment = HorizontalAlignment.Stretch;
            grid.Margin_local = new FloatSpace(0, MainData.Margin_content);
            main_collection.Transfer(grid);
            y += (int)grid.Size_local_total.Y;

            grid.SetColumn(0, SizeType.Pixels, grid.Size_local.Y);
            grid.SetColumn(1, SizeType.Pixels, MainData.Margin_content * 2);

            Label title = LabelPresets.GetBold(ach.Translated_name, engine);
            title.Margin_local = new FloatSpace(MainData.Margin_content);
            grid.Transfer(title, 2, 0);

            // A hidden achievement that is still locked shows "???" instead of its description.
            // Because the tooltip reuses description.Text, it hides the text there as well.
            LongText description = LabelPresets.GetText(ach.Hidden && !ach.Unlocked ? "???" : ach.Description, engine, Width - 220);
            description.vertical_alignment = VerticalAlignment.Top;
            description.Margin_local = new FloatSpace(MainData.Margin_content);
            grid.Transfer(description, 2, 1);
            grid.mouse_pass = false;

            // The tooltip is rebuilt on each hover. When the achievement has an entity, the
            // tooltip adds an unlock section with that vehicle's icon and name; the icon is
            // darkened while the achievement is locked, and hovering it opens the vehicle's own
            // tooltip.
            grid.OnMouseStillTime += delegate
            {
                TooltipPreset tooltip = TooltipPreset.Get(ach.Translated_name, engine);
                tooltip.AddDescription(description.Text);

                if(ach.entity != null)
                {
                    tooltip.AddSeparator();

                    tooltip.AddBoldLabel(Localization.GetGeneral(ach.Unlocked ? "unlocked" : "unlock"));
                    tooltip.SetCanLock();

                    Grid unlock = new Grid(new ContentRectangle(0, 0, 400, 100, 1), 2, 1);

                    unlock.SetColumn(0, SizeType.Pixels, 100);
                    tooltip.AddContent(unlock);
                    unlock.mouse_pass = false;

                    unlock.OnMouseStillTime += delegate
                    {
                        GeneralTooltips.GetVehicle(ach.entity, engine).AddToControlAuto(unlock);
                    };

                    Panel icon = new Panel(new VehicleSprite(ach.entity.Graphics.Entity.Icon));
                    icon.horizontal_alignment = HorizontalAlignment.Center;
                    icon.Mouse_visible = false;
                    icon.Custom_draw = true;
                    icon.ZoomFit(100);
                    unlock.Transfer(icon, 0, 0);

                    if(!ach.Unlocked)
                    {
                        icon.Color = new Color(0, 0, 0, 150);
                    }

                    title = LabelPresets.GetBold(ach.entity.Translated_name, engine);
                    unlock.Transfer(title, 1, 0);
                }

                // Progress lines are added after the unlock section; for achievement names that
                // AddProgress does not handle, nothing is added.
                AddProgress(tooltip, ach);

                tooltip.AddToControlAuto(grid);
            };

            // The achievement icon is looked up by the achievement's Name as a sprite key and
            // drawn at a quarter zoom.
            Image image = new Image(GameEngine.Last.Data.GetSprite(ach.Name));
            image.horizontal_alignment = HorizontalAlignment.Center;
            image.vertical_alignment = VerticalAlignment.Center;
            image.Zoom_local = 0.25f;
            grid.Transfer(image, 0, 0, 1, 2);

            // Locked achievements get a dimmed icon and a 0.75-opacity title, plus a progress bar
            // in the title cell when GetProgress returns one.
            if (!ach.Unlocked)
            {
                image.Color = new Color(15, 15, 15) * 0.75f;
                title.Opacity = 0.75f;

                IControl bar = GetProgress(ach);
                if (bar != null)
                {
                    grid.Transfer(bar, 2, 0);
                }
            }
        }

        /// <summary>
        /// Gray track along the bottom of its cell; a filled portion is added only when percent is
        /// at least 0.01. Values above 1 are clamped to 1, and the fill is a two-column weight
        /// grid, so 0.25 gives columns weighted 0.25 and 0.75.
        /// </summary>
        private IControl GetBar(float percent)
        {
            ContentRectangle rect = new ContentRectangle(0, 2, 0, MainData.Margin_content_items, 1);
            ISpriteUI sp = MainData.Panel_fill_box_back;
            Panel panel = new Panel(rect, sp);
            panel.horizontal_alignment = HorizontalAlignment.Stretch;
            panel.vertical_alignment = VerticalAlignment.Bottom;
            panel.Margin_local = new FloatSpace(MainData.Margin_content, 0, 0, 0);
            panel.use_multi_texture = true;
            panel.Mouse_visible = false;
            panel.Color = Color.Gray;

            if(percent < 0.01f)
            {
                return panel;
            }

            if(percent > 1)
            {
                percent = 1;
            }

            Grid grid = new Grid(ContentRectangle.Stretched, 2, 1);
            panel.TransferContent(grid);

            // Any value between 0.98 and 1 (exclusive) is drawn as 0.98, so column 1 keeps at
            // least a 0.02 weight until the target is fully met.
            if(percent < 1 && percent > 0.98f)
            {
                percent = 0.98f;
            }

            grid.SetColumn(0, SizeType.Weight, percent);
            grid.SetColumn(1, SizeType.Weight, 1 - percent);

            // Both the half-strength back image and the fill image sit in column 0, so they cover
            // only the completed fraction.
            Image back = new Image(ContentRectangle.Stretched, MainData.Panel_trust_back);
            back.Color = LabelPresets.Color_positive * 0.5f;
            grid.Transfer(back, 0, 0);

            Image fill = new Image(ContentRectangle.Stretched, MainData.Panel_trust_front);
            fill.Color = LabelPresets.Color_positive;
            grid.Transfer(fill, 0, 0);

            return panel;
        }

        /// <summary>
        /// Progress fraction for a locked achievement. The task-count achievements use the lifetime
        /// counter and work in any mode. All others need a GameScene of a played mode, not sandbox or
        /// tutorial, and they read the current session. The targets must match the ones in
        /// AddProgress.
        /// </summary>
        private IControl GetProgress(Achievement achievement)
        {
            switch(achievement.Name)
            {
                case "ach_novice":
                    // For example, 25 completed tasks gives 25 / 10 = 2.5, which GetBar clamps to
                    // a full bar, while the same count gives 0.25 of the next bar.
                    return GetBar(Main.Statistics.GetCounter("ntasks") / 10f);
                case "ach_precise":
                    return GetBar(Main.Statistics.GetCounter("ntasks") / 100f);
                case "ach_master":
                    return GetBar(Main.Statistics.GetCounter("ntasks") / 1000f);
            }

            GameScene scene = engine.Main_scene as GameScene;
            if (scene == null || scene.Settings.Game_mode == GameMode.None || scene.Settings.Game_mode == GameMode.Sandbox || scene.Settings.Game_mode == GameMode.Tutorial)
            {
                return null;
            }

            switch(achievement.Name)
            {
                case "ach_bridge":
                    return GetBar(scene.Session.Metrics.spent_on_bridges / 10000000000f);
                case "ach_worldwide":
                    // Share of the world's cities that have at least one route.
                    return GetBar(GetCitiesConnected(scene) / (float)GetWorldCities(scene));
                case "ach_germany":
                    // Germany and China compare cities with trains against every city in the
                    // country. France and Japan count only cities within 900 and 1000 of the first
                    // capital on both sides of the fraction.
                    return GetBar(GetRailsConnection(scene.GetCountry("DE")) / (float)scene.GetCountry("DE").Cities.Length);
                case "ach_france":
                    return GetBar(GetRailsConnection(scene.GetCountry("FR"), 900) / (float)GetRailsCities(scene.GetCountry("FR"), 900));
                case "ach_china":
                    return GetBar(GetRailsConnection(scene.GetCountry("CN")) / (float)scene.GetCountry("CN").Cities.Length);
                case "ach_japan":
                    return GetBar(GetRailsConnection(scene.GetCountry("JP"), 1000) / (float)GetRailsCities(scene.GetCountry("JP"), 1000));
                case "ach_coast":
                    return GetBar(Main.Achievements.Profitable_in_us / 140f);
                case "ach_fortune":
                    return GetBar(scene.Session.Metrics.passengers_in_china / 1000000f);
                case "ach_vortex":
                    return GetBar(Main.Achievements.Vortex / 150f);
                case "ach_golden":
                    return GetBar(Main.Achievements.Profitable_in_eu / 162f);
                case "ach_highland":
                    return GetBar(Main.Achievements.Ships_in_inverness / 20f);
                case "ach_bays":
                    return GetBar(Main.Achievements.Bayside / 150f);
                case "ach_dutch":
                    return GetBar(Main.Achievements.Ships_in_rotterdam / 100f);
                case "ach_seas":
                    return GetBar(scene.Session.GetPlayer().Ships / 300f);
                case "ach_commuter":
                    return GetBar(scene.Session.Metrics.passengers_under_1000 / 100000f);
                case "ach_regional":
                    return GetBar(Main.Achievements.Regional_planes / 50f);
                case "ach_runner":
                    // Efficiency relative to the 0.8 goal, scaled by planes owned out of 100. With
                    // efficiency 0.4 and 50 planes this is 0.4 / 0.8 / 100 * 50 = 0.25; owning
                    // more than 100 planes adds nothing because of MathF.Min.
                    return GetBar(Main.Achievements.Planes_efficiency / 0.8f / 100f * MathF.Min(100, scene.Session.GetPlayer().Planes));
                case "ach_gold":
                    // Same form with the 0.9 goal and 200 planes.
                    return GetBar(Main.Achievements.Planes_efficiency / 0.9f / 200f * MathF.Min(200, scene.Session.GetPlayer().Planes));
                case "ach_prophet":
                    return GetBar(Main.Achievements.Metric_profitable_planes / 125f);
                case "ach_airline":
                    return GetBar(Main.Achievements.Metric_profitable_planes / 250f);
                case "ach_global":
                    return GetBar(Main.Achievements.Metric_profitable_planes / 500f);
                case "ach_world":
                    return GetBar(scene.Session.Metrics.passengers_over_8000 / 100000f);
            }

            // Achievement names not listed here get no bar, and AddAchievement then adds nothing.
            return null;
        }

        /// <summary>
        /// Builds the tooltip text that matches GetProgress: a separator followed by "current out
        /// of target" lines, under the same game-mode rule. Some cases also list the cities still
        /// missing, and the efficiency cases show two lines.
        /// </summary>
        private void AddProgress(TooltipPreset tooltip, Achievement achievement)
        {
            switch (achievement.Name)
            {
                case "ach_novice":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(Main.Statistics.GetCounter("ntasks"), 10));
                    return;
                case "ach_precise":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(Main.Statistics.GetCounter("ntasks"), 100));
                    return;
                case "ach_master":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(Main.Statistics.GetCounter("ntasks"), 1000));
                    return;
            }

            GameScene scene = engine.Main_scene as GameScene;
            if (scene == null || scene.Settings.Game_mode == GameMode.None || scene.Settings.Game_mode == GameMode.Sandbox || scene.Settings.Game_mode == GameMode.Tutorial)
            {
                return;
            }

            switch (achievement.Name)
            {
                case "ach_bridge":
                    tooltip.AddSeparator();
                    // The amount is formatted as money in the scene's currency rather than as a
                    // plain count.
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOfBalance(scene.Session.Metrics.spent_on_bridges, 10000000000, scene.currency));
                    return;
                case "ach_worldwide":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(GetCitiesConnected(scene), GetWorldCities(scene)));
                    // Lists cities that still have no route, capped at 100.
                    GetCitiesNoConnection(scene, tooltip);
                    return;
                case "ach_germany":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(GetRailsConnection(scene.GetCountry("DE")), scene.GetCountry("DE").Cities.Length));
                    // Lists the German cities that still lack trains; the French and Japanese
                    // cases below apply the same distance limit as their counts.
                    GetRailsConnection(scene.GetCountry("DE"), tooltip);
                    return;
                case "ach_france":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(GetRailsConnection(scene.GetCountry("FR"), 900), GetRailsCities(scene.GetCountry("FR"), 900)));
                    GetRailsConnection(scene.GetCountry("FR"), 900, tooltip);
                    return;
                case "ach_china":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(GetRailsConnection(scene.GetCountry("CN")), scene.GetCountry("CN").Cities.Length));
                    GetRailsConnection(scene.GetCountry("CN"), tooltip);
                    return;
                case "ach_japan":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(GetRailsConnection(scene.GetCountry("JP"), 1000), GetRailsCities(scene.GetCountry("JP"), 1000)));
                    GetRailsConnection(scene.GetCountry("JP"), 1000, tooltip);
                    return;
                case "ach_coast":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(Main.Achievements.Profitable_in_us, 140));
                    return;
                case "ach_fortune":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(scene.Session.Metrics.passengers_in_china, 1000000));
                    return;
                case "ach_vortex":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(Main.Achievements.Vortex, 150));
                    return;
                case "ach_golden":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(Main.Achievements.Profitable_in_eu, 162));
                    return;
                case "ach_highland":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(Main.Achievements.Ships_in_inverness, 20));
                    return;
                case "ach_bays":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(Main.Achievements.Bayside, 150));
                    return;
                case "ach_dutch":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(Main.Achievements.Ships_in_rotterdam, 100));
                    return;
                case "ach_seas":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(scene.Session.GetPlayer().Ships, 300));
                    return;
                case "ach_commuter":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(scene.Session.Metrics.passengers_under_1000, 100000));
                    return;
                case "ach_regional":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(Main.Achievements.Regional_planes, 50));
                    return;
                case "ach_runner":
                    tooltip.AddSeparator();
                    // Shown as a percentage against 0.8, with a second line for planes owned out
                    // of 100.
                    tooltip.AddStatsLine(Localization.GetGeneral("efficiency"), StrConversions.OutOfPercent(Main.Achievements.Planes_efficiency, 0.8f));
                    tooltip.AddStatsLine(Localization.GetInfrastructure("planes"), StrConversions.OutOf(scene.Session.GetPlayer().Planes, 100));
                    return;
                case "ach_gold":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("efficiency"), StrConversions.OutOfPercent(Main.Achievements.Planes_efficiency, 0.9f));
                    tooltip.AddStatsLine(Localization.GetInfrastructure("planes"), StrConversions.OutOf(scene.Session.GetPlayer().Planes, 200));
                    return;
                case "ach_prophet":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(Main.Achievements.Metric_profitable_planes, 125));
                    return;
                case "ach_airline":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(Main.Achievements.Metric_profitable_planes, 250));
                    return;
                case "ach_global":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(Main.Achievements.Metric_profitable_planes, 500));
                    return;
                case "ach_world":
                    tooltip.AddSeparator();
                    tooltip.AddStatsLine(Localization.GetGeneral("progress"), StrConversions.OutOf(scene.Session.Metrics.passengers_over_8000, 100000));
                    return;
            }

            return;
        }

        /// <summary>
        /// All cities in the scene, the denominator for the worldwide achievement.
        /// </summary>
        private int GetWorldCities(GameScene scene)
        {
            return scene.Cities.Count;
        }

        /// <summary>
        /// A city counts as connected when its user has at least one route, whatever the vehicle
        /// type.
        /// </summary>
        private int GetCitiesConnected(GameScene scene)
        {
            int count = 0;
            for (int i = 0; i < scene.Cities.Count; i++)
            {
                if (scene.Cities[i].User.Routes.Count > 0)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Cities within distance of the country's first capital, inclusive. A country with no
        /// capital returns 1, so the divisions in GetProgress always have a nonzero denominator and
        /// the bar shows 0 out of 1.
        /// </summary>
        private int GetRailsCities(Country country, double distance)
        {
            if (country.Capitals == 0)
            {
                return 1;
            }

            int count = 0;
            for (int i = 0; i < country.Cities.Length; i++)
            {
                if (GameScene.GetDistance(country.Cities[i].User, country.GetCapital(0).User) <= distance)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Returns the amount of cities with trains in a country whose distance to the capital
        /// is at most <paramref name="distance"/>.
        /// </summary>
        private int GetRailsConnection(Country country, double distance)
        {
            int count = 0;
            for (int i = 0; i < country.Cities.Length; i++)
            {
                // Without a capital no city passes this test, so the count is 0.
                if (HasTrains(country.Cities[i].User) && country.Capitals > 0 && GameScene.GetDistance(country.Cities[i].User, country.GetCapital(0).User) <= distance)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Returns the amount of cities with trains in a country.
        /// </summary>
        private int GetRailsConnection(Country country)
        {
            int count = 0;
            for (int i = 0; i < country.Cities.Length; i++)
            {
                if (HasTrains(country.Cities[i].User))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Adds all cities without trains in a country whose distance to the capital is at most <paramref name="distance"/>.
        /// </summary>
        private void GetRailsConnection(Country country, double distance, TooltipPreset tooltip)
        {
            int count = 0;
            for (int i = 0; i < country.Cities.Length; i++)
            {
                if (!HasTrains(country.Cities[i].User) && country.Capitals > 0 && GameScene.GetDistance(country.Cities[i].User, country.GetCapital(0).User) <= distance)
                {
                    // Each missing city gets an error icon before its name, with an empty value.
                    // The last argument alternates between rows as count goes odd and even.
                    tooltip.AddStatsLine("<!cicon_error:28>" + country.Cities[i].User.Name, "", count % 2 == 1);
                    count++;
                }
            }
        }

        /// <summary>
        /// Adds up to 100 cities without any connection to another city.
        /// </summary>
        private void GetCitiesNoConnection(GameScene scene, TooltipPreset tooltip)
        {
            int count = 0;
            // The loop stops as soon as 100 cities have been listed, and the "..." row then marks
            // the cut-off.
            for (int i = 0; i < scene.Cities.Count && count < 100; i++)
            {
                if (scene.Cities[i].User.Routes.Count == 0)
                {
                    tooltip.AddStatsLine("<!cicon_error:28>" + scene.Cities[i].User.Name, "", count % 2 == 1);
                    count++;
                }
            }

            if (count >= 100)
            {
                tooltip.AddStatsLine("...", "", count % 2 == 1);
            }
        }

        /// <summary>
        /// Adds all cities that don't have any connection to trains within a country.
        /// </summary>
        private void GetRailsConnection(Country country, TooltipPreset tooltip)
        {
            int count = 0;
            for (int i = 0; i < country.Cities.Length; i++)
            {
                if (!HasTrains(country.Cities[i].User))
                {
                    tooltip.AddStatsLine("<!cicon_error:28>" + country.Cities[i].User.Name, "", count % 2 == 1);
                    count++;
                }
            }
        }

        /// <summary>
        /// A city has trains only when it has routes, a rail entry that is bought, and at least one
        /// route whose vehicle is a TrainUser. Failing any of the cheap checks returns false before
        /// the routes are scanned.
        /// </summary>
        private bool HasTrains(CityUser city)
        {
            if (city.Routes.Count == 0 || city.Rail == null || !city.Rail.bought)
            {
                return false;
            }

            for (int i = 0; i < city.Routes.Count; i++)
            {
                if (city.Routes[i].Vehicle is TrainUser)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Ordering rule for PopulateAchievements: true when a's weight is higher than b's, so
        /// achievements in the same tier compare false both ways.
        /// </summary>
        private bool CompareAchievements(Achievement a, Achievement b)
        {
            return GetWeight(a) > GetWeight(b);
        }

        /// <summary>
        /// Three tiers: unlocked achievements weigh 1000000, hidden locked ones weigh -1000000, and
        /// the remaining locked ones weigh 0.
        /// </summary>
        private int GetWeight(Achievement ach)
        {
            int value = 0;
            if (ach.Unlocked)
            {
                value += 1000000;
            }
            else if (ach.Hidden)
            {
                value -= 1000000;
            }

            return value;
        }
    }
}
