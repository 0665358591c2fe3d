/*
 * Runs a single game world as an engine scene. It builds the world from data files: countries,
 * road, rail and sea node graphs, names and country colors. It also creates the Session, the
 * selection and the HUD panels. Each frame, InternalUpdate handles pausing, hotkeys, the active
 * override action, the session simulation, lose checks, autosave and the camera, and InternalDraw
 * renders the map, the UI and the ambience mix. Save data comes in two parts:
 * GetEngineData/SetEngineData hold the world graph, and GetData/SetData hold session state. In
 * each pair the reader must consume fields in exactly the order the writer produced them. Mod mode
 * skips most game setup and has its own entry and exit through SetModdingScene and
 * ExitModdingScene.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using JALVOTRO.Engine;
using JALVOTRO.Drawing;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using PriraVio.DefReader;
using IXVIRO.UI;
using IXVIRO.Data;
using IXVIRO.GameWorld.AI;
using IXVIRO.Data.Entities;
using IXVIRO.UI.Floating;
using IXVIRO.GameWorld.Users;
using System.Linq;
using IXVIRO.GameWorld.Commands;
using PriraVio.Threading;
using JALVOTRO.M3D;
using PriraVio.Utility;
using JALVOTRO.Utility;
using Version = PriraVio.Utility.Version;
using KeyState = JALVOTRO.Utility.KeyState;
using MainMenu = IXVIRO.UI.MainMenu;

namespace IXVIRO.GameWorld
{
    /// <summary>
    /// Owns the world state that other game systems read through these public properties. Most
    /// setters are private, so the world is replaced only by loading methods here, such as
    /// LoadDefaultData, SetEngineData and SetData.
    /// </summary>
    public class GameScene : Scene
    {
        /// <summary>
        /// Static, so it is loaded once, on the first InternalInitialise, and then shared by later
        /// scenes. GetCountry on it returns 0 for a point with no country, and otherwise the
        /// country index plus one, which is why callers subtract one.
        /// </summary>
        public static WorldGridInfo World_grid { get; private set; }
        public NewGameSettings Settings { get; private set; }
        public bool Demo { get; private set; }
        /// <summary>
        /// Demo_tl and Demo_br are read from Other.dat in LoadOther, directly after the name
        /// tables.
        /// </summary>
        public DVector Demo_tl { get; private set; }
        public DVector Demo_br { get; private set; }
        /// <summary>
        /// Counts elapsed game seconds while playing normally, but increases by one per frame in
        /// the no-company or bankrupt branch of InternalUpdate. ReloadUI treats exactly zero as a
        /// fresh game and shows the start dialog instead of building panels.
        /// </summary>
        public decimal Time_played { get; private set; }

        public TasksUI Tasks_ui { get; private set; }
        public TimeUI Time_ui { get; private set; }
        public InfoUI Info_ui { get; private set; }
        public CreateUI Create_ui { get; private set; }
        public FloatingInfoUI Floating_info_ui { get; private set; }

        public ControlCollection World_ui { get; private set; }
        public CheatsUI Cheats_ui { get; private set; }
        public IControl Unlock_tooltip { get; private set; }

        public CameraControls Camera { get; private set; }
        public WorldMap Map { get; private set; }
        public ChunkCollection Chunks { get; private set; }
        public Session Session { get; private set; }
        public Country[] Countries { get; private set; }
        public GrowArray<City> Cities { get; private set; }
        /// <summary>
        /// Holds the cities whose User.Important is set. It is filled in Initialize for new games
        /// and in SetEngineData for loaded ones.
        /// </summary>
        public GrowArray<City> Important_cities { get; private set; }
        public UserSelection Selection { get; private set; }
        public Statistics Statistics { get; private set; }

        /// <summary>
        /// Roads and Rails both hold RoadUser nodes; the boolean passed to each RoadUser
        /// constructor tells which network a node belongs to. Each list has a matching link list
        /// that is rebuilt from the nodes and then numbered into islands.
        /// </summary>
        public GrowArray<RoadUser> Roads { get; private set; }
        public GrowArray<RoadLink> Links_road { get; private set; }

        public GrowArray<RoadUser> Rails { get; private set; }
        public GrowArray<RoadLink> Links_rail { get; private set; }

        public GrowArray<SeaNodeUser> Sea_nodes { get; private set; }
        /// <summary>
        /// An array, unlike the road and rail links, because it is built once from a GrowArray
        /// after all sea nodes have generated their links.
        /// </summary>
        public SeaLink[] Links_sea { get; private set; }

        /// <summary>
        /// Empty in Demo and Mod games. Otherwise it is generated by GetBuffs for new games, or
        /// read from the save for newer versions, and then bound to countries in PrepareBuffs.
        /// </summary>
        public CountryBuff[] Buffs { get; private set; }

        public WorldName[] Sea_names { get; private set; }
        public WorldCountryName[] Country_names { get; private set; }
        public WorldName[] Other_names { get; private set; }

        /// <summary>
        /// At most one override action is active. SetOverrideAction closes the previous one before
        /// storing the next, and UpdateOverrideAction clears it once it reports Finished.
        /// </summary>
        public IOverrideAction Action { get; private set; }

        /// <summary>
        /// Index into Countries of the country under the mouse, or 255 when there is none or when
        /// hover detection is suppressed.
        /// </summary>
        public byte Cursor_country { get; private set; }
        public bool Info_mode { get; private set; }
        public DrawBatchSystem<VertexPositionColorTexture, DrawTexture> Batch => batch;

        /// <summary>
        /// Timers with a capacity of 24 that bracket the whole frame, the session step, the scene
        /// step, the UI update, the full draw and the UI draw.
        /// </summary>
        private FrameCounter m_frame, m_session, m_scene, m_ui, m_draw, m_draw_ui;
        private DrawBatchSystem<VertexPositionColorTexture, DrawTexture> batch;

        /// <summary>
        /// Set to DiscoverCity or DiscoverCountry by other game code. GameOver switches it to
        /// GameOver, and from then on InternalUpdate stops at its first check and only the UI keeps
        /// updating.
        /// </summary>
        public LoseReason lose_reason = LoseReason.None;
        /// <summary>
        /// A single foreground control. SetTopControl closes the previous one, and InternalUpdate
        /// drops the reference once the control has left the UI.
        /// </summary>
        private IControl top_control = null;
        /// <summary>
        /// Compared with Cities.Count by Max_level_city, and reset to zero at the start of
        /// Initialize.
        /// </summary>
        public int available_cities = 0;

        public IXVIRO.Data.Entities.CurrencyEntity currency = null;

        public IUser tracking = null;
        public const int Ambience_zoom = 8;
        /// <summary>
        /// Both timers count minutes of game time. autosave_timer is reset by Autosave and by
        /// SetData; last_save_timer is reset only by SetData.
        /// </summary>
        private float autosave_timer = 0;
        public float last_save_timer = 0;

        public float debug;
        private ActionReference ui_update;
        /// <summary>
        /// Opaque bytes carried through saves. GetData writes their length and then the bytes, or a
        /// length of 0 when null, and SetData turns a length of 0 back into null.
        /// </summary>
        public byte[] manager_copied;

        /// <summary>
        /// When some cities are unavailable, the cap is one below available_cities: for example, 40
        /// available out of 100 gives 39. When every city is available, it becomes Cities.Count
        /// plus Max_level_destination plus one: with 100 cities and a Max_level_destination of 5,
        /// that is 106.
        /// </summary>
        public int Max_level_city
        {
            get
            {
                if (available_cities != Cities.Count)
                {
                    return available_cities - 1;
                }
                else
                {
                    return Cities.Count + MainData.Defaults.Max_level_destination + 1;
                }
            }
        }

        /// <summary>
        /// Converts minutes to whole seconds, truncating: a last_save_timer of 2.51 gives 150.
        /// </summary>
        public int Last_save
        {
            get
            {
                return (int)(last_save_timer * 60);
            }
        }

        public PBRScene pbr = null;

        public enum LoseReason
        {
            None, DiscoverCity, DiscoverCountry, GameOver
        }

        /// <summary>
        /// Only records the new game's settings and statistics and resets shared per-game state;
        /// the world itself is loaded later in InternalInitialise. Validate runs before any setting
        /// is read below.
        /// </summary>
        public GameScene(NewGameSettings settings, bool demo = false)
        {
            Main.Achievements.ResetMetrics();
            NotificationPresets.Initialize();

            m_frame = new FrameCounter(24);
            m_session = new FrameCounter(24);
            m_scene = new FrameCounter(24);
            m_ui = new FrameCounter(24);
            m_draw = new FrameCounter(24);
            m_draw_ui = new FrameCounter(24);

            Demo = demo;
            Settings = settings;
            Settings.Validate();

            // Mod sessions are not counted. Of the vehicle-restriction counters, only the first
            // matching flag in the else-if chain is sent. Each multiplier that differs from 1 is
            // sent with its value in the counter name, so an AI_difficulty of 2 sends "ngame_a_2".
            if (settings.Game_mode != GameMode.Mod)
            {
                if (settings.Game_mode == GameMode.Sandbox)
                {
                    Main.Statistics.ChangeCounter("ngame_sandbox", 1);
                }
                else if (settings.Game_mode == GameMode.Discover)
                {
                    Main.Statistics.ChangeCounter("ngame_discover", 1);
                }

                Main.Statistics.ChangeCounter("ngame", 1);
                Main.Connection.SendCounter("ngame");

                if (settings.Road_vehicles_only)
                {
                    Main.Connection.SendCounter("ngame_r");
                }
                else if (settings.Trains_only)
                {
                    Main.Connection.SendCounter("ngame_t");
                }
                else if (settings.Planes_only)
                {
                    Main.Connection.SendCounter("ngame_p");
                }
                else if (settings.Ships_only)
                {
                    Main.Connection.SendCounter("ngame_s");
                }

                if (settings.AI > 0)
                {
                    Main.Connection.SendCounter($"ngame_ai_{settings.AI}");
                }

                if (settings.AI_difficulty != 1)
                {
                    Main.Connection.SendCounter($"ngame_a_{settings.AI_difficulty}");
                }

                if (settings.Passengers_amount != 1)
                {
                    Main.Connection.SendCounter($"ngame_p_{settings.Passengers_amount}");
                }

                if (settings.Economy != 1)
                {
                    Main.Connection.SendCounter($"ngame_e_{settings.Economy}");
                }

                if (settings.Starting_loan != 1)
                {
                    Main.Connection.SendCounter($"ngame_s_{settings.Starting_loan}");
                }

                if (settings.Inflation != 1)
                {
                    Main.Connection.SendCounter($"ngame_i_{settings.Inflation}");
                }
            }

            // Background music volume is the product of the master volume and the music volume.
            GameEngine.Last.Sound_system.SetBackgroundVolume(Main.Settings.audio * Main.Settings.music);

            World_ui = new ControlCollection(ContentRectangle.Stretched);
            // These remembered action states are static, so they are cleared here to stop a
            // previous scene in the same process from passing its values into this game.
            CreateNewRouteAction.last_route = null;
            CreateNewRoadAction.last_road = null;
            CreateNewRoadAction.last_rails = null;
            RemoveModeAction.last = null;
            Statistics = new Statistics();
        }

        #region MODDING
        /// <summary>
        /// Ignored outside Mod mode. Default world data is loaded lazily the first time, with
        /// Country_names as the marker, because InternalInitialise skips LoadDefaultData in Mod
        /// mode.
        /// </summary>
        public void SetModdingScene(ModHeader header, DefValueArray definition, DefValueArray edit)
        {
            if (Settings.Game_mode != GameMode.Mod)
            {
                return;
            }

            Map.debug = true;
            MainMenu.MainMenuBack.Close();
            Settings.SetModMode();

            if (Country_names == null)
            {
                LoadDefaultData();
            }

            // Any type other than the two handled here gets the mode setup above but opens no
            // editor.
            switch (edit.GetString("type", ""))
            {
                case "region":
                    Selection.AddUI(new ModRegionUI(header, edit, this));
                    break;
                case "world_edit":
                    SetOverrideAction(new WorldEditAction(header, edit, this));
                    break;
            }

            // Stores the mod path, a '|' and the definition file path with the mod path removed.
            // For example, a mod path of "mods/a/" and a file of "mods/a/defs/x.def" give
            // "mods/a/|defs/x.def".
            MainMenu.ModsUI.reload_path = header.Path + '|' + definition.File.Replace(header.Path, "");
        }

        public void ExitModdingScene()
        {
            // Has no effect outside Mod mode, matching the guard in SetModdingScene.
            if (Settings.Game_mode != GameMode.Mod)
            {
                return;
            }

            // Undoes SetModdingScene: floaters are closed, map debug drawing is turned off and any
            // edit action is closed through SetOverrideAction before the mods menu reopens.
            Selection.CloseFloaters();
            Map.debug = false;
            SetOverrideAction(null);
            Settings.ExitModMode();
            MainMenu.ModsUI.Open(Engine);
        }
        #endregion MODDING

        #region GAME_LOGIC
        /// <summary>
        /// Shows one game-over dialog, chosen first by lose_reason and then by whether the player's
        /// company still owns itself (Owner equals ID) or was bought by another company. Each
        /// dialog returns to the main menu when confirmed.
        /// </summary>
        public void GameOver()
        {
            Company player = Session.GetPlayer();
            if (Settings.Game_mode != GameMode.Sandbox)
            {
                // Sandbox losses are not counted in the global statistics.
                Main.Statistics.ChangeCounter("lost", 1);
            }

            if (lose_reason == LoseReason.DiscoverCity)
            {
                // The two discover-mode dialogs also show the company value; the bankrupt and
                // bought-out dialogs do not.
                ConfirmUI.Get(Localization.GetCompany("game_over"), Localization.GetCompany("you_lost_city").Replace("{city}", GetCityLost().GetNameWithIcon(this)), null, () =>
                {
                    MainMenu.MainMenuUI.ExitToMainMenu(Engine);
                }, Engine, null, null, player.GetValue(this), Localization.GetCompany("company_value"));
            }
            else if (lose_reason == LoseReason.DiscoverCountry)
            {
                ConfirmUI.Get(Localization.GetCompany("game_over"), Localization.GetCompany("you_lost_country"), null, () =>
                {
                    MainMenu.MainMenuUI.ExitToMainMenu(Engine);
                }, Engine, null, null, player.GetValue(this), Localization.GetCompany("company_value"));
            }
            else if (player.Owner == player.ID)
            {
                ConfirmUI.Get(Localization.GetCompany("game_over"), Localization.GetCompany("you_bankrupted"), null, () =>
                {
                    MainMenu.MainMenuUI.ExitToMainMenu(Engine);
                }, Engine);
            }
            else
            {
                ConfirmUI.Get(Localization.GetCompany("game_over"), Localization.GetCompany("you_boughtout").Replace("{company}", Session.Companies[player.Owner].GetName()), null, () =>
                {
                    MainMenu.MainMenuUI.ExitToMainMenu(Engine);
                }, Engine);
            }

            // Setting GameOver last makes InternalUpdate return before its lose check on later
            // frames, so this dialog is opened only once.
            lose_reason = LoseReason.GameOver;
        }

        /// <summary>
        /// Linear search by ISO code; returns null when no country matches.
        /// </summary>
        public Country GetCountry(string iso)
        {
            for (int a = 0; a < Countries.Length; a++)
            {
                if (Countries[a].ISO3166_1 == iso)
                {
                    return Countries[a];
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first city whose DiscoverLost check is true. If none is, it falls back to
        /// the first city, so Cities must not be empty.
        /// </summary>
        public CityUser GetCityLost()
        {
            for (int a = 0; a < Cities.Count; a++)
            {
                if (Cities[a].User.DiscoverLost())
                {
                    return Cities[a].User;
                }
            }

            return Cities[0].User;
        }


        /// <summary>
        /// The previous map is disposed before a new one is built, and the world resolution setting
        /// is applied first so the new map is created with it. Outside Mod mode, country visibility
        /// is applied immediately.
        /// </summary>
        public void CreateMap()
        {
            if (Map != null)
            {
                Map.Dispose();
            }

            Main.Settings.SetWorldResolution();

            Map = new WorldMap(Engine, GetValidDataPath(Engine), this);
            if (Demo)
            {
                Map.pass = "Demo";
            }

            if (Settings.Game_mode != GameMode.Mod)
            {
                Map.SetCountryVisibility(this);
            }
        }

        /// <summary>
        /// Fades the three HUD panels out over 0.2 and turns off their mouse visibility so hidden
        /// panels cannot be clicked. EnableUI reverses every step. Both need the panels that
        /// ReloadUI creates after the start dialog.
        /// </summary>
        public void DisableUI()
        {
            Info_ui.Main_control.SetAnimation(AnimationPresets.Opacity(0, 0.2f));
            Info_ui.Main_control.Mouse_visible = false;
            Time_ui.Main_control.SetAnimation(AnimationPresets.Opacity(0, 0.2f));
            Time_ui.Main_control.Mouse_visible = false;
            Tasks_ui.Main_control.SetAnimation(AnimationPresets.Opacity(0, 0.2f));
            Tasks_ui.Main_control.Mouse_visible = false;
            Selection.DisableFloaters();
        }

        public void EnableUI()
        {
            Info_ui.Main_control.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            Info_ui.Main_control.Mouse_visible = true;
            Time_ui.Main_control.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            Time_ui.Main_control.Mouse_visible = true;
            Tasks_ui.Main_control.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            Tasks_ui.Main_control.Mouse_visible = true;
            Selection.EnableFloaters();
        }

        /// <summary>
        /// Setup order matters. The grid, the UI shader and the batch come first, and the batch has
        /// one layer because InternalDraw renders into Layers[0]. PreloadData needs Settings, and
        /// CreateMap must exist before LoadDefaultData calls Map.SetCountryVisibility. Cities must
        /// be allocated before LoadDefaultData clears it.
        /// </summary>
        protected override void InternalInitialise()
        {
            base.InternalInitialise();
            if (World_grid == null)
            {
                World_grid = new WorldGridInfo(Engine.Data_path + "WorldGrid.dat");
            }


            UI.SetMultiTextureShader(MainData.Shader_overlay.Effect);
            UI.SetZoom(Main.Settings.ui_zoom);
            batch = new DrawBatchSystem<VertexPositionColorTexture, DrawTexture>(1);

            InitializeDefaults(this);
            PreloadData();

            CreateMap();

            if (Demo && Settings.Game_mode != GameMode.Mod)
            {
                // Demo games start from a fixed close-up camera; other games start from a wider
                // view.
                Camera = new CameraControls(main_camera, 9.24f, new Vector2(197.7f, 128.5f));
            }
            else
            {
                Camera = new CameraControls(main_camera, 127, new Vector2(207f, 188f));
            }
            Chunks = new ChunkCollection();
            Selection = new UserSelection(this);
            Cities = new GrowArray<City>(8);
            Important_cities = new GrowArray<City>(8);

            // The currency entity comes from the user setting and is used for every price shown by
            // this scene.
            currency = Engine.Data.GetLoadData(Main.Settings.currency) as IXVIRO.Data.Entities.CurrencyEntity;

            // Mod mode defers world loading to SetModdingScene.
            if (Settings.Game_mode != GameMode.Mod)
            {
                LoadDefaultData();
            }

            // The session is created in every mode, but city initialization, the first month's
            // tasks and the UI only happen outside Mod mode.
            Session = new Session(this, Settings.Seed);
            if (Settings.Game_mode != GameMode.Mod)
            {
                Initialize();
                Session.Tasks.AddNewMonthTasks(Session);
                // On a new game Time_played is still zero, so this shows the start dialog rather
                // than building the panels.
                ReloadUI();

                if (Engine.Keys.control_type == ControlType.Gamepad)
                {
                    GamepadControls.Show(Engine);
                }

                // The seed is compared case-insensitively. CheatBuyAllRoads itself does nothing
                // outside Sandbox mode.
                if (Settings.Seed.ToLower() == "roadrail")
                {
                    CheatBuyAllRoads();
                }
            }

            PrepareBuffs();
        }
        #endregion GAME_LOGIC

        #region UPDATE
        /// <summary>
        /// Animates from the camera's current X/Z position and zoom to the target and zoom over a
        /// duration of 4, using a cubic ease-in-out curve.
        /// </summary>
        public void SetStartAnimation(Vector2 target, float zoom)
        {
            Camera.animation = new CameraAnimation(new Vector2(Camera.Position.X, Camera.Position.Z), Camera.Zoom, target, zoom, 4, Keyframe.EaseInOutCubic);
        }

        /// <summary>
        /// Silences music while tracking a vehicle whose entity sets Sound_no_music and the camera
        /// is close enough. Closeness is 1 - (Zoom - Zoom_min) / (Ambience_zoom - Zoom_min). If
        /// Zoom_min were 1, a zoom of 7 gives about 0.14 and mutes the music, while 7.5 gives about
        /// 0.07 and keeps it.
        /// </summary>
        private float GetMusicVolume()
        {
            if (tracking is VehicleBaseUser user && user.Entity_base.Sound_no_music)
            {
                if (1 - (Camera.Zoom - CameraControls.Zoom_min) / (Ambience_zoom - CameraControls.Zoom_min) > 0.1f)
                {
                    return 0;
                }
            }

            return Main.Settings.audio * Main.Settings.music;
        }

        /// <summary>
        /// Completes last frame's pending UI work first, then decides how much of the game runs
        /// this frame. Every early return still calls StartUIUpdate so the interface stays
        /// responsive.
        /// </summary>
        protected override void InternalUpdate(GameTime game_time)
        {
            FinishUIUpdate();

            // The game pauses when the menu is shown, a platform overlay is open, another scene is
            // the main one, the window is inactive and background running is off, or the game is
            // over.
            if (MainMenu.MainMenuBack.Visible || SteamManager.Overlay_activated || GOGManager.overlay_activated || Engine.Main_scene != this ||
                ((!Main.Main_window.IsActive && !Main.Settings.run_in_background) || lose_reason == LoseReason.GameOver))
            {
                StartUIUpdate(game_time);
                return;
            }

            // With no companies, or with a bankrupt player outside Sandbox, the simulation does
            // not run. The camera is updated but its position is restored, so it cannot move.
            if (Settings.Game_mode != GameMode.Mod && (Session.Companies.Count == 0 || (Session.GetPlayer().Bankrupt && Settings.Game_mode != GameMode.Sandbox)))
            {
                Vector3 pos = Camera.Position;
                Camera.Update(Engine, true, false);
                Camera.SetPosition(pos, true);

                if (Time_played >= 0)
                {
                    if (Session.GetPlayer() == null || !Session.GetPlayer().Bankrupt) //Welcome screen, exit
                    {
                        MainMenu.MainMenuUI.Open(Engine);
                    }
                }

                // Increases by one per frame here rather than by elapsed seconds.
                Time_played++;
                StartUIUpdate(game_time);
                return;
            }

            m_frame.Start();
            GameEngine.Last.Sound_system.SetBackgroundVolume(GetMusicVolume());
            // Converted to decimal, so many small frame times add up without float drift in the
            // stored total.
            Time_played += (decimal)game_time.ElapsedGameTime.TotalSeconds;

            // A control whose Ui is null has left the interface, so the reference is dropped;
            // otherwise the back key would try to close it.
            if (top_control != null && top_control.Ui == null)
            {
                top_control = null;
            }

            GetCursorCountry();
            UpdateOverrideAction();
            Selection.Update();

            // A true result, such as a quick-load in progress, skips the rest of the frame because
            // the world is about to be replaced.
            if (UpdateHotkeys())
            {
                m_frame.End();
                StartUIUpdate(game_time);
                return;
            }

            bool autosave = false;
            if (Settings.Game_mode != GameMode.Mod)
            {
                // The cheats panel follows the player's Cheats flag. It is created when the flag
                // turns on and no open panel exists, and it is closed when the flag turns off.
                if (Cheats_ui == null || Cheats_ui.Closed)
                {
                    if (Session.GetPlayer().Cheats)
                    {
                        Cheats_ui = new CheatsUI(UI, this);
                    }
                }
                else if (!Session.GetPlayer().Cheats)
                {
                    Cheats_ui.Close();
                    Cheats_ui = null;
                }

                autosave_timer += (float)game_time.ElapsedGameTime.TotalMinutes;
                last_save_timer += (float)game_time.ElapsedGameTime.TotalMinutes;
                m_session.Start();
                // An autosave is requested either by the session update or by the timer passing
                // the configured interval in minutes. It runs at the end of the frame, after the
                // camera and UI.
                autosave = Session.Update() || autosave_timer > Main.Settings.autosaves_interval;
                m_session.End();

                // Losing is checked only when cheats are off and the settings allow losing.
                // GameOver then ends the frame early.
                if (!Session.GetPlayer().Cheats && Settings.Can_lose)
                {
                    if (Session.GetPlayer().Bankrupt || lose_reason != LoseReason.None)
                    {
                        GameOver();
                        StartUIUpdate(game_time);
                        return;
                    }
                }
            }

            m_scene.Start();

            Tasks_ui?.Update();
            Time_ui?.Update();
            Info_ui?.Update();
            Create_ui?.Update();
            Floating_info_ui?.Update();

            // The UI update runs after the panel updates so it sees their new state, and before
            // the camera update, which needs MouseOnUI.
            StartUIUpdate(game_time);

            // Tracking moves the camera before Camera.Update. A true result from Camera.Update
            // clears tracking.
            if (tracking != null)
            {
                UpdateTracking();
            }

            Camera.ResetRotation();

            if (Engine.Main_scene == this && !Main.BlockInput() && Camera.Update(Engine, tracking != null, MouseOnUI()))
            {
                tracking = null;
            }

            m_scene.End();

            if (autosave)
            {
                Autosave();
            }

            m_frame.End();
        }

        /// <summary>
        /// The UI is given input only when it is shown, this scene is the main one, game input is
        /// not blocked, the menu is hidden and no platform overlay is open.
        /// </summary>
        private void StartUIUpdate(GameTime game_time)
        {
            m_ui.Start();
            UI.Update(Engine.Mouse, game_time, show_ui && Engine.Main_scene == this && !Main.BlockGameInput() && !MainMenu.MainMenuBack.Visible && !SteamManager.Overlay_activated && !GOGManager.overlay_activated);
            m_ui.End();
        }

        private void FinishUIUpdate()
        {
            // Completes any pending UI update and flushes graphics inside its completion; the
            // reference is then cleared so the same work is not completed twice.
            ui_update?.Complete(() =>
            {
                GraphicsWrap.Flush(1, 0);
            });
            ui_update = null;
        }

        /// <summary>
        /// Recomputes the hovered country. A Discover game also needs a Time_ui panel, and only
        /// when the country changes does it swap the unlock tooltip: the old one is closed and
        /// controls nested under the time panel are removed.
        /// </summary>
        public void GetCursorCountry(bool force = false)
        {
            byte prev = Cursor_country;
            TryGetCursorCountry(force);

            if (prev == Cursor_country || Settings.Game_mode != GameMode.Discover || Time_ui == null || Time_ui.Main_control == null)
            {
                return;
            }

            Unlock_tooltip?.CloseWithAnimation(true);
            Unlock_tooltip = null;
            UI.RemoveNestedControlsByParent(Time_ui.Main_control);

            // Countries that already have visible cities, and empty space, show the default
            // pointer and no tooltip. Locked countries get the text pointer and a price tooltip.
            if (Cursor_country == 255 || Countries[Cursor_country].HasVisibleCities(this))
            {
                PointerControl.Set(PointerControl.PointerType.Default);
                return;
            }
            else
            {
                PointerControl.Set(PointerControl.PointerType.Text);
            }

            string text = "<!cicon_" + Countries[Cursor_country].ISO3166_1 + "> " + Countries[Cursor_country].Name.GetTranslation(Localization.Language);

            text = Localization.GetInfrastructure("unlock_country").Replace("{country}", text);
            var _tooltip = TooltipPreset.Get(text, Engine);
            // The wealth is read through a delegate, so the tooltip shows the player's current
            // wealth each time it is evaluated, not the wealth at creation.
            _tooltip.player_wealth = () =>
            {
                return Session.GetPlayer().Wealth;
            };
            _tooltip.requires_collision = false;
            _tooltip.close_other = false;
            _tooltip.AddPrice(Session.GetCountryPrice(Countries[Cursor_country]), currency);
            _tooltip.AddToControlAbove(Time_ui.Main_control);
            _tooltip.Main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
            // Centered horizontally on the mouse and 100 pixels above it. The OnUpdate handler
            // repeats this every update and clamps the tooltip to the screen.
            _tooltip.Main_control.Location = Engine.Mouse.mouse_screen + new Vector2(-_tooltip.Main_control.Size.X / 2, -100);

            _tooltip.OnUpdate += () =>
            {
                _tooltip.Main_control.Location = Engine.Mouse.mouse_screen + new Vector2(-_tooltip.Main_control.Size.X / 2, -100);
                ControlPlacement.ClampToScreen(_tooltip.Main_control, (int)UI.controls.Size.X, (int)UI.controls.Size.Y);
                _tooltip.Main_control.UpdateSize();
            };

            Unlock_tooltip = _tooltip.Main_control;
        }
        /// <summary>
        /// Unless forced, hover is suppressed (255) while the mouse is over UI, a confirm dialog is
        /// open or an override action is active. A direct grid hit is used first; otherwise a 5x5
        /// sample around the point votes.
        /// </summary>
        private void TryGetCursorCountry(bool force)
        {
            if (!force && (MouseOnUI() || Engine.UI.Mouse.Control != null || ConfirmUI.Created || Action != null))
            {
                Cursor_country = 255;
                return;
            }

            GrowArray<byte> potential = new GrowArray<byte>(8);
            GrowArray<byte> counts = new GrowArray<byte>(8);

            DVector pos = CreateNewRoadAction.GetMousePosition(this);
            Cursor_country = World_grid.GetCountry(pos);
            if (Cursor_country > 0)
            {
                Cursor_country--;
                return;
            }

            for (int a = 0; a < 5; a++)
            {
                for (int b = 0; b < 5; b++)
                {
                    // Offsets run from -0.5 to 0.3 in steps of 0.2 on each axis: a = 0 gives -0.5
                    // and a = 4 gives 0.3.
                    decimal lat = (decimal)a / 5 - (decimal).5;
                    decimal lon = (decimal)b / 5 - (decimal).5;

                    byte val = World_grid.GetCountry(pos + new DVector(lat, lon));

                    if (val != 0)
                    {
                        val--;

                        // potential and counts are parallel lists: counts[i] is the number of
                        // samples that hit the country in potential[i]. Byte counts are enough
                        // because there are at most 25 samples.
                        int index = potential.Find(val);
                        if (index == -1)
                        {
                            potential.Add(val);
                            counts.Add(1);
                        }
                        else
                        {
                            counts[index]++;
                        }
                    }
                }
            }

            if (counts.Count == 0)
            {
                Cursor_country = 255;
                return;
            }

            // Cursor_country holds a list index here until the last line turns it into a country
            // index. Ties keep the earlier country because the comparison is strict: 3 hits for
            // the first found and 5 for the second selects the second.
            Cursor_country = 0;
            for (byte a = 1; a < counts.Count; a++)
            {
                if (counts[a] > counts[Cursor_country])
                {
                    Cursor_country = a;
                }
            }

            Cursor_country = potential[Cursor_country];
        }

        /// <summary>
        /// Tracking stops when the back key is pressed or the followed user is destroyed. Otherwise
        /// the camera is placed over the user's location at that user's height.
        /// </summary>
        private void UpdateTracking()
        {
            if (Hotkeys.BackPressed() || tracking.Destroyed)
            {
                tracking = null;
                return;
            }

            float h = GetUserHeight(tracking);

            Coordinates cor = new Coordinates((double)tracking.Location.Y, (double)tracking.Location.X);
            Vector3 pos = new Vector3((float)cor.GetPositionX(), h, (float)cor.GetPositionYMercator());

            Camera.SetPosition(pos, true);
        }

        /// <summary>
        /// Update runs before the Finished check, so an action that finishes during its update is
        /// closed in the same frame.
        /// </summary>
        private void UpdateOverrideAction()
        {
            if (Action == null)
            {
                return;
            }

            Action.Update();

            if (Action.Finished())
            {
                Action.Close();
                Action = null;
            }
        }
        #endregion UPDATE

        #region DRAW
        /// <summary>
        /// Counts every city in all countries, visible or not; CountVisibleCities sums only each
        /// country's visible cities.
        /// </summary>
        public int CountCities()
        {
            int count = 0;
            for (int i = 0; i < Countries.Length; i++)
            {
                count += Countries[i].Cities.Length;
            }

            return count;
        }

        public int CountVisibleCities()
        {
            int count = 0;
            for (int a = 0; a < Countries.Length; a++)
            {
                count += Countries[a].GetVisibleCities();
            }

            return count;
        }

        protected override void InternalDraw()
        {
            // The PBR scene is created once the vehicle quality reaches 3 and is kept afterwards,
            // even if the quality is later lowered.
            if (Main.Settings.vehicles_quality >= 3 && pbr == null)
            {
                pbr = new PBRScene(MainData.HDRI, MainData.Texture_brdf, Engine);
                pbr.override_pass = "WWRush";
                pbr.hdri_exposure = 1;
                pbr.Lights_sun.Add(new LightSun(new Vector3(-0.75f, 1.0f, 0.15f), Color.White, 10));
            }

            if (pbr != null)
            {
                // Clears the model list at the start of each frame.
                pbr.Models.Clear();
            }

            Users.VehicleBaseUser.scale = Main.Settings.vehicles_scale;

            m_draw.Start();
            UpdateMatrices(Engine, Engine.Size);
            Map.RenderUIBlur(Engine, main_camera);

            // Every UI user's count is cleared before rendering and finalized after the batch is
            // drawn, so the counts cover exactly this frame.
            Session.UI_users.Invoke((u) =>
            {
                u.ClearCount();
            });

            // While the menu fully covers the screen, the map is not rendered and the ambience is
            // silenced.
            if (!MainMenu.MainMenuBack.FullyVisible)
            {
                Map.Render(Engine, main_camera, batch.Layers[0], this);
                GetAmbience();
            }
            else
            {
                Engine.Sound_system.Ambience.SetVolume(0);
            }

            m_draw_ui.Start();
            if (show_ui && !MainMenu.MainMenuBack.FullyVisible)
            {
                // Any pending UI update is completed before drawing, so the UI is drawn in its
                // finished state.
                FinishUIUpdate();
                UI.Draw();
            }

            // The batch is drawn and cleared every frame, even when the UI is hidden, so the map's
            // layer never carries over to the next frame.
            batch.Draw();
            batch.Clear();
            m_draw_ui.End();

            Session.UI_users.Invoke((u) =>
            {
                u.FinishCount();
            });

            m_draw.End();
        }

        /// <summary>
        /// Ambience pitch rises to 0.25 at Fast speed and 0.5 at Fastest. Above Ambience_zoom there
        /// are fixed levels, and the satellite level is Zoom/150 clamped to 0.4 through 1: zoom 90
        /// gives 0.6, and zoom 30 gives 0.2, raised to 0.4.
        /// </summary>
        private void GetAmbience()
        {
            GameEngine.Last.Sound_system.Ambience.factor = Main.Settings.audio * Main.Settings.ambience;
            GameEngine.Last.Sound_system.Ambience.pitch = 0;
            if (Session.Speed == Session.PlaySpeed.Fast)
            {
                GameEngine.Last.Sound_system.Ambience.pitch = 0.25f;
            }
            else if (Session.Speed == Session.PlaySpeed.Fastest)
            {
                GameEngine.Last.Sound_system.Ambience.pitch = 0.5f;
            }

            if (Camera.Zoom > Ambience_zoom)
            {
                MainData.Ambience_ocean.SetAmbience(0);
                MainData.Ambience_land.SetAmbience(0.05f);
                MainData.Ambience_sattelite.SetAmbience(Math.Clamp(Camera.Zoom / 150, 0.4f, 1));
                return;
            }

            float ocean = 0;
            float land = 0;
            float total = 0;

            // jump is one third of the screen's world span, so x and y from 0 to 3 place samples
            // on both screen edges and two inner lines.
            Vector2 start = main_camera.ToWorld2D(new Vector2(0));
            Vector2 jump = (main_camera.ToWorld2D(new Vector2(Engine.Graphics.PreferredBackBufferWidth, Engine.Graphics.PreferredBackBufferHeight))
                - start) / 3;

            for (int a = 0; a < 16; a++)
            {
                int x = a % 4;
                int y = a / 4;

                Vector2 pos = new Vector2(start.X + x * jump.X, start.Y + y * jump.Y);

                float distance_factor = 1;
                // The 12 edge samples count half as much as the 4 inner ones, so the weights add
                // up to 10.
                if (x == 0 || x == 3 || y == 0 || y == 3)
                {
                    distance_factor = 0.5f;
                }

                if (World_grid.GetCountry(pos) == 0)
                {
                    ocean += distance_factor;
                }
                else
                {
                    land += distance_factor;
                }
                total += distance_factor;
            }

            ocean /= total;
            // Ocean is the weighted fraction of water, and land is mapped into 0.2 through 1. For
            // example, 2.0 of ocean weight gives an ocean level of 0.2 and a land level of 0.2 +
            // 0.8 * 0.8 = 0.84.
            land = 0.2f + (land / total) * 0.8f;

            float factor = 1;
            if (Camera.Zoom > CameraControls.Zoom_min)
            {
                // Both levels fade linearly from full strength at Zoom_min to zero at
                // Ambience_zoom.
                factor = 1 - (Camera.Zoom - CameraControls.Zoom_min) / (Ambience_zoom - CameraControls.Zoom_min);
            }

            MainData.Ambience_ocean.SetAmbience(ocean * factor);
            MainData.Ambience_land.SetAmbience(land * factor);
            MainData.Ambience_sattelite.SetAmbience(0);
        }

        public override void Dispose()
        {
            base.Dispose();
            Map?.Dispose();
        }

        public static void InitializeDefaults(Scene scene)
        {
        }
        #endregion DRAW

        #region UTILITIES
        /// <summary>
        /// Appends the platform directory separator to the engine's data path.
        /// </summary>
        public static string GetValidDataPath(GameEngine engine)
        {
            return engine.Data_path + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Passing null closes the current action and leaves none active.
        /// </summary>
        public void SetOverrideAction(IOverrideAction action)
        {
            if (Action != null)
            {
                Action.Close();
            }

            Action = action;
        }

        public Vector2 GetScreenPosition(IUser user)
        {
            // Builds Coordinates from the location's Y value followed by its X value, the same
            // order used by UpdateTracking and GetDistance, then projects the Mercator position to
            // the screen.
            Coordinates cor = new Coordinates((double)user.Location.Y, (double)user.Location.X);
            Vector2 world = new Vector2((float)cor.GetPositionX(), (float)cor.GetPositionYMercator());

            return main_camera.ToScreen2D(world);
        }

        public static double GetDistance(IUser a, IUser b)
        {
            return GetDistance(a.Location, b.Location);
        }

        /// <summary>
        /// Distance on a sphere with the world map's radius; each location passes its Y value
        /// before its X value.
        /// </summary>
        public static double GetDistance(DVector a, DVector b)
        {
            Coordinates coordinateA = new Coordinates((double)a.Y, (double)a.X);
            Coordinates coordinateB = new Coordinates((double)b.Y, (double)b.X);

            return Coordinates.GetDistance(coordinateA, coordinateB, WorldMap.Radius);
        }

        /// <summary>
        /// Runs when the start dialog is confirmed. With random start outside Discover mode, a
        /// country and its best city are chosen from the "random_start" seed, a hub purchase is
        /// queued for the player and the camera flies there.
        /// </summary>
        private void GameStartPressed()
        {
            if (Settings.Game_mode != GameMode.Discover && Settings.Random_start)
            {
                CHash16Bit random = new CHash16Bit(Session.GetSeed("random_start", 10245));
                Country country = GetCountry(random);
                CityUser best = GetBestCity(country, random);

                Session.Commands.Add(new CommandBuyHub(Session.Player, best.City.City_id, true, false));
                SetStartAnimation(GetWorldPosition(best.Location), 2);
            }

            ReloadUI();
        }

        public void ReloadUI()
        {
            // The main menu's background game has no companies: it has no start dialog or panels.
            if (Session == null || Session.Companies.Count == 0)
            {
                return;
            }

            // On a fresh game only the start dialog is shown, with text chosen by mode; the panels
            // are built later, when GameStartPressed calls this method again.
            if (Time_played == 0)
            {
                string head;
                string text;
                if (Settings.Game_mode == GameMode.Classic)
                {
                    head = Localization.GetCompany("game_start");
                    text = Localization.GetInfo("game_start");
                    text = text.Replace("{company}", Session.GetPlayer().Info.Name);
                    text = text.Replace("{loan}", StrConversions.GetBalance(Settings.GetStartingLoan(), currency));
                }
                else if (Settings.Game_mode == GameMode.Discover)
                {
                    head = Localization.GetCompany("game_start");
                    text = Localization.GetInfo("game_start_discover");
                    text = Localization.GetInfo("gamemode_discover") + "<!brk><!brk>" + text;
                }
                else
                {
                    head = Localization.GetMainMenu("gamemode_sandbox");
                    text = Localization.GetInfo("game_start_sandbox");
                    text = text.Replace("{graphics}", "<!cpanel_button_cheat>");

                    text = Localization.GetInfo("gamemode_sandbox") + "<!brk><!brk>" + text;
                }

                ConfirmUI.Get(head, text, null, GameStartPressed, Engine, null, Localization.GetGeneral("start"));
                return;
            }

            // The selection's open floaters are written to a stream before the UI is cleared and
            // restored after the panels are rebuilt, so they are not lost across a rebuild.
            SavingStream stream = new SavingStream(16);
            Selection.GetData(stream);

            UI.Clear();
            UI.AddControl(World_ui);

            Tasks_ui = new TasksUI(this);
            Time_ui = new TimeUI(this);
            Info_ui = new InfoUI(this);
            Create_ui = new CreateUI(this);
            Floating_info_ui = new FloatingInfoUI(this);

            if (Session.CheatsEnabled() && Settings.Game_mode == GameMode.Sandbox)
            {
                // The sandbox panel is created for its side effects; this scene does not keep a
                // reference to it.
                new SandboxUI(this);
            }

            Selection.Floaters.Clear();
            Selection.SetData(new SavingHeader(Main.Version_data, Main.Version_game, Demo), new ReadingStream(stream.GetBytes()), this);

            // At the start of a Discover game, the level-up notifications queued by Initialize are
            // shown once and the list is then cleared.
            if (Session.GetPlayer().Vehicles == 0 && Settings.Game_mode == GameMode.Discover) //discover mode at start
            {
                for (int a = 0; a < NotificationPresets.Level_up.Count; a++)
                {
                    NotificationPresets.AddNewCity(NotificationPresets.Level_up[a], this);
                }
                NotificationPresets.Level_up.Clear();
            }
        }

        public static Vector2 GetWorldPosition(DVector location)
        {
            // Casts to float, where GetScreenPosition and GetDistance cast to double.
            Coordinates cor = new Coordinates((float)location.Y, (float)location.X);
            Vector2 world = new Vector2((float)cor.GetPositionX(), (float)cor.GetPositionYMercator());
            return world;
        }

        public static Vector2 GetWorldPosition(DVector location, int offset)
        {
            // The offset is added to the X value before it is projected.
            Coordinates cor = new Coordinates((float)location.Y, (float)location.X + offset);
            Vector2 world = new Vector2((float)cor.GetPositionX(), (float)cor.GetPositionYMercator());
            return world;
        }

        /// <summary>
        /// The previous control is closed with animation only if it is still in the UI and not
        /// already closing; passing null clears it.
        /// </summary>
        public void SetTopControl(IControl control)
        {
            if (top_control != null && top_control.Ui != null && !top_control.Closing)
            {
                top_control.CloseWithAnimation(true);
            }

            top_control = control;
        }

        /// <summary>
        /// The timer is reset before saving, and the state log marks both ends of the save.
        /// </summary>
        private void Autosave()
        {
            StateLog.SetState("Started Autosave", true);
            autosave_timer = 0;
            WorldSaving.AutoSave(this);
            StateLog.SetState("Finished Autosave", true);
        }
        #endregion UTILITIES

        #region HOTKEYS
        /// <summary>
        /// Each back press undoes one layer in Mod mode, in this order: hidden UI, pending
        /// world-edit action, nested controls, top control, action, unpinned floaters. Only when
        /// nothing is left is the exit queued on Main.Tasks. The method returns false, so the frame
        /// continues.
        /// </summary>
        private bool CloseNextModUI()
        {
            if (!show_ui)
            {
                show_ui = true;
                return false;
            }
            if (GamepadControls.Visible)
            {
                return false;
            }

            if (Action is WorldEditAction action && action.Has_action)
            {
                action.ClearAction();
            }
            else if (UI.Nested_count > 0)
            {
                UI.ClearNestedControls();
            }
            else if (top_control != null)
            {
                SetTopControl(null);
            }
            else if (Action != null)
            {
                Action.Close();
            }
            else if (Selection.HasUnpinnedFloaters())
            {
                Selection.CloseUnpinnedFloaters();
            }
            else
            {
                Main.Tasks.Add(ExitModdingScene);
            }

            return false;
        }

        /// <summary>
        /// Each back press closes one layer, in the same order as the mod version. When nothing is
        /// left, the main menu opens. A visible gamepad help overlay blocks the back key. The
        /// method returns false.
        /// </summary>
        private bool CloseNextUI()
        {
            if (!show_ui)
            {
                show_ui = true;
                return false;
            }
            else if (GamepadControls.Visible)
            {
                return false;
            }
            else if (UI.Nested_count > 0)
            {
                UI.ClearNestedControls();
            }
            else if (top_control != null)
            {
                SetTopControl(null);
            }
            else if (Action != null)
            {
                Action.Close();
            }
            else if (Selection.HasUnpinnedFloaters())
            {
                Selection.CloseUnpinnedFloaters();
            }
            else
            {
                MainMenu.MainMenuUI.Open(Engine);
            }

            return false;
        }

        /// <summary>
        /// Info_mode follows the Alt key every frame, even when input is blocked. The else-if chain
        /// handles at most one hotkey per frame, and it returns true only when a quick-load starts.
        /// </summary>
        private bool UpdateHotkeys()
        {
            Info_mode = Engine.Keys.Alt;
            if (Main.BlockInput())
            {
                return false;
            }

            if (Settings.Game_mode == GameMode.Mod)
            {
                if (Hotkeys.BackPressed() && !ConfirmUI.Created && CloseNextModUI())
                {
                    return true;
                }

                return false;
            }

            if (Engine.Keys.Game_pad.GetButton(Buttons.Start, KeyState.Pressed))
            {
                MainMenu.MainMenuUI.Open(Engine);
            }
            else if (Hotkeys.BackPressed() && !ConfirmUI.Created) //escape
            {
                return CloseNextUI();
            }
            else if (Engine.Keys.GetKey(Keys.R, KeyState.Pressed) && Engine.Keys.Ctrl && !MouseOnUI()) //Reload
            {
                ReloadUI();
            }
            else if (Engine.Keys.GetKey(23, KeyState.Pressed))
            {
                show_ui = !show_ui;
            }
            else if (Engine.Keys.GetKey(13, KeyState.Pressed))
            {
                // Sound_track plays and tracking begins only when the selection offers a user to
                // track; otherwise Sound_error plays.
                IUser track = Selection.GetTrack();
                if (track == null)
                {
                    MainData.Sound_error.Play();
                }
                else
                {
                    MainData.Sound_track.Play();
                    tracking = track;
                }
            }
            else if (Engine.Keys.GetKey(28, KeyState.Pressed))
            {
                VehicleBaseUser users = Selection.GetRename(Session.Player);

                if (users == null)
                {
                    MainData.Sound_error.Play();
                }
                else
                {
                    // The dialog is prefilled with the vehicle's custom name if it has one,
                    // otherwise with the entity's translated name. Renaming marks company info as
                    // changed.
                    string current = users.Entity_base.Translated_name;
                    if (users.name != null)
                    {
                        current = users.name;
                    }

                    ConfirmUI.Get(Localization.GetVehicle("rename"), current, IFloatUI.TextValid, () => { }, (n) =>
                    {
                        users.SetName(n);
                        Session.Commands.company_info_changed = true;
                    }, Engine, null, Localization.GetGeneral("rename"));
                }
            }
            else if (Engine.Keys.GetKey(25, KeyState.Pressed))
            {
                Map.view = 0;
            }
            else if (Engine.Keys.GetKey(26, KeyState.Pressed))
            {
                Map.view = 1;
            }
            else if (Engine.Keys.GetKey(27, KeyState.Pressed))
            {
                Map.view = 2;
            }
            else if (Engine.Keys.GetKey(6, KeyState.Pressed))
            {
                WorldSaving.QuickSave(this, "QuickSave.save");
            }
            else if (Engine.Keys.GetKey(7, KeyState.Pressed))
            {
                LoadFade.Open(Engine, () =>
                {
                    WorldSaving.QuickLoad(this, "QuickSave.save");
                });
                return true;
            }
            else if (Engine.Keys.GetKey(11, KeyState.Pressed) && UI.Focused == null)
            {
                // Pressing the key while its action is already active cancels it instead of
                // starting a new one. The road, rail and remove keys toggle the same way.
                if (Action is CreateNewRouteAction)
                {
                    SetOverrideAction(null);
                    return false;
                }

                CreateNewRouteAction action = new CreateNewRouteAction(this);
                SetOverrideAction(action);
            }
            else if (Engine.Keys.GetKey(10, KeyState.Pressed) && UI.Focused == null && Settings.RoadVehicles())
            {
                if (Action is CreateNewRoadAction road && road.Road)
                {
                    SetOverrideAction(null);
                    return false;
                }

                CreateNewRoadAction action = new CreateNewRoadAction(true, this);
                SetOverrideAction(action);
            }
            else if (Engine.Keys.GetKey(12, KeyState.Pressed) && UI.Focused == null && Settings.Trains())
            {
                if (Action is CreateNewRoadAction road && !road.Road)
                {
                    SetOverrideAction(null);
                    return false;
                }

                CreateNewRoadAction action = new CreateNewRoadAction(false, this);
                SetOverrideAction(action);
            }
            else if (Engine.Keys.GetKey(29, KeyState.Pressed) && UI.Focused == null && (Settings.RoadVehicles() || Settings.Trains()))
            {
                if (Action is RemoveModeAction)
                {
                    SetOverrideAction(null);
                    return false;
                }

                RemoveModeAction action = new RemoveModeAction(false, this);
                SetOverrideAction(action);
            }
            else if (Engine.Keys.GetKey(8, KeyState.Pressed) && UI.Zoom < UserSettings.GetMaxZoom(Engine) && UI.Focused == null)
            {
                // Steps the UI zoom up by 0.1 and rounds to the nearest tenth. From 1.04, (1.14 *
                // 10 + 0.5) truncates to 11, giving 1.1. The result is then capped at the maximum
                // zoom.
                float nzoom = ((int)((UI.Zoom + 0.1f) * 10 + 0.5f)) / 10f;
                if (nzoom > UserSettings.GetMaxZoom(Engine))
                {
                    nzoom = UserSettings.GetMaxZoom(Engine);
                }

                UI.SetZoom(nzoom);
                // The new zoom is stored in the settings, font resolution is rebuilt and a size
                // change is raised so layouts follow it.
                Main.Settings.ui_zoom = UI.Zoom;
                MainData.ChangeFontResolution(Engine, UI.Zoom);
                InternalSizeChange();
            }
            else if (Engine.Keys.GetKey(9, KeyState.Pressed) && UI.Zoom > 0.7f && UI.Focused == null)
            {
                // Steps the zoom down the same way, never below 0.7: 1.0 becomes 0.9.
                float nzoom = ((int)((UI.Zoom - 0.1f) * 10 + 0.5f)) / 10f;
                if (nzoom < 0.7f)
                {
                    nzoom = 0.7f;
                }

                UI.SetZoom(nzoom);
                Main.Settings.ui_zoom = UI.Zoom;
                MainData.ChangeFontResolution(Engine, UI.Zoom);
                InternalSizeChange();
            }

            return false;
        }
        #endregion HOTKEYS

        #region ENGINE
        /// <summary>
        /// Initializes every city and collects the important ones. Discover mode then unlocks two
        /// seeded cities. Other modes run two passes of first level-ups with the session's
        /// end-of-frame actions between them. Visibility is applied last.
        /// </summary>
        private void Initialize()
        {
            available_cities = 0;
            for (int a = 0; a < Countries.Length; a++)
            {
                for (int b = 0; b < Countries[a].Cities.Length; b++)
                {
                    Countries[a].Cities[b].User.Initialize(this);
                    if (Countries[a].Cities[b].User.Important)
                    {
                        Important_cities.Add(Countries[a].Cities[b]);
                    }
                }
            }

            if (Settings.Game_mode == GameMode.Discover)
            {
                // The "discover" seed makes the country and both starting cities the same for the
                // same game seed.
                CHash16Bit random = new CHash16Bit(Session.GetSeed("discover", 10245));
                Country country = GetCountry(random);
                CityUser first = GetFirstDiscoverCity(country, random);
                CityUser second = GetSecondDiscoverCity(first.City, country, random);

                Statistics.ChangeCounter("city_dis", 2);
                Main.Statistics.ChangeCounter("city_dis", 2);
                Statistics.MaxCounter("city_dism", 2);
                Main.Statistics.MaxCounter("city_dism", 2);

                // Each city is set to level 1 before its discover level-up. The notifications for
                // both cities are queued here and shown by ReloadUI.
                first.SetLevelTo1();
                second.SetLevelTo1();
                first.DiscoverLevelUp(this);
                second.DiscoverLevelUp(this);
                SetStartAnimation(GetWorldPosition(first.Location), 2);
                NotificationPresets.Level_up.Add(first);
                NotificationPresets.Level_up.Add(second);
            }
            else
            {
                for (int a = 0; a < Countries.Length; a++) //Free calculations so they don't slow down the game later
                {
                    for (int b = 0; b < Countries[a].Cities.Length; b++)
                    {
                        Countries[a].Cities[b].User.FirstLevelUp(this);
                    }
                }

                Session.FinishEndOfFrameActions();

                for (int a = 0; a < Countries.Length; a++) //Free calculations so they don't slow down the game later
                {
                    for (int b = 0; b < Countries[a].Cities.Length; b++)
                    {
                        Countries[a].Cities[b].User.FinishFirstLevelUp(this);
                    }
                }
            }

            Map.SetCountryVisibility(this);
        }

        /// <summary>
        /// Scores each city by the total Demand_price of its destinations, plus 1000 if it is
        /// important. Because of &gt;=, ties go to the later city.
        /// </summary>
        private CityUser GetBestCity(Country country, CHash16Bit random)
        {
            CityUser best = null;
            int best_value = 0;

            for (int a = 0; a < country.Cities.Length; a++)
            {
                int val = 0;

                CityUser user = country.Cities[a].User;
                for (int i = 0; i < user.Destinations.Items.Count; i++)
                {
                    val += user.Destinations.Items[i].Demand_price;
                }

                if (country.Cities[a].User.Important)
                {
                    val += 1000;
                }

                if (best == null || val >= best_value)
                {
                    best = user;
                    best_value = val;
                }
            }

            return best;
        }

        /// <summary>
        /// Scores each city with a seeded random value, plus 100 if it is important; the highest
        /// score wins, and ties go to the later city.
        /// </summary>
        private CityUser GetFirstDiscoverCity(Country country, CHash16Bit random)
        {
            CityUser best = null;
            int best_value = 0;

            for (int a = 0; a < country.Cities.Length; a++)
            {
                int val = random.NextInt(50);

                if (country.Cities[a].User.Important)
                {
                    val += 100;
                }

                if (best == null || val >= best_value)
                {
                    best = country.Cities[a].User;
                    best_value = val;
                }
            }

            return best;
        }

        /// <summary>
        /// Seeded random value minus the distance to the first city, plus 50 if important, so
        /// nearby cities are favored and the first city itself is skipped. For example, random 20,
        /// distance 30 and important gives 40.
        /// </summary>
        private CityUser GetSecondDiscoverCity(City first, Country country, CHash16Bit random)
        {
            CityUser best = null;
            int best_value = 0;

            for (int a = 0; a < country.Cities.Length; a++)
            {
                int val = random.NextInt(50) - CityDestinationCollection.GetDistance(first, country.Cities[a]);

                if (country.Cities[a].User.Important)
                {
                    val += 50;
                }

                if (first != country.Cities[a])
                {
                    if (best == null || val >= best_value)
                    {
                        best = country.Cities[a].User;
                        best_value = val;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Settings.Country is 1-based, with 0 meaning none, and out-of-range values are ignored. A
        /// two-letter seed that matches a country code selects that country if it has at least 3
        /// cities. Otherwise the seeded random draw repeats until a country with more than 8 cities
        /// comes up.
        /// </summary>
        private Country GetCountry(CHash16Bit random)
        {
            if (Settings.Country > 0 && Settings.Country - 1 < Countries.Length)
            {
                return Countries[Settings.Country - 1];
            }

            if (Settings.Seed.Length == 2)
            {
                for (int i = 0; i < Countries.Length; i++)
                {
                    if (Countries[i].ISO3166_1 == Settings.Seed && Countries[i].Cities.Length >= 3)
                    {
                        return Countries[i];
                    }
                }
            }

            Country country;
            do
            {
                country = Countries[random.NextInt() % Countries.Length];
            }
            while (country.Cities.Length <= 8);

            return country;
        }

        /// <summary>
        /// Adjusts every vehicle entity and the defaults to the current settings. It runs again in
        /// SetData after Settings has been replaced.
        /// </summary>
        private void PreloadData()
        {
            for (int a = 0; a < MainData.Road_vehicles.Length; a++)
            {
                MainData.Road_vehicles[a].AdjustMinPassengers(this);
            }
            for (int a = 0; a < MainData.Trains.Length; a++)
            {
                MainData.Trains[a].AdjustMinPassengers(this);
            }
            for (int a = 0; a < MainData.Planes.Length; a++)
            {
                MainData.Planes[a].AdjustMinPassengers(this);
            }
            for (int a = 0; a < MainData.Ships.Length; a++)
            {
                MainData.Ships[a].AdjustMinPassengers(this);
            }

            MainData.Defaults.AdjustSettings(this);
        }

        protected override void InternalSizeChange()
        {
            base.InternalSizeChange();
            // The selection is resized only after the game has finished loading.
            if (Main.Loaded)
            {
                Selection.SizeChange();
            }
        }

        public void CheatBuyAllRoads()
        {
            // Works only in Sandbox mode; marks every road and rail node as bought.
            if (Settings.Game_mode != GameMode.Sandbox)
            {
                return;
            }

            for (int a = 0; a < Roads.Count; a++)
            {
                Roads[a].bought = true;
            }

            for (int a = 0; a < Rails.Count; a++)
            {
                Rails[a].bought = true;
            }
        }

        public static void UpdateMatrices(GameEngine engine, Point size)
        {
            Matrix matrix;
            // Orthographic projection from pixel coordinates, with the origin at the top left and
            // Y pointing down, used by the overlay shader.
            Matrix.CreateOrthographicOffCenter(0, size.X, size.Y, 0, 0, -1, out matrix);

            MainData.Shader_overlay_with_back.Effect.Parameters["MatrixTransform"].SetValue(matrix);
        }

        /// <summary>
        /// Rebuilds the city list keeping those the predicate accepts, renumbers the kept cities 0,
        /// 1, 2 and so on in their existing order, and destroys the rest. Keeping cities 0, 2 and 3
        /// of four gives them the IDs 0, 1 and 2. Countries then revalidate their city lists.
        /// </summary>
        public void RemoveCities(Func<City, bool> keep)
        {
            GrowArray<City> cities = new GrowArray<City>(8);
            for (int a = 0; a < Cities.Count; a++)
            {
                if (keep.Invoke(Cities[a]))
                {
                    Cities[a].OverrideID((ushort)cities.Count);
                    cities.Add(Cities[a]);
                }
                else
                {
                    Cities[a].Destroy(this);
                }
            }

            Cities = cities;
            for (int a = 0; a < Countries.Length; a++)
            {
                Countries[a].ValidateCities(null);
            }
        }

        /// <summary>
        /// Same compaction as RemoveCities, keeping only cities that lie inside the selected region
        /// of their country.
        /// </summary>
        private void RemoveNonRegion()
        {
            GrowArray<City> cities = new GrowArray<City>(8);
            for (int a = 0; a < Cities.Count; a++)
            {
                if (Cities[a].InRegion(Settings.Region, Countries[Cities[a].Country_id]))
                {
                    Cities[a].OverrideID((ushort)cities.Count);
                    cities.Add(Cities[a]);
                }
                else
                {
                    Cities[a].Destroy(this);
                }
            }

            Cities = cities;
            for (int a = 0; a < Countries.Length; a++)
            {
                Countries[a].ValidateCities(null);
            }
        }

        /// <summary>
        /// Keeps only cities with a sea node whose link is on island 0, the first island number
        /// that SetLinkIslands assigns; all other cities are destroyed and the survivors
        /// renumbered.
        /// </summary>
        private void RemoveNonPorts()
        {
            GrowArray<City> cities = new GrowArray<City>(8);
            int island = 0;
            for (int a = 0; a < Cities.Count; a++)
            {
                if (Cities[a].User.Sea != null && Cities[a].User.Sea.Link.Island == island)
                {
                    Cities[a].OverrideID((ushort)cities.Count);
                    cities.Add(Cities[a]);
                }
                else
                {
                    Cities[a].Destroy(this);
                }
            }

            Cities = cities;
            for (int a = 0; a < Countries.Length; a++)
            {
                Countries[a].ValidateCities(null);
            }
        }

        /// <summary>
        /// Vehicles report their own height, cities use their terrain height and hubs use their
        /// city's height; any other user gives 0.
        /// </summary>
        public float GetUserHeight(IUser user)
        {
            float height = 0;
            if (user is RoadVehicleUser road)
            {
                height = road.GetHeight();
            }
            else if (user is TrainUser train)
            {
                height = train.GetHeight();
            }
            else if (user is PlaneUser plane)
            {
                height = plane.GetHeight();
            }
            else if (user is ShipUser ship)
            {
                height = ship.GetHeight();
            }
            else if (user is CityUser city)
            {
                height = WorldMap.GetHeight(city.City.Height);
            }
            else if (user is Hub hub)
            {
                height = WorldMap.GetHeight(Cities[hub.City].Height);
            }

            return height;
        }

        /// <summary>
        /// Demo and Mod games get an empty buff list. A new game generates buffs, while a loaded
        /// game keeps the ones read in SetData. Each buff's country references are then resolved
        /// and receive the buff.
        /// </summary>
        private void PrepareBuffs()
        {
            if (Demo || Settings.Game_mode == GameMode.Mod)
            {
                Buffs = new CountryBuff[0];
                return;
            }

            if (Buffs == null)
            {
                GetBuffs();
            }

            for (int a = 0; a < Buffs.Length; a++)
            {
                for (int b = 0; b < Buffs[a].Country.Length; b++)
                {
                    Buffs[a].Country[b].Get(this, true);
                    Buffs[a].Country[b].Item?.SetBuff(Buffs[a]);
                }
            }
        }

        private void GetBuffs()
        {
            GrowArray<CountryBuff> buffs = new GrowArray<CountryBuff>(MainData.Buffs.Length);

            for (int i = 0; i < MainData.Buffs.Length; i++)
            {
                buffs.Add(new CountryBuff(MainData.Buffs[i]));
            }

            CHash16Bit random = new CHash16Bit(Session.GetSeed("buffs", 86587));
            // With the "drunk" seed, if the "buff_germany" buff exists it becomes the only buff.
            if (Settings.Seed.ToLower() == "drunk")
            {
                CountryBuff bg = buffs.Get((b) => b.Name == "buff_germany");
                if (bg != null)
                {
                    buffs.Clear();
                    buffs.Add(bg);
                }
            }

            // Random buffs are sorted by weight and then each is redefined from the seed.
            if (Settings.Buffs_random)
            {
                if (buffs.Count > 1)
                {
                    buffs.Sort(CompareBuffs);
                }

                for (int i = 0; i < buffs.Count; i++)
                {
                    buffs[i].Redefine(this, random);
                }
            }
            else if (Settings.Buffs_to_all || Settings.Seed.ToLower() == "drunk")
            {
                if (buffs.Count > 1)
                {
                    buffs.Sort(CompareBuffs);
                }

                // With buffs for all, the assignments are extended with AddMore, one round over
                // all buffs at a time, until the total number of country assignments reaches the
                // number of countries.
                bool others = Settings.Seed.ToLower() == "drunk";
                int total = 0;

                for (int i = 0; i < buffs.Count; i++)
                {
                    buffs[i].Redefine(this, random, others);
                    total += buffs[i].Country.Length;
                }

                while (total < Countries.Length)
                {
                    for (int i = 0; i < buffs.Count; i++)
                    {
                        if (buffs[i].AddMore(this, random, others))
                        {
                            total++;
                        }
                    }
                }
            }

            Buffs = buffs.ToArrayOrSelf();
        }

        /// <summary>
        /// Returns true when a outweighs b.
        /// </summary>
        private bool CompareBuffs(CountryBuff a, CountryBuff b)
        {
            return GetWeight(a) > GetWeight(b);
        }

        /// <summary>
        /// Base weight is ID plus Max_cities. Five listed types add 100000 and Family adds 200000,
        /// so these groups always outweigh the rest: Family with ID 3 and Max_cities 5 gives
        /// 200008.
        /// </summary>
        private int GetWeight(CountryBuff buff)
        {
            int weight = buff.ID + buff.Max_cities;
            if (buff.Buff == CountryBuff.BuffType.Long_haul ||
                buff.Buff == CountryBuff.BuffType.Local_stock ||
                buff.Buff == CountryBuff.BuffType.Road_speed ||
                buff.Buff == CountryBuff.BuffType.Road_costs ||
                buff.Buff == CountryBuff.BuffType.Rail_costs)
            {
                weight += 100000;
            }
            else if (buff.Buff == CountryBuff.BuffType.Family)
            {
                weight += 200000;
            }

            return weight;
        }
        #endregion ENGINE
        #region LOADING
        /// <summary>
        /// Writes each list as a count followed by its items: countries, roads, rails, sea nodes.
        /// SetEngineData reads them back in the same order.
        /// </summary>
        public void GetEngineData(SavingStream stream)
        {
            stream += Countries.Length;
            for (int a = 0; a < Countries.Length; a++)
            {
                Countries[a].GetData(stream);
            }
            stream += Roads.Count;
            for (int a = 0; a < Roads.Count; a++)
            {
                Roads[a].GetData(stream);
            }
            stream += Rails.Count;
            for (int a = 0; a < Rails.Count; a++)
            {
                Rails[a].GetData(stream);
            }
            stream += Sea_nodes.Count;
            for (int a = 0; a < Sea_nodes.Count; a++)
            {
                Sea_nodes[a].GetData(stream);
            }
        }

        /// <summary>
        /// The write order here must match the read order in SetData exactly, because the stream
        /// carries no field names.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            UIHistory.GetData(stream);

            stream += Camera.Position;
            stream += Camera.Zoom;
            stream += Time_played;
            stream += Map.view;

            Settings.GetData(header, stream);
            Session.GetData(header, stream);
            Selection.GetData(stream);
            Statistics.GetData(stream);

            if (tracking != null)
            {
                stream += true;
                UserTypesHandle.GetData(tracking, stream);
            }
            else
            {
                stream += false;
            }

            // The active action first stores its state in the static fields written below, so an
            // unfinished route, road or removal is saved with the game.
            if (Action is CreateNewRouteAction route)
            {
                route.SaveRoute();
            }
            else if (Action is CreateNewRoadAction rad)
            {
                rad.SaveState();
            }
            else if (Action is RemoveModeAction remove)
            {
                remove.SaveState();
            }

            // Each remembered array is written as a presence flag, then a length and its bytes;
            // null writes only false.
            if (CreateNewRouteAction.last_route == null)
            {
                stream += false;
            }
            else
            {
                stream += true;
                stream += CreateNewRouteAction.last_route.Length;
                for (int a = 0; a < CreateNewRouteAction.last_route.Length; a++)
                {
                    stream += CreateNewRouteAction.last_route[a];
                }
            }

            if (CreateNewRoadAction.last_road == null)
            {
                stream += false;
            }
            else
            {
                stream += true;
                stream += CreateNewRoadAction.last_road.Length;
                for (int a = 0; a < CreateNewRoadAction.last_road.Length; a++)
                {
                    stream += CreateNewRoadAction.last_road[a];
                }
            }

            if (CreateNewRoadAction.last_rails == null)
            {
                stream += false;
            }
            else
            {
                stream += true;
                stream += CreateNewRoadAction.last_rails.Length;
                for (int a = 0; a < CreateNewRoadAction.last_rails.Length; a++)
                {
                    stream += CreateNewRoadAction.last_rails[a];
                }
            }

            if (RemoveModeAction.last == null)
            {
                stream += false;
            }
            else
            {
                stream += true;
                stream += RemoveModeAction.last.Length;
                for (int a = 0; a < RemoveModeAction.last.Length; a++)
                {
                    stream += RemoveModeAction.last[a];
                }
            }

            for (int a = 0; a < Countries.Length; a++)
            {
                Countries[a].GetSessionData(header, stream);
            }

            stream += Buffs.Length;
            for (int a = 0; a < Buffs.Length; a++)
            {
                Buffs[a].GetData(header, stream);
            }

            if (manager_copied != null)
            {
                stream += manager_copied.Length;
                stream.AddBytes(manager_copied);
            }
            else
            {
                stream += 0;
            }
        }

        /// <summary>
        /// A null stream only makes sure default data is loaded. Otherwise the cities, chunks and
        /// session are reset and the world graph is rebuilt from the stream.
        /// </summary>
        public void SetEngineData(SavingHeader header, ReadingStream stream)
        {
            if (Country_names == null)
            {
                LoadDefaultData();
            }

            if (stream == null)
            {
                return; //only load old data!
            }

            UIHistory.Clear();
            Cities.Clear();
            Important_cities.Clear();
            Chunks = new ChunkCollection();
            Session = null;

            // Colors come from Other.dat and are not in this stream, so they are copied from the
            // previous countries by index.
            Country[] old = Countries;
            Countries = new Country[stream];
            for (byte a = 0; a < Countries.Length; a++)
            {
                Countries[a] = new Country(a, header.Version_data, stream, this);
            }
            if (old != null)
            {
                for (byte a = 0; a < old.Length && a < Countries.Length; a++)
                {
                    Countries[a].colors = old[a].colors;
                }

                // Saves from an older game version pull data from the previous country objects
                // through GetData(old).
                if (header.Version_game < Main.Version_game)
                {
                    for (int a = 0; a < Countries.Length; a++)
                    {
                        Countries[a].GetData(old);
                    }
                }
            }

            // Country name labels are linked again to the newly built countries.
            for (int a = 0; a < Country_names.Length; a++)
            {
                Country_names[a].FindCountry(this);
            }

            // Each graph section is read only if the stream has not ended, so a stream that stops
            // early keeps the previously loaded networks. The extra 1000 capacity leaves room for
            // nodes added later.
            if (!stream.End)
            {
                int count = stream;
                Roads = new GrowArray<RoadUser>(count + 1000);
                for (int a = 0; a < count; a++)
                {
                    Roads.Add(new RoadUser(header, stream, this, a, true));
                }

                Links_road = new GrowArray<RoadLink>(8);
                for (int a = 0; a < Roads.Count; a++)
                {
                    Roads[a].GenerateData(Links_road);
                }

                SetLinkIslands(Links_road);
            }

            if (!stream.End)
            {
                int count = stream;
                Rails = new GrowArray<RoadUser>(count + 1000);
                for (int a = 0; a < count; a++)
                {
                    Rails.Add(new RoadUser(header, stream, this, a, false));
                }

                Links_rail = new GrowArray<RoadLink>(8);
                for (int a = 0; a < Rails.Count; a++)
                {
                    Rails[a].GenerateData(Links_rail);
                }
                SetLinkIslands(Links_rail);
            }

            if (!stream.End)
            {
                int count = stream;

                Sea_nodes = new GrowArray<SeaNodeUser>(count);
                for (int a = 0; a < count; a++)
                {
                    Sea_nodes.Add(new SeaNodeUser(header, stream, this, a));
                }

                // Connections are validated for all sea nodes before any node generates links.
                for (int a = 0; a < Sea_nodes.Count; a++)
                {
                    Sea_nodes[a].ValidateConnections();
                }

                GrowArray<SeaLink> link = new GrowArray<SeaLink>(8);
                for (int a = 0; a < Sea_nodes.Count; a++)
                {
                    Sea_nodes[a].GenerateData(link);
                }

                Links_sea = link.ToArray();
                SetLinkIslands(Links_sea);
            }

            MainData.UpdateData(this);
            for (int a = 0; a < Countries.Length; a++)
            {
                for (int b = 0; b < Countries[a].Cities.Length; b++)
                {
                    if (Countries[a].Cities[b].User.Important)
                    {
                        Important_cities.Add(Countries[a].Cities[b]);
                    }
                }
            }
        }

        public static ReadingStream GetCountriesStream(GameEngine engine)
        {
            // Opens Countries.dat from the data directory and wraps it in a ReadingStream.
            using var reader = GameEngineData.GetStream(GetValidDataPath(engine) + "Countries.dat");
            return new ReadingStream(reader);
        }

        /// <summary>
        /// Builds the default world. Countries come first, then world-edit city changes, then
        /// UpdateData, nodes and names, and finally the ship-only and region filters. The filters
        /// run after the nodes because RemoveNonPorts reads sea links.
        /// </summary>
        public void LoadDefaultData()
        {
            UIHistory.Clear();
            Cities.Clear();

            var stream = GetCountriesStream(Engine);
            // The data version is the first value in the file and is passed to every country
            // reader.
            Version version_data = stream;
            Countries = new Country[stream];
            for (byte a = 0; a < Countries.Length; a++)
            {
                Countries[a] = new Country(a, version_data, stream, this);
            }
            if (MainData.World_edits != null)
            {
                LoadWorldEditCities();
            }

            MainData.UpdateData(this);
            LoadNodes();

            // Other.dat is read while localization is switched to English; the previous language
            // is then reloaded with this scene passed in.
            if (Localization.Language != "en")
            {
                string current = Localization.Language;
                Localization.Reload("en", Engine, null);
                LoadOther();
                Localization.Reload(current, Engine, this);
            }
            else
            {
                LoadOther();
            }

            if (Settings.Ships_only)
            {
                RemoveNonPorts();
            }
            if (Settings.Region != null)
            {
                RemoveNonRegion();
            }
            Map.SetCountryVisibility(this);
        }

        /// <summary>
        /// Applies the world edits to the cities. Cities listed for removal are destroyed, cities
        /// whose City_id equals 65535 are dropped and the rest are renumbered. New cities are then
        /// added, edits applied, and countries revalidate and reposition their cities with a
        /// running counter.
        /// </summary>
        private void LoadWorldEditCities()
        {
            WorldEditEntity we = MainData.World_edits;
            GrowArray<City> cities = new GrowArray<City>(Cities.Count + MainData.World_edits.CitiesAdd.Count);

            for (int a = 0; a < we.CitiesRemove.Count; a++)
            {
                City city = we.CitiesRemove[a].Get(this);
                if (city != null)
                {
                    city.Destroy(this);
                }
            }

            for (int a = 0; a < Cities.Count; a++)
            {
                if (Cities[a].City_id != 65535)
                {
                    Cities[a].OverrideID((ushort)cities.Count);
                    cities.Add(Cities[a]);
                }
                else
                {
                    Cities[a].Destroy(this);
                }
            }

            Cities = cities;

            for (int a = 0; a < we.CitiesAdd.Count; a++)
            {
                new City(we.CitiesAdd[a], this);
            }

            for (int a = 0; a < we.CitiesEdits.Count; a++)
            {
                City city = we.CitiesEdits[a].Get(this);
                if (city != null)
                {
                    city.Edit(we.CitiesEdits[a], this);
                }
            }

            for (int a = 0; a < Countries.Length; a++)
            {
                Countries[a].ValidateCities(this);
            }

            ushort start_country = 0;
            for (int a = 0; a < Countries.Length; a++)
            {
                Countries[a].RepositionCities(this, ref start_country);
            }
        }

        /// <summary>
        /// A node already within 0.001 of the location only gains the listed connections. Otherwise
        /// a new node is created. Connections are added in both directions, and listed points with
        /// no node within the tolerance are skipped.
        /// </summary>
        private void AddSea(SeaAdd add)
        {
            SeaNodeUser found = Chunks.GetClosestStatic<SeaNodeUser>(add.Location, (decimal).001f);
            if (found != null)
            {
                for (int a = 0; a < add.Connections.Length; a++)
                {
                    SeaNodeUser connection = Chunks.GetClosestStatic<SeaNodeUser>(add.Connections[a], (decimal).001f);
                    if (connection != null)
                    {
                        found.AddNewConnection(connection);
                        connection.AddNewConnection(found);
                    }
                }

                return;
            }

            SeaNodeUser user = new SeaNodeUser(add, this);
            for (int a = 0; a < add.Connections.Length; a++)
            {
                SeaNodeUser connection = Chunks.GetClosestStatic<SeaNodeUser>(add.Connections[a], (decimal).001f);
                if (connection != null)
                {
                    user.AddNewConnection(connection);
                    connection.AddNewConnection(user);
                }
            }
        }

        /// <summary>
        /// Same as AddSea, but for the road or rail network chosen by the flag, and a node is never
        /// connected to itself.
        /// </summary>
        private void AddRoad(RoadAdd add, bool road)
        {
            RoadUser found = road ? Chunks.GetClosestRoad(add.Location, (decimal).001f) : Chunks.GetClosestRail(add.Location, (decimal).001f);
            if (found != null)
            {
                for (int a = 0; a < add.Connections.Length; a++)
                {
                    RoadUser connection = road ? Chunks.GetClosestRoad(add.Connections[a], (decimal).001f) : Chunks.GetClosestRail(add.Connections[a], (decimal).001f);
                    if (connection != null && connection != found)
                    {
                        found.AddNewConnection(connection);
                        connection.AddNewConnection(found);
                    }
                }

                return;
            }

            RoadUser user = new RoadUser(new BuildRoadItem(add.Location), this, road);
            for (int a = 0; a < add.Connections.Length; a++)
            {
                RoadUser connection = road ? Chunks.GetClosestRoad(add.Connections[a], (decimal).001f) : Chunks.GetClosestRail(add.Connections[a], (decimal).001f);
                if (connection != null && connection != user)
                {
                    user.AddNewConnection(connection);
                    connection.AddNewConnection(user);
                }
            }
        }

        /// <summary>
        /// Reads RoadNodes.dat, RailNodes.dat and SeaNodes.dat, each starting with a version and a
        /// count. World-edit additions are applied outside Mod mode, before links are generated and
        /// numbered into islands.
        /// </summary>
        private void LoadNodes()
        {
            ReadingStream stream;
            Version version_data;
            int count;

            using (var reader = GameEngineData.GetStream(GetValidDataPath(Engine) + "RoadNodes.dat"))
            {
                stream = new ReadingStream(reader);
            }

            version_data = stream;
            count = stream;
            Roads = new GrowArray<RoadUser>(count + 1000);
            for (int a = 0; a < count; a++)
            {
                Roads.Add(new RoadUser(stream, version_data, this, a, true));
            }

            if (Settings.Game_mode != GameMode.Mod)
            {
                for (int a = 0; a < MainData.World_edits.RoadsAdd.Count; a++)
                {
                    AddRoad(MainData.World_edits.RoadsAdd[a], true);
                }
            }

            Links_road = new GrowArray<RoadLink>(8);
            for (int a = 0; a < Roads.Count; a++)
            {
                Roads[a].GenerateData(Links_road);
            }
            SetLinkIslands(Links_road);

            using (var reader = GameEngineData.GetStream(GetValidDataPath(Engine) + "RailNodes.dat"))
            {
                stream = new ReadingStream(reader);
            }

            version_data = stream;
            count = stream;
            Rails = new GrowArray<RoadUser>(count + 1000);
            for (int a = 0; a < count; a++)
            {
                Rails.Add(new RoadUser(stream, version_data, this, a, false));
            }
            if (Settings.Game_mode != GameMode.Mod)
            {
                for (int a = 0; a < MainData.World_edits.RailsAdd.Count; a++)
                {
                    AddRoad(MainData.World_edits.RailsAdd[a], false);
                }
            }

            Links_rail = new GrowArray<RoadLink>(8);
            for (int a = 0; a < Rails.Count; a++)
            {
                Rails[a].GenerateData(Links_rail);
            }
            SetLinkIslands(Links_rail);

            using (var reader = GameEngineData.GetStream(GetValidDataPath(Engine) + "SeaNodes.dat"))
            {
                stream = new ReadingStream(reader);
            }

            version_data = stream;
            count = stream;
            if (Settings.Game_mode != GameMode.Mod)
            {
                // The sea list's capacity covers the file nodes plus the world-edit additions,
                // while roads and rails reserve an extra 1000.
                Sea_nodes = new GrowArray<SeaNodeUser>(count + MainData.World_edits.SeaAdd.Count);
            }
            else
            {
                Sea_nodes = new GrowArray<SeaNodeUser>(count);
            }

            for (int a = 0; a < count; a++)
            {
                Sea_nodes.Add(new SeaNodeUser(stream, version_data, this, a));
            }

            if (Settings.Game_mode != GameMode.Mod)
            {
                for (int a = 0; a < MainData.World_edits.SeaAdd.Count; a++)
                {
                    AddSea(MainData.World_edits.SeaAdd[a]);
                }
            }

            GrowArray<SeaLink> links = new GrowArray<SeaLink>(8);
            for (int a = 0; a < Sea_nodes.Count; a++)
            {
                Sea_nodes[a].GenerateData(links);
            }
            Links_sea = links.ToArray();
            SetLinkIslands(Links_sea);
        }

        /// <summary>
        /// Numbers islands from 0 upward. A link still marked negative gets the next number, and a
        /// link already given an island by an earlier SetIsland call keeps its number.
        /// </summary>
        private void SetLinkIslands(GrowArray<RoadLink> links)
        {
            int island = 0;
            for (int a = 0; a < links.Count; a++)
            {
                if (links[a].Island < 0)
                {
                    links[a].SetIsland(island++);
                }
            }
        }

        private void SetLinkIslands(SeaLink[] links)
        {
            int island = 0;
            for (int a = 0; a < links.Length; a++)
            {
                if (links[a].Island < 0)
                {
                    links[a].SetIsland(island++);
                }
            }
        }


        /// <summary>
        /// Reads, in order: version, sea names, country names, other names, the demo bounds and one
        /// color table per country.
        /// </summary>
        private void LoadOther()
        {
            ReadingStream stream;
            Version version;

            using (var reader = GameEngineData.GetStream(GetValidDataPath(Engine) + "Other.dat"))
            {
                stream = new ReadingStream(reader);
            }

            version = stream;

            Sea_names = new WorldName[stream];
            for (int a = 0; a < Sea_names.Length; a++)
            {
                Sea_names[a] = new WorldName(stream, version, this);
            }

            Country_names = new WorldCountryName[stream];
            for (int a = 0; a < Country_names.Length; a++)
            {
                Country_names[a] = new WorldCountryName(stream, version, this);
            }

            Other_names = new WorldName[stream];
            for (int a = 0; a < Other_names.Length; a++)
            {
                Other_names[a] = new WorldName(stream, version, this);
            }

            Demo_tl = stream;
            Demo_br = stream;

            int count = stream;
            for (int i = 0; i < count; i++)
            {
                ItemFactor<Color>[] array = new ItemFactor<Color>[stream];
                for (int a = 0; a < array.Length; a++)
                {
                    array[a] = new ItemFactor<Color>(stream, stream);
                }
                // Tables beyond the number of countries are still read, which keeps the stream
                // position right, but they are discarded.
                if (i < Countries.Length)
                {
                    Countries[i].colors = array;
                }
            }
        }

        /// <summary>
        /// Reads the fields in GetData's order. Fields added in later game versions are read only
        /// when the header version is new enough, and older saves get defaults instead.
        /// </summary>
        public void SetData(SavingHeader header, ReadingStream stream)
        {
            Main.Achievements.ResetMetrics();
            NotificationPresets.Initialize();

            last_save_timer = 0;
            autosave_timer = 0;
            Demo = header.Demo;

            Selection = new UserSelection(this);

            UIHistory.SetData(stream);

            // The camera's position and zoom come from the save, and any running start animation
            // is cancelled.
            Camera.SetPosition(stream, false);
            Camera.SetZoom(stream);
            Camera.animation = null;
            Time_played = stream;

            if (header.Version_game >= new Version(0, 1, 11))
            {
                Map.view = stream;
            }

            Settings = new NewGameSettings(header, stream, this);
            // Runs again because Settings has just been replaced by the saved settings.
            PreloadData();

            for (int a = 0; a < Cities.Count; a++) //City collection not being serialized
            {
                Cities[a].User.ClearConnections();
            }

            // Any previous session is destroyed before the new one restores its data.
            Session?.Destroy();
            Session = new Session(this);
            Session.SetData(header, stream);
            Action = null;

            // The world UI is emptied before rebuilding. ReloadUI runs here, and again at the end
            // once buffs and the other remaining data are loaded.
            World_ui.Clear();
            ReloadUI();
            Selection.SetData(header, stream, this);
            Statistics = new Statistics();
            // Statistics are read from 0.1.22 on so the stream stays aligned, but saves older than
            // 0.2.11 get a fresh object instead.
            if (header.Version_game >= new Version(0, 1, 22))
            {
                Statistics.SetData(stream);
                if (header.Version_game < new Version(0, 2, 11))
                {
                    Statistics = new Statistics();
                }
            }

            // Reading the stream as a bool consumes the presence flag that GetData wrote.
            if (stream)
            {
                tracking = UserTypesHandle.SetData(stream, this);
            }
            else
            {
                tracking = null;
            }

            // Because of the short-circuit, saves older than 0.1.14 never read the flag, matching
            // their layout.
            if (header.Version_game >= new Version(0, 1, 14) && stream)
            {
                CreateNewRouteAction.last_route = new byte[stream];
                for (int a = 0; a < CreateNewRouteAction.last_route.Length; a++)
                {
                    CreateNewRouteAction.last_route[a] = stream;
                }
            }
            else
            {
                CreateNewRouteAction.last_route = null;
            }

            if (header.Version_game >= new Version(0, 1, 15))
            {
                if (stream)
                {
                    CreateNewRoadAction.last_road = new byte[stream];
                    for (int a = 0; a < CreateNewRoadAction.last_road.Length; a++)
                    {
                        CreateNewRoadAction.last_road[a] = stream;
                    }
                }
                else
                {
                    CreateNewRoadAction.last_road = null;
                }

                if (stream)
                {
                    CreateNewRoadAction.last_rails = new byte[stream];
                    for (int a = 0; a < CreateNewRoadAction.last_rails.Length; a++)
                    {
                        CreateNewRoadAction.last_rails[a] = stream;
                    }
                }
                else
                {
                    CreateNewRoadAction.last_rails = null;
                }
            }
            else
            {
                CreateNewRoadAction.last_road = null;
                CreateNewRoadAction.last_rails = null;
            }

            if (header.Version_game >= new Version(0u, 2, 0) && stream)
            {
                RemoveModeAction.last = new byte[stream];
                for (int a = 0; a < RemoveModeAction.last.Length; a++)
                {
                    RemoveModeAction.last[a] = stream;
                }
            }
            else
            {
                RemoveModeAction.last = null;
            }

            for (int a = 0; a < Countries.Length; a++)
            {
                Countries[a].SetSessionData(header, stream, this);
            }

            Map.SetCountryVisibility(this);
            // Saves from before 1.0.5 carry no buffs, and PrepareBuffs generates them.
            if (header.Version_game >= new Version(1, 0, 5))
            {
                Buffs = new CountryBuff[stream];
                for (int a = 0; a < Buffs.Length; a++)
                {
                    Buffs[a] = new CountryBuff(header, stream);
                }
            }
            PrepareBuffs();

            // Saves from before 1.1.2 carry no copied manager data, so it is set to null.
            if (header.Version_game >= new Version(1, 1, 2))
            {
                int size = stream;
                if (size > 0)
                {
                    manager_copied = stream.GetSection(size).ToArray();
                }
                else
                {
                    manager_copied = null;
                }
            }
            else
            {
                manager_copied = null;
            }

            ReloadUI();
        }
        #endregion LOADING
    }
}
