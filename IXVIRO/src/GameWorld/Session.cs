/*
 * Runs one game session. It holds the companies, the vehicle, manager, UI and fireworks
 * collections, the in-game date, the play speed and the price modifiers, and moves them forward
 * frame by frame. Update adds up engine frame time and calls UpdateFrame once Frame_threshold is
 * reached. UpdateFrame applies queued commands, settles the speed, advances the date, and sends
 * city, manager, company and vehicle work to worker tasks held in the actions list; FinishActions
 * invokes and completes those tasks. Passing the end of a month runs NextMonth. In Discover mode,
 * hidden cities appear over time or are bought by country. GetData and SetData must write and read
 * fields in exactly the same order.
 */
using System;
using System.Diagnostics;
using IXVIRO.Data;
using IXVIRO.UI;
using IXVIRO.GameWorld.Tasks;
using IXVIRO.GameWorld.Users;
using IXVIRO.GameWorld.Commands;
using JALVOTRO.Utility;
using PriraVio.Utility;
using PriraVio.Threading;
using Version = PriraVio.Utility.Version;

namespace IXVIRO.GameWorld
{
    public class Session
    {
        /// <summary>
        /// Ordered from slowest to fastest. GetPlaySpeed compares these values and the step hotkeys
        /// add or subtract 1 from the underlying int, so any new member must keep this order.
        /// </summary>
        public enum PlaySpeed : int
        {
            Pause,
            Play,
            Fast,
            Fastest
        }

        /// <summary>
        /// Timers around the whole frame, the city phase and the vehicle phase of UpdateFrame; each
        /// is started and ended inside UpdateFrame.
        /// </summary>
        private FrameCounter m_frame = new FrameCounter(24);
        private FrameCounter m_cities = new FrameCounter(24);
        private FrameCounter m_vehicles = new FrameCounter(24);

        /// <summary>
        /// Factors that AdvanceTime multiplies Frame_threshold by for Play, Fast and Fastest, read
        /// from the loaded defaults on each access.
        /// </summary>
        public static int Speed_1 { get { return MainData.Defaults.Speed_1; } }
        public static int Speed_2 { get { return MainData.Defaults.Speed_2; } }
        public static int Speed_3 { get { return MainData.Defaults.Speed_3; } }
        /// <summary>
        /// The amount of real_time_delta that triggers one UpdateFrame, and also the base that
        /// AdvanceTime scales by the speed factor.
        /// </summary>
        public static int Frame_threshold { get { return 16666; } }

        public SessionMetrics Metrics { get; private set; }
        public string Owner { get; private set; }
        public string Seed { get; private set; }
        public short Year { get; private set; }
        public byte Month { get; private set; }
        /// <summary>
        /// Position within the current month. It runs from 0 until AdvanceTime rolls the month at
        /// 86400, and the new-game constructor starts it at 28800.
        /// </summary>
        public int Second { get; private set; }
        /// <summary>
        /// Whole Second units gained in the last frame. It is 0 when paused, between thresholds, or
        /// while the sub-unit remainder in delta is below one unit, and UpdateFrame skips the
        /// simulation when it is 0.
        /// </summary>
        public int Delta { get; private set; }
        public long Frame { get; private set; }
        /// <summary>
        /// True only during the Update call in which NextMonth ran, because Update resets it at the
        /// start of each call.
        /// </summary>
        public bool New_month { get; private set; }
        /// <summary>
        /// Raised by AddSubsidies and by Subsidy_change each month, never below 0 after a month;
        /// each point lowers GetPriceAdjust by 10 thousandths.
        /// </summary>
        public int Subsidies { get; private set; }
        public int Inflation { get; private set; }
        /// <summary>
        /// Index into Companies of the locally controlled company. GetPlayer, GetPlaySpeed and the
        /// hotkeys all go through it.
        /// </summary>
        public ushort Player { get; private set; }

        /// <summary>
        /// Sandbox flag, fixed at construction or load. It is separate from each company's own
        /// Cheats toggle.
        /// </summary>
        private bool cheats;
        /// <summary>
        /// Engine frame time scaled by 1000 and rounded, kept until it reaches Frame_threshold. It
        /// is saved, so a partial amount survives a reload.
        /// </summary>
        private long real_time_delta = 0;
        /// <summary>
        /// Game-time remainder kept by AdvanceTime, in units where 100000 make one Second. It
        /// carries between frames and is saved.
        /// </summary>
        private long delta = 0;
        /// <summary>
        /// Discover-mode progress toward the next city spawn; it is set back to 0 after each spawn
        /// and is not reset when the month changes.
        /// </summary>
        private int last_city = 0;
        /// <summary>
        /// The last speed in effect before GetPlaySpeed ran while not paused. The pause hotkey
        /// resumes at this speed.
        /// </summary>
        private PlaySpeed speed_last;
        /// <summary>
        /// Worker-task handles for this frame's parallel work. FinishActions invokes and completes
        /// them, and clears the list only when its limit covers every entry.
        /// </summary>
        private GrowArray<ActionReference> actions;
        /// <summary>
        /// Work deferred to the end of the frame. It is added under a lock so worker tasks can
        /// queue items, and FinishEndOfFrameActions empties it.
        /// </summary>
        private GrowArray<ActionReference> end_of_frame_actions;
        public GameScene Scene { get; private set; }
        public GameTasks Tasks { get; private set; }
        public CommandsQueue Commands { get; private set; }
        public GrowArray<Company> Companies { get; private set; }
        public PlaySpeed Speed { get; private set; }
        public SpacedArray<PlaneUser> Planes { get; private set; }
        public SpacedArray<RoadVehicleUser> Road_vehicles { get; private set; }
        public SpacedArray<ShipUser> Ships { get; private set; }
        public SpacedArray<TrainUser> Trains { get; private set; }
        public SpacedArray<HubManager> Managers { get; private set; }
        public SpacedArray<UIUser> UI_users { get; private set; }
        public SpacedArray<FireworksUser> Fireworks { get; private set; }
        public static short Starting_year { get { return 2010; } }
        public static byte Starting_month { get { return 6; } }

        /// <summary>
        /// Creates a Session in a starting state.
        /// </summary>
        public Session(GameScene scene, string seed)
        {
            Metrics = new SessionMetrics();
            Owner = AchievementManager.GetAchievementsOwner();    // Use the achievements owner as the session owner.
            Seed = seed;
            cheats = scene.Settings.Game_mode == GameMode.Sandbox;
            Scene = scene;
            // Date
            Year = Starting_year;
            Month = Starting_month;
            Second = 28800;  // 8 AM.
            // Companies
            speed_last = Speed = PlaySpeed.Play;
            // GetCompanies must run before GetPlayer below, because GetPlayer indexes Companies by
            // Player, which is still 0 here.
            GetCompanies();
            if (scene.Settings.Game_mode != GameMode.None)
            {
                // With AI opponents, or while the tutorial is on and Main.Tutorial.Time is false,
                // the player company starts paused. In GameMode.None no company speed is set here.
                if (scene.Settings.AI > 0 || (Main.Settings.tutorial && !Main.Tutorial.Time))
                {
                    GetPlayer().speed = PlaySpeed.Pause;
                }
                else
                {
                    GetPlayer().speed = PlaySpeed.Play;
                }
            }
            // Vehicles
            Planes = new SpacedArray<PlaneUser>();
            Road_vehicles = new SpacedArray<RoadVehicleUser>();
            Ships = new SpacedArray<ShipUser>();
            Trains = new SpacedArray<TrainUser>();
            Managers = new SpacedArray<HubManager>();

            // Commands
            Commands = new CommandsQueue(this);

            actions = new GrowArray<ActionReference>();

            // UI
            UI_users = new SpacedArray<UIUser>();
            Fireworks = new SpacedArray<FireworksUser>();

            // Tasks
            Tasks = new GameTasks(this);

            // Subsidies start at the configured default; NextMonth moves them by Subsidy_change
            // and floors them at 0.
            Subsidies = MainData.Defaults.Subsidy_start;

            end_of_frame_actions = new GrowArray<ActionReference>();
        }
        /// <summary>
        /// Constructor used before loading. It sets only the metrics, scene, commands, action lists
        /// and UI collections, so SetData must fill Companies, the vehicles, the managers and Tasks
        /// before any update runs.
        /// </summary>
        public Session(GameScene scene)
        {
            Metrics = new SessionMetrics();
            Scene = scene;
            // Commands
            Commands = new CommandsQueue(this);

            actions = new GrowArray<ActionReference>();

            // UI
            UI_users = new SpacedArray<UIUser>();
            Fireworks = new SpacedArray<FireworksUser>();

            end_of_frame_actions = new GrowArray<ActionReference>();
        }

        public bool SecondMonth()
        {
            // Also true throughout the first month, since Month <= Starting_month + 1 includes
            // Starting_month. UpdateDiscover tests FirstMonth first, so its SecondMonth branch
            // only sees the following month.
            return Year == Starting_year && Month <= Starting_month + 1;
        }

        public bool FirstMonth()
        {
            return Year == Starting_year && Month == Starting_month;
        }

        public bool MonthEnd()
        {
            // True in the last 14400 units of the 86400-unit month that AdvanceTime counts.
            return Second >= 72000;
        }

        /// <summary>
        /// Switches the controlled company. The outgoing company is set to Fastest so it no longer
        /// holds the speed down. If it had cheats on, they are turned off and then turned on for
        /// the incoming company, which takes the outgoing company's earlier speed. id wraps modulo
        /// the company count, so id 5 with 3 companies selects company 2. Notifications, tasks and
        /// UI are then rebuilt for the new player.
        /// </summary>
        public void SetPlayer(ushort id)
        {
            // This local hides the session-wide cheats field; it only records whether the outgoing
            // company had cheats turned on.
            bool cheats = false;
            // Move time to fastest to avoid deadlock.
            Company comp = GetPlayer();
            PlaySpeed s = comp.speed;
            comp.speed = PlaySpeed.Fastest;
            if (comp.Cheats)
            {
                cheats = true;
                comp.ToggleCheats(false);
            }
            // Switch company
            Player = (ushort)(id % Companies.Count);
            // Return original speed.
            comp = GetPlayer();
            comp.speed = s;
            if (cheats)
            {
                comp.ToggleCheats(true);
            }
            Scene.Tasks_ui.ClearNotifications();
            Tasks.ClearTasks(this, true);
            Tasks.NextMonth(this);
            Scene.ReloadUI();
        }

        /// <summary>
        /// Same formula that GetCompanies uses for each AI company, with a generator seeded from
        /// the fixed string "ai" rather than the session Seed. Example: a draw of 2 at
        /// AI_difficulty 0 gives 2, which is raised to the minimum of 3; the same draw at
        /// difficulty 1 gives 12.
        /// </summary>
        public static int GetAIThinkSteps(GameScene scene)
        {
            CHash16Bit hash = new CHash16Bit(GetDeterministicHashCode("ai"));
            int steps = hash.NextInt(0, 5) + (10 * scene.Settings.AI_difficulty);
            if (steps < 3)
            {
                steps = 3;
            }
            return steps;
        }

        /// <summary>
        /// Human players from Settings.Players come first, then Settings.AI generated companies.
        /// Each ID is the count at the moment of adding, so IDs equal indexes in Companies.
        /// </summary>
        private void GetCompanies()
        {
            Companies = new GrowArray<Company>();
            for (int i = 0; i < Scene.Settings.Players.Length; i++)
            {
                Companies.Add(new Company((ushort)Companies.Count, Scene.Settings.Players[i], this));
            }

            // Null means no single-vehicle restriction; the first matching *_only setting in this
            // chain wins.
            CompanyGenerated.CompanyType? c_type = new CompanyGenerated.CompanyType?();
            if (Scene.Settings.Road_vehicles_only)
            {
                c_type = CompanyGenerated.CompanyType.Road_vehicles;
            }
            else if (Scene.Settings.Trains_only)
            {
                c_type = CompanyGenerated.CompanyType.Trains;
            }
            else if (Scene.Settings.Planes_only)
            {
                c_type = CompanyGenerated.CompanyType.Planes;
            }
            else if (Scene.Settings.Ships_only)
            {
                c_type = CompanyGenerated.CompanyType.Ships;
            }
            // One generator serves the whole loop, so each AI company draws the next value for its
            // think steps.
            CHash16Bit hash = new CHash16Bit(GetDeterministicHashCode("ai"));
            for (int i = 0; i < Scene.Settings.AI; i++)
            {
                CompanyGenerated.CompanyType? c_t = c_type;
                // With no restriction, even-indexed AI companies are generated with all four
                // vehicle flags combined, and odd-indexed ones pass null to
                // CompanyGenerated.Generate.
                if (i % 2 == 0 && !c_type.HasValue)
                {
                    c_t = CompanyGenerated.CompanyType.Road_vehicles | CompanyGenerated.CompanyType.Trains | CompanyGenerated.CompanyType.Planes | CompanyGenerated.CompanyType.Ships;
                }
                CompanyGenerated g = CompanyGenerated.Generate(this, null, c_t);
                int steps = hash.NextInt(0, 5) + (10 * Scene.Settings.AI_difficulty);
                if (steps < 3)
                {
                    steps = 3;
                }
                Companies.Add(new Company((ushort)Companies.Count, g, steps, this));
            }
        }

        /// <summary>
        /// Adds a generated company with a fixed 10 think steps; its ID is the current count.
        /// Cheats and the starting hub are queued as commands rather than applied here, so they
        /// take effect at the next Commands.Apply in UpdateFrame. The hub is bought only when the
        /// city has no hubs yet.
        /// </summary>
        public void CreateACompany(Country country, CompanyGenerated.CompanyType company_type, bool cheats = false, CityUser city = null)
        {
            ushort id = (ushort)Companies.Count;
            Companies.Add(new Company(id, CompanyGenerated.Generate(this, country, company_type), 10, this));
            if (cheats)
            {
                Commands.Add(new CommandToggleCheats(id));
            }
            if (city != null && city.Hubs.Count == 0)
            {
                Commands.Add(new CommandBuyHub(id, city.City.City_id));
            }
        }

        /// <summary>
        /// Updates the state of this session. It contains one or as many frames have elapsed.
        /// </summary>
        /// <returns>True if second has elapsed since the last update.</returns>
        public bool Update()
        {
            // Reset on every call, so New_month is true only for the Update in which AdvanceTime
            // crossed a month.
            New_month = false;
            bool second = false;
            UpdateHotkeys();

            // The + 0.5f rounds the scaled engine delta to the nearest integer before the cast
            // truncates it.
            real_time_delta += (int)(Scene.Engine.Metrics.Delta * 1000 + 0.5f);
            // At most one UpdateFrame runs per call. With 40000 accumulated against the 16666
            // threshold, one frame runs and the modulo below leaves 6668, dropping the second
            // threshold's worth.
            if (real_time_delta >= Frame_threshold)
            {
                second |= UpdateFrame();
            }
            else
            {
                // No frame ran this call, so nothing that reads Delta sees the previous frame's
                // value.
                Delta = 0;
            }
            // Replay catch-up, task updates and country buying run on every call, whether or not a
            // frame ran.
            TryUpdateReplay();
            Tasks.Update(this);

            real_time_delta %= Frame_threshold;
            TryBuyACountry();
            return second;
        }

        public bool CanSelectACountry()
        {
            // Picking a country requires Discover mode, the mouse away from UI controls, no
            // confirm dialog or scene action, a cursor index inside Countries, and nothing
            // hovered.
            return Scene.Settings.Game_mode == GameMode.Discover &&
                !Scene.MouseOnUI() &&
                Scene.Engine.UI.Mouse.Control == null &&
                !ConfirmUI.Created &&
                Scene.Action == null &&
                Scene.Cursor_country < Scene.Countries.Length &&
                Scene.Selection.Hover == null;
        }

        private void TryBuyACountry()
        {
            if (Hotkeys.SelectPressed(true) && CanSelectACountry())
            {
                Country country = Scene.Countries[Scene.Cursor_country];
                TryCreateCountryBuyPopup(country);
            }
        }

        /// <summary>
        /// Countries that already show cities are not for sale. The price is computed here for
        /// display only. OpenCountry recomputes it and checks wealth again when the second delegate
        /// passed to ConfirmUI.Get runs, so the amount charged follows the discovered cities at
        /// that moment.
        /// </summary>
        public void TryCreateCountryBuyPopup(Country country)
        {
            if (country.HasVisibleCities(Scene))
            {
                return;
            }
            long price = GetCountryPrice(country);
            // The country icon tag is built from the ISO 3166-1 code, prefixed to the translated
            // name, and substituted for {country} in the text.
            string name = "<!cicon_" + country.ISO3166_1 + "> " + country.Name.GetTranslation(Localization.Language);
            string t = Localization.GetInfrastructure("unlock_country").Replace("{country}", name);
            ConfirmUI.Get(
                t,
                Localization.GetInfo("unlock_country"),
                delegate ()
                {
                },
                delegate ()
                {
                    OpenCountry(country);
                },
                Scene.Engine,
                null,
                Localization.GetGeneral("unlock"),
                price,
                null);
        }

        /// <summary>
        /// Free when the player has cheats on. Otherwise the price is the total city count of every
        /// country that already shows cities, times this country's own city count, times 100000.
        /// Example: 12 cities across visible countries and a 5-city target give 12 * 5 * 100000 =
        /// 6,000,000. With no visible country the price is 0.
        /// </summary>
        public long GetCountryPrice(Country country)
        {
            if (GetPlayer().Cheats)
            {
                return 0;
            }
            // Get number of cities already in play.
            int discovered = 0;
            // Discover countries cost would be closer to normal this way, especially if there are more cities than 100.
            int divider = country.Cities.Length;
            for (int i = 0; i < Scene.Countries.Length; i++)
            {
                if (Scene.Countries[i].HasVisibleCities(Scene))
                {
                    discovered += Scene.Countries[i].Cities.Length;
                }
            }
            return discovered * divider * 100000L;
        }

        private void TryUpdateReplay()
        {
            // Only an unfinished replay in fast mode is run here.
            if (Commands.Replay == null || Commands.Replay.Completed || !Commands.Replay_fast)
            {
                return;
            }
            Stopwatch s = new Stopwatch();
            s.Start();
            // Runs whole frames back to back for at least 10 ms of wall time per Update, in
            // addition to the regular frame. Each frame still advances the game only when the play
            // speed yields a nonzero Delta.
            while (s.ElapsedMilliseconds < 10)
            {
                UpdateFrame();
            }
            s.Stop();
        }

        /// <summary>
        /// Applying commands before reading the speed lets a speed command take effect in the same
        /// frame. The unlimited FinishActions(false) then completes whatever the previous frame
        /// left in actions, such as StartUpdateCities, before time advances. With Delta 0, only
        /// trust cleanup runs. Otherwise the city work, then the manager, company and vehicle work,
        /// run as worker phases; wealth is applied again and end-of-frame actions are drained last.
        /// The return value is AdvanceTime's, true only when a month rolled over.
        /// </summary>
        private bool UpdateFrame()
        {
            m_frame.Start();

            bool second = false;
            // Apply updates from commands.
            Commands.Apply(Scene);
            // Applies wealth changes queued by commands before anything reads company wealth this
            // frame.
            ApplyWealth();

            // Get the playspeed.
            GetPlaySpeed();
            NotificationPresets.TryAddSharesBought(Scene);

            // Finish tasks while advancing time.
            FinishActions(false);

            if (Speed != PlaySpeed.Pause)
            {
                second = AdvanceTime();
            }
            else
            {
                Delta = 0;
            }
            // Update the game per this second.
            if (Delta == 0)
            {
                // A trust-cleaning request from a command runs on every city and then on the
                // countries, even while no game time passes.
                if (Commands.clean_trust)
                {
                    Scene.Cities.Invoke((City c) => { c.User.CleanTrust(Scene); });
                    CleanCountryTrust();
                }
                return second;
            }

            if (Scene.Settings.Game_mode == GameMode.Discover)
            {
                UpdateDiscover();
            }
            Frame++;

            m_cities.Start();
            UpdateCities();
            Main.Workers.Run();
            // Snapshot at the end of the city tasks. Firework tasks added after it are run by the
            // extra Workers.Run but lie beyond the FinishActions limit below. They are therefore
            // invoked, completed and cleared by the unlimited FinishActions at the start of the
            // next frame.
            int actions_count = actions.Count;
            UpdateFireworks();
            if (actions_count < actions.Count)
            {
                Main.Workers.Run();
            }
            // Line managers update on the calling thread, after the city and firework workers have
            // been run.
            Companies.Invoke((Company c)=> { c.Line_manager.Update(Scene); });
            FinishActions(true, actions_count);
            m_cities.End();

            m_vehicles.Start();
            UpdateManagers();
            UpdateCompanies();      // Produce vehicles, also cargo movements for now.
            UpdateVehicles();
            // Snapshot taken after the manager, company and vehicle tasks are queued.
            // StartUpdateCities, added next, falls beyond the limit and is finished by the next
            // frame's opening FinishActions.
            actions_count = actions.Count;
            AddAction(StartUpdateCities);
            FinishActions(true, actions_count);
            m_vehicles.End();

            // Add or subtract to company wealths.
            ApplyWealth();
            // Now that all tasks are done, run all actions that need to be run at the end of the frame.
            FinishEndOfFrameActions();

            if (Commands.clean_trust)
            {
                CleanCountryTrust();
            }
            m_frame.End();
            return second;
        }

        /// <summary>
        /// Queues work on the worker pool and records its handle in actions so FinishActions waits
        /// for it. This path passes true to tasks.Add, where the split update helpers pass false.
        /// </summary>
        public void AddAction(Action action)
        {
            actions.Add(Main.Workers.tasks.Add(action, true));
        }

        /// <summary>
        /// A country held by a bankrupt company passes to that company's Owner when Owner differs
        /// from its own ID. Otherwise it gets ushort.MaxValue, the value this loop treats as not
        /// dominated. Map visibility is refreshed afterwards.
        /// </summary>
        private void CleanCountryTrust()
        {
            for (int i = 0; i < Scene.Countries.Length; i++)
            {
                if (Scene.Countries[i].Dominated != ushort.MaxValue)
                {
                    Company comp = Companies[Scene.Countries[i].Dominated];
                    if (comp.Bankrupt)
                    {
                        if (comp.Owner != comp.ID)
                        {
                            Scene.Countries[i].OverrideDominated(comp.Owner);
                        }
                        else
                        {
                            Scene.Countries[i].OverrideDominated(ushort.MaxValue);
                        }
                    }
                }
            }
            Scene.Map.SetCountryVisibility(Scene);
        }

        /// <summary>
        /// Calls StartUpdate on every city in index order, inside a single action.
        /// </summary>
        private void StartUpdateCities()
        {
            for (int i = 0; i < Scene.Cities.Count; i++)
            {
                Scene.Cities[i].User.StartUpdate(Scene);
            }
        }

        /// <summary>
        /// The lock lets worker tasks queue end-of-frame work. Threaded actions go to the worker
        /// pool at once, while the others are wrapped and run only when the list is drained.
        /// </summary>
        public void AddEndOfFrameAction(Action action, bool threaded = false)
        {
            lock (end_of_frame_actions)
            {
                if (threaded)
                {
                    end_of_frame_actions.Add(Main.Workers.tasks.Add(action, false));
                }
                else
                {
                    end_of_frame_actions.Add(new ActionReference(action));
                }
            }
        }

        /// <summary>
        /// Runs pending worker tasks first. It then invokes every queued action before completing
        /// any, and clears the list, all under the lock. Count is re-read on each pass, and the
        /// lock is re-entrant, so an action that queues another from this thread has it run before
        /// the Clear. NextMonth also calls this method, in the middle of a frame.
        /// </summary>
        public void FinishEndOfFrameActions()
        {
            Main.Workers.Run();
            lock (end_of_frame_actions)
            {
                for (int i = 0; i < end_of_frame_actions.Count; i++)
                {
                    end_of_frame_actions[i].Invoke();
                }
                for (int i = 0; i < end_of_frame_actions.Count; i++)
                {
                    end_of_frame_actions[i].Complete(() => GraphicsWrap.Flush(1, 0));
                }
                end_of_frame_actions.Clear();
            }
        }

        /// <summary>
        /// Each frame adds Delta to last_city at a rate set by the phase, and a city spawns once
        /// last_city exceeds that phase's threshold. In the first month progress counts only while
        /// cities are connected and the player is above the minimum wealth; later it always counts
        /// once, and twice when both hold. Example: first month, 2 available cities and Delta 60
        /// per qualifying frame reach 960 &gt; 900 after 16 frames.
        /// </summary>
        private void UpdateDiscover()
        {
            // Add new cities to the game.
            if (Scene.available_cities == Scene.Countries.Length)
            {
                return;
            }
            // Negative progress is treated as none.
            if (last_city < 0)
            {
                last_city = 0;
            }
            // Determine when new city should spawn.
            long new_city = 86400;
            // First month
            if (FirstMonth())
            {
                if (Scene.available_cities == 2)
                {
                    new_city = 900;
                }
                else if (Scene.available_cities == 3)
                {
                    new_city = 1800;
                }
                else if (Scene.available_cities < 6)
                {
                    new_city = 3600;
                }
                else
                {
                    new_city = 7200;
                }
                // Add delay if the cities are not connected or don't have enough wealth.
                if (CitiesConnected() && WealthAboveMinimum())
                {
                    last_city += Delta;
                }
            }
            // Second month
            else if (SecondMonth())
            {
                new_city = 43200;
                last_city += Delta;
                if (CitiesConnected() && WealthAboveMinimum())
                {
                    last_city += Delta;
                }
            }
            // Rest of the game.
            else
            {   // Spawn new cities sooner if the player is doing well.
                // Each tier needs both the wealth and enough hidden cities, so a richer player
                // with too few hidden cities falls to a lower tier. Example: wealth of 6 billion
                // with 30 hidden cities fails the 5 billion tier, which needs more than 40 hidden,
                // and lands on 43200.
                int hidden = GetHiddenCities();
                Company player = GetPlayer();
                if (player.Wealth > 10000000000 && hidden > 80)// At least 10 billion
                {
                    new_city = 21600;
                }
                else if (player.Wealth > 5000000000 && hidden > 40)
                {   // At least 5 billion
                    new_city = 32400;
                }
                else if (player.Wealth > 2000000000 && hidden > 20)
                {   // At least 2 billion
                    new_city = 43200;
                }
                else if (player.Wealth > 500000000 && hidden > 10)
                {   // At least 500 million
                    new_city = 57600;
                }
                else if (player.Wealth > 100000000 && hidden > 5)
                {   // At least 100 million
                    new_city = 72000;
                }
                else
                {
                    new_city = 86400;
                }
                // After all that, reduce the full day spawn time to half if cities are connected and the player has enough money.
                last_city += Delta;
                if (CitiesConnected() && WealthAboveMinimum())
                {
                    last_city += Delta;
                }
            }
            // Do it already
            if (last_city > new_city && Second < 82800)
            {
                // Cities never spawn from Second 82800 on. Progress is not reset then, so it
                // carries into the next month and triggers there.
                SpawnNewDiscoverCity();
                last_city = 0;
            }
        }

        /// <summary>
        /// Counts hidden cities only in countries with at least one visible city. A country with
        /// none visible gives c equal to its length and is skipped.
        /// </summary>
        private int GetHiddenCities()
        {
            int count = 0;
            for (int i = 0; i < Scene.Countries.Length; i++)
            {
                int c = Scene.Countries[i].Cities.Length - Scene.Countries[i].GetVisibleCities();
                if (c < Scene.Countries[i].Cities.Length)
                {
                    count += c;
                }
            }
            return count;
        }

        /// <summary>
        /// The bar starts at 10,000,000 and is raised to the cheapest vehicle of the restricted
        /// type when that costs more; with no restriction it stays at 10,000,000. Example:
        /// Trains_only with a cheapest train of 25,000,000 needs wealth above 25,000,000. An empty
        /// vehicle table leaves l at long.MaxValue, so the test can never pass.
        /// </summary>
        private bool WealthAboveMinimum()
        {
            long LeastExpensive = 10000000L;
            // First, determine the least expensive vehicle type.
            if (Scene.Settings.Road_vehicles_only)
            {
                long l = long.MaxValue;
                for (int i = 0; i < MainData.Road_vehicles.Length; i++)
                {
                    if (MainData.Road_vehicles[i].Price < l)
                    {
                        l = MainData.Road_vehicles[i].Price;
                    }
                }
                LeastExpensive = Math.Max(LeastExpensive, l);
            }
            else if (Scene.Settings.Trains_only)
            {
                long l = long.MaxValue;
                for (int i = 0; i < MainData.Trains.Length; i++)
                {
                    if (MainData.Trains[i].Price < l)
                    {
                        l = MainData.Trains[i].Price;
                    }
                }
                LeastExpensive = Math.Max(LeastExpensive, l);
            }
            else if (Scene.Settings.Planes_only)
            {
                long l = long.MaxValue;
                for (int i = 0; i < MainData.Planes.Length; i++)
                {
                    if (MainData.Planes[i].Price < l)
                    {
                        l = MainData.Planes[i].Price;
                    }
                }
                LeastExpensive = Math.Max(LeastExpensive, l);
            }
            else if (Scene.Settings.Ships_only){
                long l = long.MaxValue;
                for (int i = 0; i < MainData.Ships.Length; i++)
                {
                    if (MainData.Ships[i].Price < l)
                    {
                        l = MainData.Ships[i].Price;
                    }
                }
                LeastExpensive = Math.Max(LeastExpensive, l);
            }
            return GetPlayer().Wealth > LeastExpensive;
        }

        /// <summary>
        /// Returns false as soon as a visible city has 0 Percent on its last destination and no
        /// connection to that destination. Cities at level 0 or below are ignored, and with no
        /// visible cities the result is true.
        /// </summary>
        private bool CitiesConnected()
        {
            for (int i = 0; i < Scene.Cities.Count; i++)
            {
                if (Scene.Cities[i].User.Level > 0)
                {
                    CityUser city = Scene.Cities[i].User;
                    if (city.Destinations.Items.Last.Percent == 0 && !city.Connections.Contains(city.Destinations.Items.Last.Destination))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Checks again that the country shows no cities and that a player without cheats can pay.
        /// If either check fails, it plays the error sound and changes nothing. The price is passed
        /// negated to AddExpenseInfrastructure, and the first city is spawned with sound set to
        /// false, after the buy sound.
        /// </summary>
        public void OpenCountry(Country country)
        {
            Company company = GetPlayer();
            if (country.HasVisibleCities(Scene) || (!company.Cheats && company.Wealth < GetCountryPrice(country)))
            {
                MainData.Sound_error.Play();
                return;
            }

            GetPlayer().AddExpenseInfrastructure(-GetCountryPrice(country));
            MainData.Sound_buy.Play();
            SpawnNewDiscoverCity(country, false);
            Scene.Map.SetCountryVisibility(Scene);
        }

        /// <summary>
        /// Only countries that already show cities are candidates, so timed spawning never opens a
        /// new country; with no candidates it does nothing. After sorting with
        /// Country.CountryDiscoverSmaller, the first country gets the city.
        /// </summary>
        private void SpawnNewDiscoverCity()
        {
            // Add a city to the smallest country.
            GrowArray<Country> discoverable = new GrowArray<Country>();
            for (int i = 0; i < Scene.Countries.Length; i++)
            {
                if (Scene.Countries[i].HasVisibleCities(Scene))
                {
                    discoverable.Add(Scene.Countries[i]);
                }
            }
            if (discoverable.Count == 0)
            {   // No new cities.
                return;
            }
            if (discoverable.Count > 1)
            {
                discoverable.Sort(Country.CountryDiscoverSmaller);
            }
            // Smaller countries come first, so those are discovered first.
            SpawnNewDiscoverCity(discoverable[0], true);
        }

        /// <summary>
        /// Scores every hidden city (Level &lt;= 0): a draw from hash.NextInt(50), minus the
        /// distance to a random visible reference city scaled by how many cities remain hidden,
        /// plus 50 if the city is important. Example: 10 cities with 8 hidden and a distance of 100
        /// subtract 100 * 8 / 10 / 10 = 8. The highest score wins, and because of &gt;= a later
        /// city wins ties. Nothing spawns if no city is hidden.
        /// </summary>
        private void SpawnNewDiscoverCity(Country country, bool sound)
        {
            // Seeded from the fixed string "city", not from the session Seed.
            CHash16Bit hash = new CHash16Bit(GetDeterministicHashCode("city"));
            int vis = country.Cities.Length - country.GetVisibleCities();
            City cit = GetRandomVisibleCity(country, hash);
            CityUser u = null;
            int like = 0;
            for (int i = 0; i < country.Cities.Length; i++)
            {
                if (country.Cities[i].User.Level <= 0)
                {   // Discover the nearest. The nearest city is selected from important cities if possible.
                    CityUser c = country.Cities[i].User;
                    int l = hash.NextInt(50);
                    l -= CityDestinationCollection.GetDistance(c.City, cit) * vis / country.Cities.Length / 10;
                    if (c.Important)
                    {
                        l += 50;
                    }
                    if (u == null || l >= like)
                    {
                        u = c;
                        like = l;
                    }
                }
            }
            if (u != null)
            {
                SpawnCity(u, sound);
            }
        }

        /// <summary>
        /// Scans from a random start and wraps around, returning the first visible city after that
        /// point. If the country has none, the search widens to every city in the scene.
        /// </summary>
        private City GetRandomVisibleCity(Country country, CHash16Bit random)
        {
            int start = random.NextInt();
            for (int i = 0; i < country.Cities.Length; i++)
            {   // Pick a visible city from a random starting point.
                int city = (start + i) % country.Cities.Length;
                if (country.Cities[city].User.Level > 0)
                {
                    return country.Cities[city];
                }
            }
            // All of them are hidden.
            return GetRandomVisibleCity(random);
        }

        /// <summary>
        /// Returns null when no city in the scene is visible.
        /// </summary>
        private City GetRandomVisibleCity(CHash16Bit random)
        {
            int start = random.NextInt();
            for (int i = 0; i < Scene.Cities.Count; i++)
            {   // Pick a visible city from a random starting point.
                int city = (start + i) % Scene.Cities.Count;
                if (Scene.Cities[city].User.Level > 0)
                {
                    return Scene.Cities[city];
                }
            }
            // There are no visible cities, so.
            return null;
        }

        /// <summary>
        /// Raises the city to level 1, runs its discover level-up and adds a notification. With
        /// exactly three available cities, any visible city that has only one destination also gets
        /// AddASecondStartingCity. Scene and global statistics count the discovery and record the
        /// highest visible-city count.
        /// </summary>
        private void SpawnCity(CityUser city, bool sound)
        {
            city.SetLevelTo1();
            city.DiscoverLevelUp(Scene);
            NotificationPresets.AddNewCity(city, Scene);
            // Special case with only three cities:
            if (Scene.available_cities == 3)
            {
                for (int i = 0; i < Scene.Cities.Count; i++)
                {   // Find the city without other connections and make sure it is connected to both other visible cities.
                    if (Scene.Cities[i].User.Level > 0 && Scene.Cities[i].User.Destinations.Items.Count == 1)
                    {
                        Scene.Cities[i].User.Destinations.AddASecondStartingCity(Scene.Cities[i].User, Scene);
                    }
                }
            }

            if (sound)
            {
                MainData.Sound_new_city.Play();
            }
            Scene.Statistics.ChangeCounter("city_dis", 1);
            Main.Statistics.ChangeCounter("city_dis", 1);
            int vis = Scene.CountVisibleCities();
            Scene.Statistics.MaxCounter("city_dism", vis);
            Main.Statistics.MaxCounter("city_dism", vis);
        }

        /// <summary>
        /// Records whether each country is dominated by the player before and after its NextMonth,
        /// and queues a notification on any change, gained or lost. The same country_trust_items
        /// list is passed to every country in turn.
        /// </summary>
        private void CountryNextMonth()
        {
            GrowArray<CompanyTrust.TrustItem> country_trust_items = new GrowArray<CompanyTrust.TrustItem>();
            for (int i = 0; i < Scene.Countries.Length; i++)
            {
                bool player_dominated = Scene.Countries[i].Dominated == Player;
                Scene.Countries[i].NextMonth(country_trust_items);
                if (player_dominated != (Scene.Countries[i].Dominated == Player))
                {
                    NotificationPresets.Country_changes.Add(Scene.Countries[i]);
                }
            }
            Scene.Map.SetCountryVisibility(Scene);
        }

        /// <summary>
        /// Called at the start and end of each frame and after the monthly updates, so queued
        /// wealth changes are applied in company index order.
        /// </summary>
        private void ApplyWealth()
        {
            for (int i = 0; i < Companies.Count; i++)
            {
                Companies[i].ApplyWealth();
            }
        }

        /// <summary>
        /// Finishes the actions that are still running.
        /// </summary>
        private void FinishActions(bool threads = true, int count = -1)
        {
            // count limits how many of the first queued actions are invoked and completed, and -1
            // means all of them. Every action in range is invoked before any is completed. The
            // list is cleared only when the limit covers every entry, so actions beyond it stay
            // queued for a later unlimited call. With threads set, the worker queue is run first.
            if (count == -1)
            {
                count = int.MaxValue;
            }
            // Finish threads and handle change actions that did not happen on the main thread.
            if (threads)
            {
                Main.Workers.Run();
            }
            for (int i = 0; i < actions.Count && i < count; i++)
            {
                actions[i].Invoke();
            }
            for (int i = 0; i < actions.Count && i < count; i++)
            {
                actions[i].Complete(() => GraphicsWrap.Flush(1, 0));
            }
            if (count >= actions.Count)
            {
                actions.Clear();
            }
        }

        /// <summary>
        /// Splits cities into worker batches by a load weight of vehicles times level. A batch
        /// closes once the running weight reaches 30 or the batch spans 500 indexes. Example:
        /// weights 10 and 25 close batch [0, 1] at index 1. The rest forms a final batch ending at
        /// Cities.Count - 1. _start and _end are copied for each batch so each closure keeps its
        /// own range.
        /// </summary>
        private void UpdateCities()
        {
            int _last = 0;
            int vehicles = 0;
            for (int i = 0; i < Scene.Cities.Count; i++)
            {
                vehicles += Scene.Cities[i].User.Vehicles.Count * Scene.Cities[i].User.Level;
                if (vehicles >= 30 || i - _last >= 500)
                {
                    int _start = _last, _end = i;
                    actions.Add(Main.Workers.tasks.Add(() => UpdateCities(_start, _end), false));
                    _last = i + 1;
                    vehicles = 0;
                }
            }
            if (_last < Scene.Cities.Count)
            {
                actions.Add(Main.Workers.tasks.Add(() => UpdateCities(_last, Scene.Cities.Count - 1), false));
            }
        }

        /// <summary>
        /// The range is inclusive, so both from and to are updated.
        /// </summary>
        private void UpdateCities(int from, int to)
        {
            for (; from <= to; from++)
            {
                Scene.Cities[from].User.Update(Scene);
            }
        }

        /// <summary>
        /// Splits by slot capacity in fixed steps rather than by load. Example: capacity 40 gives
        /// [0, 15], [16, 30] and [31, 39], so the first batch holds 16 slots and later full batches
        /// hold 15. Empty slots are skipped when each range is updated.
        /// </summary>
        private void UpdateFireworks()
        {
            if (Fireworks.Count == 0)
            {
                return;
            }
            // A list does not have an internal order, so each piece will have to be calculated again if one is removed.
            int _last = 0;
            for (int i = 15; i < Fireworks.Capacity; i += 15)
            {
                int _start = _last, _end = i;
                actions.Add(Main.Workers.tasks.Add(() => UpdateFireworks(_start, _end), false));
                _last = i + 1;
            }
            if (_last < Fireworks.Capacity)
            {
                actions.Add(Main.Workers.tasks.Add(() => UpdateFireworks(_last, Fireworks.Capacity - 1), false));
            }
        }

        private void UpdateFireworks(int from, int to)
        {
            for (; from <= to; from++)
            {
                if (Fireworks[from] != null)
                {
                    Fireworks[from].Update(Scene);
                }
            }
        }

        /// <summary>
        /// Walks every slot, adding each manager's Vehicles until the sum reaches 50 and a batch
        /// closes. Null slots add nothing but still fall inside the current range. The final batch
        /// runs to Capacity - 1.
        /// </summary>
        private void UpdateManagers()
        {
            int _last = 0;
            int vehicles = 0;
            for (int i = 0; i < Managers.Capacity; i++)
            {
                if (Managers[i] != null)
                {
                    vehicles += Managers[i].Vehicles;
                    if (vehicles >= 50)
                    {
                        int _start = _last, _end = i;
                        actions.Add(Main.Workers.tasks.Add(() => UpdateManagers(_start, _end), false));
                        _last = i + 1;
                        vehicles = 0;
                    }
                }
            }
            if (_last < Managers.Capacity)
            {
                actions.Add(Main.Workers.tasks.Add(() => UpdateManagers(_last, Managers.Capacity - 1), false));
            }
        }

        private void UpdateManagers(int from, int to)
        {
            for (; from <= to; from++)
            {
                if (Managers[from] != null)
                {
                    Managers[from].Update(this);
                }
            }
        }

        /// <summary>
        /// Batches by each company's total of planes, road vehicles, trains and ships, closing at
        /// 50. A company that alone has 50 or more closes the batch at its own index, so [0, 0] if
        /// it is first.
        /// </summary>
        private void UpdateCompanies()
        {
            int _last = 0;
            int vehicles = 0;
            for (int i = 0; i < Companies.Count; i++)
            {
                vehicles += Companies[i].Planes + Companies[i].Road_vehicles + Companies[i].Trains + Companies[i].Ships;
                if (vehicles >= 50)
                {
                    int _start = _last, _end = i;
                    actions.Add(Main.Workers.tasks.Add(() => UpdateCompanies(_start, _end), false));
                    _last = i + 1;
                    vehicles = 0;
                }
            }
            if (_last < Companies.Count)
            {
                actions.Add(Main.Workers.tasks.Add(() => UpdateCompanies(_last, Companies.Count - 1), false));
            }
        }

        private void UpdateCompanies(int from, int to)
        {
            for (; from <= to; from++)
            {
                Companies[from].Update(Scene);
            }
        }

        /// <summary>
        /// All four vehicle kinds are queued and the worker queue is run once. Their handles are
        /// completed by the FinishActions that follows in UpdateFrame.
        /// </summary>
        private void UpdateVehicles()
        {   // Run them as separate tasks, not that they will be the slowest tasks, but they should end around the same time.
            UpdateVehicles(Road_vehicles);
            UpdateVehicles(Trains);
            UpdateVehicles(Planes);
            UpdateVehicles(Ships);
            Main.Workers.Run();
        }

        /// <summary>
        /// Splits slots into half-open ranges of 100, clipping the last one. Example: capacity 250
        /// gives [0, 100), [100, 200) and [200, 250). With capacity 0 no task is queued.
        /// </summary>
        private void UpdateVehicles<T>(SpacedArray<T> vehicles) where T : VehicleBaseUser
        {
            int piece = 100;
            // Split them up if there are many.
            for (int i = 0; i < vehicles.Capacity; i += piece)
            {
                int _start = i, _end = i + piece;
                if (_end > vehicles.Capacity)
                {
                    _end = vehicles.Capacity;
                }
                actions.Add(Main.Workers.tasks.Add(() => UpdateVehicles(vehicles, _start, _end), false));
            }
        }

        private void UpdateVehicles<T>(SpacedArray<T> vehicles, int start, int end) where T : VehicleBaseUser
        {
            for (int i = start; i < end; i++)
            {
                if (vehicles[i] != null)
                {
                    vehicles[i].Update(Scene);
                }
            }
        }

        /// <summary>
        /// Only the company whose ID equals Player passes the test in the loop, so Speed becomes
        /// the player's speed, or Fastest if no company has that ID. speed_last keeps the speed in
        /// effect before this call when that speed was not Pause. A sound plays only when Speed
        /// actually changes.
        /// </summary>
        private void GetPlaySpeed()
        {
            if (Speed != PlaySpeed.Pause)
            {
                speed_last = Speed;
            }
            PlaySpeed l = Speed;
            Speed = PlaySpeed.Fastest;
            // Find the lowest speed.
            for (int i = 0; i < Companies.Count; i++)
            {
                if (Companies[i].ID == Player && Companies[i].speed < Speed)
                {
                    Speed = Companies[i].speed;
                }
            }
            if (l == Speed)
            {
                return;
            }
            // Apply a sound effect.
            if (Speed == PlaySpeed.Pause)
            {
                MainData.Sound_speed_down.Play();
            }
            else if (Speed == PlaySpeed.Play)
            {
                MainData.Sound_speed_play.Play();
            }
            else if (Speed == PlaySpeed.Fast)
            {
                MainData.Sound_speed_fast.Play();
            }
            else if (Speed == PlaySpeed.Fastest)
            {
                MainData.Sound_speed_fastest.Play();
            }
        }

        /// <summary>
        /// Gets the player company.
        /// </summary>
        public Company GetPlayer()
        {
            return Companies[Player];
        }

        /// <summary>
        /// Moves along the date by the Frame_threshold time.
        /// </summary>
        /// <returns>True if a second was advanced.</returns>
        private bool AdvanceTime()
        {
            // frame is Frame_threshold times the speed factor, and a tenth of it is added to
            // delta. Each 100000 of delta becomes one Second unit, and the remainder carries.
            // Example: a factor of 10 gives 166660, adding 16666 per frame. Six frames reach 99996
            // with Delta 0, and the seventh gives Delta 1 with 16662 left. Returns true only when
            // the month rolls over.
            long frame = Frame_threshold;
            if (Speed == PlaySpeed.Play)
            {
                frame *= Speed_1;
            }
            else if (Speed == PlaySpeed.Fast)
            {
                frame *= Speed_2;
            }
            else if (Speed == PlaySpeed.Fastest)
            {
                frame *= Speed_3;
            }
            delta += frame / 10;

            long d = delta / 100000L; // A more precise delta used to count the total amount of seconds in a normal update.
            if (d == 0)
            {
                return false;
            }
            delta -= d * 100000L;

            Delta = (int)d;
            // Per 6 hours update
            int old_sec = Second / 21600;
            Second += (int)d;
            // Session-length statistics are refreshed whenever Second crosses a multiple of 21600.
            if (Second / 21600 != old_sec)
            {
                Scene.Statistics.MaxCounter("msession", (int)(Scene.Time_played / 60m));
                Main.Statistics.MaxCounter("msession", (int)(Scene.Time_played / 60m));
                Main.Connection.SendCounter("msession", (int)(Scene.Time_played / 60m), true, true);
            }
            int duration = 86400;
            if (Second >= duration)
            {
                // Amount to reduce is calculated in case delta is too much.
                int advance_date = Second / duration;
                // At most one month advances per call. With Second at 180000, only 86400 is
                // removed, and the remaining 93600 triggers another rollover on the next frame
                // that advances time.
                if (advance_date > 1)
                {
                    advance_date = 1;
                }
                Second -= duration * advance_date;
                NextMonth();
                Scene.Statistics.MaxCounter("msession", (int)(Scene.Time_played / 60m));
                Main.Statistics.MaxCounter("msession", (int)(Scene.Time_played / 60m));
                Main.Connection.SendCounter("msession", (int)(Scene.Time_played / 60m), true, true);
                // NextMonth has already wrapped Month to 1 when the year changes.
                if (Month == 1)
                {   // Next year.
                    NextYear();
                    MainData.Sound_new_year.Play();
                }
                else
                {
                    MainData.Sound_new_month.Play();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Inflation is in thousandths: 25 gives (25 + 1000) / 1000 = 1.025.
        /// </summary>
        public decimal GetInflationAdjust()
        {
            return ((decimal)Inflation + 1000) / 1000L;
        }

        /// <summary>
        /// Each subsidy point lowers the factor by 10 thousandths. Example: Subsidies 3 and
        /// Inflation 25 give (-30 + 25 + 1000) / 1000 = 0.995.
        /// </summary>
        public decimal GetPriceAdjust()
        {
            return (((decimal)-Subsidies * 10) + Inflation + 1000) / 1000L;
        }

        public void AddSubsidies(int amount)
        {
            Subsidies += amount;
        }

        /// <summary>
        /// Month-end processing. Subsidies get Subsidy_change and are floored at 0, and inflation
        /// grows by the scene's setting. Companies apply wealth and check for bankruptcy only after
        /// every company and manager has had its monthly update.
        /// </summary>
        private void NextMonth()
        {
            New_month = true;
            NotificationPresets.Clear(Scene);
            Month++;
            if (Month >= 13)
            {
                Month = 1;
            }
            Subsidies += MainData.Defaults.Subsidy_change;
            if (Subsidies < 0)
            {
                Subsidies = 0;
            }
            Inflation += Scene.Settings.GetInflation();

            // City monthly updates run on a worker while vehicles, countries, companies and
            // managers update here. They are completed before end-of-frame actions are drained.
            ActionReference country_action = Main.Workers.tasks.Add(() => Scene.Cities.Invoke((City c) => c.User.NextMonth(Scene)), true);
            Planes.Invoke((PlaneUser p) => p.NextMonth());
            Road_vehicles.Invoke((RoadVehicleUser p) => p.NextMonth());
            Ships.Invoke((ShipUser p) => p.NextMonth());
            Trains.Invoke((TrainUser p) => p.NextMonth());
            CountryNextMonth();   // Also reassigns country stations if a country becomes dominated by a company.
            for (int i = 0; i < Companies.Count; i++)
            {
                Companies[i].NextMonth(Scene);   // Also applies monthly infrastructure wealths.
            }

            Managers.Invoke((HubManager p) => p.NextMonth(this));

            for (int i = 0; i < Companies.Count; i++)
            {
                Companies[i].ApplyWealth();
                Companies[i].CheckIfBankrupt(Scene);
            }
            Scene.Statistics.ChangeCounter("nmonth", 1);
            Main.Statistics.ChangeCounter("nmonth", 1);
            Main.Connection.SendCounter("nmonth", 1, true, false);

            Tasks.NextMonth(this);

            Main.Connection.SendCounter("citym", Main.Statistics.GetCounter("citym", 2), true, true);

            country_action.Complete(() => GraphicsWrap.Flush(1, 0));
            FinishEndOfFrameActions();

            NotificationPresets.NewMonth(Scene);
        }

        private void NextYear()
        {
            Year++;
            Scene.Statistics.ChangeCounter("nyear", 1);
            Scene.Statistics.MaxCounter("myear", Year);
            Main.Statistics.ChangeCounter("nyear", 1);
            Main.Statistics.MaxCounter("myear", Year);
            Main.Connection.SendCounter("nyear", 1, true, false);
            Main.Connection.SendCounter("myear", Year, true, true);
        }

        /// <summary>
        /// Updates time speed command hotkeys.
        /// </summary>
        private void UpdateHotkeys()
        {
            // Each pressed key becomes a command rather than changing the speed directly, so it
            // takes effect through Commands.Apply in the next UpdateFrame. Only the first matching
            // key in this chain is handled per call. The step keys queue a change only while the
            // player's speed is below Fastest or above Pause, moving one step.
            if (Main.BlockInput())
            {
                return;
            }
            if (Scene.Engine.Keys.GetKey(14, KeyState.Pressed))
            {
                if (Speed == PlaySpeed.Pause)
                {
                    // Resumes at speed_last, the last speed GetPlaySpeed recorded while not
                    // paused.
                    Commands.Add(new CommandTime(Player, speed_last));
                }
                else
                {
                    Commands.Add(new CommandTime(Player, PlaySpeed.Pause));
                }
            }
            else if (Scene.Engine.Keys.GetKey(15, KeyState.Pressed))
            {
                Commands.Add(new CommandTime(Player, PlaySpeed.Play));
            }
            else if (Scene.Engine.Keys.GetKey(16, KeyState.Pressed))
            {
                Commands.Add(new CommandTime(Player, PlaySpeed.Fast));
            }
            else if (Scene.Engine.Keys.GetKey(17, KeyState.Pressed))
            {
                Commands.Add(new CommandTime(Player, PlaySpeed.Fastest));
            }
            else if (Scene.Engine.Keys.GetKey(24, KeyState.Pressed))
            {
                Commands.Add(new CommandToggleCheats(Player));
            }
            else if (Scene.Engine.Keys.GetKey(18, KeyState.Pressed) && GetPlayer().speed < PlaySpeed.Fastest)
            {
                Commands.Add(new CommandTime(Player, (PlaySpeed)((int)GetPlayer().speed + 1)));
            }
            else if (Scene.Engine.Keys.GetKey(19, KeyState.Pressed) && GetPlayer().speed > PlaySpeed.Pause)
            {
                Commands.Add(new CommandTime(Player, (PlaySpeed)((int)GetPlayer().speed - 1)));
            }
        }

        /// <summary>
        /// Gets a pseudorandom seed from the session seed string xor'd.
        /// </summary>
        public int GetSeed(string addition, int modulus)
        {
            // Combines the hashes of Seed, Seed plus addition, and addition alone by XOR, then
            // reduces the absolute value modulo modulus. Example: n = -7 with modulus 5 gives 2.
            // The result depends only on the two strings, so the same pair always gives the same
            // value.
            int n = GetDeterministicHashCode(Seed) ^ GetDeterministicHashCode(Seed + addition) ^ GetDeterministicHashCode(addition);
            if (n >= 0)
            {
                return n % modulus;
            }
            return (-n) % modulus;
        }

        /// <summary>
        /// Two djb2-style lanes, each multiplying by 33 through a shift and add and then XOR-ing in
        /// a character, take the even and odd character positions. For an odd length the loop stops
        /// after the last even character. The lanes are combined with a fixed multiplier, and
        /// overflow wraps in C#'s default unchecked context.
        /// </summary>
        public static int GetDeterministicHashCode(string text)
        {
            int hash1 = (5381 << 16) + 5381;
            int hash2 = hash1;

            for (int i = 0; i < text.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ text[i];
                if (i == text.Length - 1)
                    break;
                hash2 = ((hash2 << 5) + hash2) ^ text[i + 1];
            }
            return hash1 + (hash2 * 1566083941);
        }

        /// <summary>
        /// Calls Destroy with the scene on every plane, road vehicle, ship, train, UI user and
        /// firework.
        /// </summary>
        public void Destroy()
        {
            Planes.InvokeIgnoreCount((PlaneUser p) => p.Destroy(Scene));
            Road_vehicles.InvokeIgnoreCount((RoadVehicleUser p) => p.Destroy(Scene));
            Ships.InvokeIgnoreCount((ShipUser p) => p.Destroy(Scene));
            Trains.InvokeIgnoreCount((TrainUser p) => p.Destroy(Scene));
            UI_users.InvokeIgnoreCount((UIUser p) => p.Destroy(Scene));
            Fireworks.InvokeIgnoreCount((FireworksUser p) => p.Destroy(Scene));
        }

        public bool CheatsEnabled()
        {
            return cheats;
        }

        public void SetInflation(int amount)
        {
            Inflation = amount;
        }

        /// <summary>
        /// Writes fields in a fixed order that SetData reads back one for one, so any field added
        /// here needs a matching read, with a version check, in SetData. Each vehicle array is
        /// written as capacity, count and then every occupied entry. Cities are written by index
        /// with no count, so loading depends on the scene having the same city list. Company data
        /// is written twice: the main part before the vehicles and the late part after the
        /// commands.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += Seed;
            stream += cheats;
            stream += Year;
            stream += Month;
            stream += Second;
            stream += delta;
            stream += Player;
            stream += Frame;
            stream += (int)speed_last;
            stream += real_time_delta;

            stream += Owner;
            Metrics.GetData(stream);

            stream += Subsidies;
            stream += Inflation;
            stream += last_city;

            // Companies
            stream += Companies.Count;
            for (int i = 0; i < Companies.Count; i++)
            {
                Companies[i].GetData(header, stream);
            }

            // Vehicles
            stream += Planes.Capacity;
            stream += Planes.Count;
            Planes.Invoke((PlaneUser p) => p.GetData(header, stream));
            stream += Road_vehicles.Capacity;
            stream += Road_vehicles.Count;
            Road_vehicles.Invoke((RoadVehicleUser p) => p.GetData(header, stream));
            stream += Ships.Capacity;
            stream += Ships.Count;
            Ships.Invoke((ShipUser p) => p.GetData(header, stream));
            stream += Trains.Capacity;
            stream += Trains.Count;
            Trains.Invoke((TrainUser p) => p.GetData(header, stream));

            // Cities
            for (int i = 0; i < Scene.Cities.Count; i++)
            {
                Scene.Cities[i].User.GetData(header, stream);
            }

            // Commands
            Commands.GetData(header, stream);

            // Companies 2
            for (int i = 0; i < Companies.Count; i++)
            {
                Companies[i].GetDataLate(header, stream);
            }

            Tasks.GetData(header, stream);

            stream += Managers.Count;
            Managers.Invoke((HubManager m) => m.GetData(header, stream));
        }

        /// <summary>
        /// Reads fields in GetData's order, with version checks for fields that older saves lack.
        /// Before 0.2.20, Owner falls back to the achievements owner. Before 0.2.21, Metrics keeps
        /// its fresh state. Before 0.2.19, last_city is 0. Before 0.1.14, tasks are rebuilt with
        /// new-month tasks. Before 0.2.11, the managers stay empty.
        /// </summary>
        public void SetData(SavingHeader header, ReadingStream stream)
        {
            Seed = stream;
            cheats = stream;
            Year = stream;
            Month = stream;
            Second = stream;
            delta = stream;
            Player = stream;
            Frame = stream;
            speed_last = (PlaySpeed)(int)stream;
            real_time_delta = stream;
            if (header.Version_game >= new Version(0, 2, 20))
            {
                Owner = stream;
            }
            else
            {   // Use the achievements owner as the session owner.
                Owner = AchievementManager.GetAchievementsOwner();
            }

            if (header.Version_game >= new Version(0, 2, 21))
            {
                Metrics.SetData(stream);
            }
            Subsidies = stream;
            Inflation = stream;
            if (header.Version_game >= new Version(0, 2, 19))
            {
                last_city = stream;
            }
            else
            {
                last_city = 0;
            }

            // Companies
            Companies = new GrowArray<Company>();
            int count = stream;
            for (int i = 0; i < count; i++)
            {
                Companies.Add(new Company((ushort)i, header, stream, Scene));
            }
            // Infrastructure value is summed on a worker while vehicles and cities load. It needs
            // only Companies, which is complete at this point, and it is completed at the end of
            // SetData.
            ActionReference infrastructure = Main.Workers.tasks.Add(SetInfrastructureValue, true);
            // Each array is rebuilt from the saved capacity before its vehicles are read; the
            // vehicle objects created in the loop are not stored here.
            Planes = new SpacedArray<PlaneUser>(stream);
            count = stream;
            for (int i = 0; i < count; i++)
            {
                new PlaneUser(header, stream, Scene);
            }
            Road_vehicles = new SpacedArray<RoadVehicleUser>(stream);
            count = stream;
            for (int i = 0; i < count; i++)
            {
                new RoadVehicleUser(header, stream, Scene);
            }
            Ships = new SpacedArray<ShipUser>(stream);
            count = stream;
            for (int i = 0; i < count; i++)
            {
                new ShipUser(header, stream, Scene);
            }
            Trains = new SpacedArray<TrainUser>(stream);
            count = stream;
            for (int i = 0; i < count; i++)
            {
                new TrainUser(header, stream, Scene);
            }
            for (int i = 0; i < Scene.Cities.Count; i++)
            {
                Scene.Cities[i].User.SetData(header, stream, Scene);
            }
            // Handle connections coming through the loading.
            for (int i = 0; i < Scene.Cities.Count; i++)
            {
                // NewReach runs in a second pass, after every city's SetData has finished.
                Scene.Cities[i].User.NewReach(Scene);
            }
            Commands.SetData(header, stream, Scene);
            for (int i = 0; i < Companies.Count; i++)
            {
                Companies[i].SetDataLate(header, stream, Scene);
            }
            if (header.Version_game >= new Version(0, 1, 14))
            {
                Tasks = new GameTasks(header, stream, Scene);
            }
            else
            {
                Tasks = new GameTasks(this);
                Tasks.AddNewMonthTasks(this);
            }
            Managers = new SpacedArray<HubManager>();
            if (header.Version_game >= new Version(0, 2, 11))
            {
                int managers = stream;
                if (managers > 0)
                {
                    Managers.EnsureCapacity(managers);
                    for (int i = 0; i < managers; i++)
                    {
                        HubManager.Get(header, stream, Scene);
                    }
                }
            }
            infrastructure.Complete(() => GraphicsWrap.Flush(1, 0));
        }

        /// <summary>
        /// Throws if any vehicle in the array has no line in its company's line manager.
        /// </summary>
        private void ValidateLines<T>(SpacedArray<T> vehicle) where T : VehicleBaseUser
        {
            vehicle.Invoke((T v) =>
            {
                if (Companies[v.Company].Line_manager.GetLine(v) == null)
                {
                    throw new Exception("No Line");
                }
            });
        }

        /// <summary>
        /// Adds the value of every bought road and rail segment to its owner company; each owner
        /// must be a valid index into Companies.
        /// </summary>
        private void SetInfrastructureValue()
        {
            for (int i = 0; i < Scene.Roads.Count; i++)
            {
                if (Scene.Roads[i].bought)
                {
                    Companies[Scene.Roads[i].owner].ChangeInfrastructureValue(Scene.Roads[i].GetValue());
                }
            }
            for (int i = 0; i < Scene.Rails.Count; i++)
            {
                if (Scene.Rails[i].bought)
                {
                    Companies[Scene.Rails[i].owner].ChangeInfrastructureValue(Scene.Rails[i].GetValue());
                }
            }
        }
    }
}
