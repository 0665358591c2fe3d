/*
 * Tracks a fixed list of achievements, each unlocked by a predicate that reads the current game
 * scene and counters cached on this manager. The constructor builds the list, marks the names
 * stored in the achievements file, passes each achievement to SteamManager.CheckAchievements, then
 * saves. Update runs repeatedly: it shows queued prompts one at a time and, for a qualifying
 * session, queues UpdateAndSave on that session. The updating flag keeps at most one such action
 * pending. UpdateAndSave refreshes the cached counters before any predicate runs, then saves only
 * when some achievement's Update reports a change.
 */
using IXVIRO.GameWorld.Users;
using JALVOTRO.UI.Control;
using PriraVio.Utility;

namespace IXVIRO.GameWorld;

public class AchievementManager
{
    private Achievement[] items;
    public GrowArray<IControl> prompts;

    /// <summary>
    /// The public flags are set outside this class and cleared here only by ResetMetrics; the
    /// private counters below are rebuilt from zero on each UpdateMetrics pass, so they describe
    /// the current fleet rather than a running total.
    /// </summary>
    public bool cz_sk_rails;
    public bool london_pole_rails;
    public bool siberian;
    public bool overflow;
    public int metric_level_down;
    private int tasks;
    private int metric_profitable_planes;
    private int regional_planes;
    private int bayside;
    private int vortex;
    private int ships_in_rotterdam;
    private int ships_in_inverness;
    private int profitable_in_us;
    private int profitable_in_eu;
    private float planes_efficiency;
    /// <summary>
    /// Once world_is_connected and the trains_* flags turn true they stay true:
    /// CheckMetricsExpensive skips them. ResetMetrics clears world_is_connected, but nothing here
    /// clears the train flags.
    /// </summary>
    private bool world_is_connected;
    // EU special
    private bool trains_germany;
    private bool trains_france;
    // AS special
    private bool trains_china;
    private bool trains_japan;
        
    public int Count => items.Length;
    public Achievement this[int index] => items[index];
    public int Profitable_in_us => profitable_in_us;
    public int Profitable_in_eu => profitable_in_eu;
    public int Vortex => vortex;
    public int Bayside => bayside;
    public int Ships_in_inverness => ships_in_inverness;
    public int Ships_in_rotterdam => ships_in_rotterdam;
    public int Regional_planes => regional_planes;
    public float Planes_efficiency => planes_efficiency;
    public int Metric_profitable_planes => metric_profitable_planes;

    /// <summary>
    /// Items must exist before Load can mark them unlocked. The final Save rewrites the file from
    /// the merged state.
    /// </summary>
    public AchievementManager()
    {
        prompts = new GrowArray<IControl>(2);
        InitialiseAchievements();
        Load();
        AttachThirdParty();
        Save();
    }

    /// <summary>
    /// Only the public flags, world_is_connected and metric_level_down are cleared; the train flags
    /// and the fleet counters keep their values.
    /// </summary>
    public void ResetMetrics()
    {
        cz_sk_rails = false;
        london_pole_rails = false;
        siberian = false;
        overflow = false;
        world_is_connected = false;
        metric_level_down = 0;
    }

    public static string GetAchievementsOwner() => SteamManager.GetPlayerID().ToString();

    public void Update()
    {
        // Prompts are handled in queue order from the front. Tag -1 marks a prompt that has not
        // been shown: it is retagged -2, added to the UI, and the sound plays. On a later pass, a
        // -2 prompt that has lost its Ui or is closing is removed, and the next prompt can then
        // start.
        if (prompts.Count > 0)
            if (prompts[0].Ui == null || prompts[0].Closing)
            {
                if (prompts[0].Tag == -1)
                {
                    prompts[0].SetTag(-2);
                    JALVOTRO.Engine.GameEngine.Last.UI.AddControl(prompts[0]);
                    Data.MainData.Sound_achievement.Play(1f);
                }
                else
                    prompts.RemoveAt(0);
            }

        // Achievements are evaluated only in a loaded main GameScene outside Sandbox and None
        // modes, for a session whose owner is the Steam player, with nonzero Delta and no demo.
        // The updating flag stops a second action from being queued before the first one has run.
        if (JALVOTRO.Engine.GameEngine.Last is { Loaded: true, Scenes: > 0 } && JALVOTRO.Engine.GameEngine.Last.Main_scene is GameScene scene &&
            scene.Settings.Game_mode != GameMode.Sandbox && scene.Settings.Game_mode != GameMode.None &&
            scene.Session.Owner == GetAchievementsOwner() && scene.Session.Delta != 0 && !scene.Demo && !updating)
        {
            updating = true;
            scene.Session.AddAction(() => UpdateAndSave(scene));
        }
    }

    /// <summary>
    /// Set when UpdateAndSave is queued, cleared at its end.
    /// </summary>
    private bool updating;

    private void UpdateAndSave(GameScene scene)
    {
        // This must come first, because many predicates read the counters it recomputes.
        UpdateMetrics(scene);
            
        bool updated = false;
        // The |= operator, unlike ||, does not short-circuit, so every achievement's Update runs
        // even after one has already reported a change.
        for (int i = 0; i < items.Length; i++)
            updated |= items[i].Update(scene);
        if (updated)
            Save();
        updating = false;
    }

    /// <summary>
    /// Generates the prompt for the first achievement with this name; an unknown name does nothing.
    /// </summary>
    public void TestPrompt(string name)
    {
        for (int i = 0; i < items.Length; i++)
            if (items[i].Name == name)
            {
                items[i].GeneratePrompt();
                return;
            }
    }

    public void AttachThirdParty()
    {
        for (int i = 0; i < items.Length; i++)
            SteamManager.CheckAchievements(items[i]);
        SteamManager.StoreStats();
    }

    /// <summary>
    /// Clears each achievement on Steam, locks every local item, resets and writes the statistics,
    /// then saves the now-locked list.
    /// </summary>
    public void Reset()
    {
        for (int i = 0; i < items.Length; i++)
            SteamManager.ResetAchievement(items[i].Name);
        SteamManager.StoreStats();

        for (int i = 0; i < items.Length; i++)
            items[i].SetLocked();

        Main.Statistics.Reset();
        Main.Statistics.Save(Main.GetUserDataPath() + "statistics.dat");

        Save();
    }

    private void InitialiseAchievements()
    {
        // Array order defines the indexes used by Count and the indexer. Each predicate closes
        // over this instance, so it reads whatever UpdateMetrics stored last. For example,
        // ach_novice, ach_precise and ach_master need tasks of 10, 100 and 1000, and ach_now holds
        // once the first day of the session's year and month is not earlier than the system clock.
        items =
        [
            new Achievement("ach_novice",
                scene => tasks >= 10, hidden: false),

            new Achievement("ach_precise",
                scene => tasks >= 100, hidden: false),

            new Achievement("ach_master",
                scene => tasks >= 1000, hidden: false),

            new Achievement("ach_bridge",
                scene => scene.Session.Metrics.spent_on_bridges >= 10000000000, hidden: false),

            new Achievement("ach_worldwide",
                scene => world_is_connected, hidden: false),

            new Achievement("ach_overflow",
                scene => overflow, hidden: true),

            new Achievement("ach_sad",
                scene => metric_level_down >= 5, hidden: true),

            new Achievement("ach_celtic",
                scene => scene.Session.Metrics.uk_rails && scene.Session.Metrics.uk_road, hidden: false),

            new Achievement("ach_siberian",
                scene => siberian, false),

            new Achievement("ach_now",
                scene => new DateTime((int)scene.Session.Year, (int)scene.Session.Month, 1) >= DateTime.Now, hidden: true),

            new Achievement("ach_googles",
                scene => cz_sk_rails, hidden: true),

            new Achievement("ach_western",
                scene => london_pole_rails, hidden: true),

            new Achievement("ach_germany",
                scene => trains_germany, hidden: false),

            new Achievement("ach_france",
                scene => trains_france, hidden: false),

            new Achievement("ach_china",
                scene => trains_china, hidden: false),

            new Achievement("ach_japan",
                scene => trains_japan, hidden: false),

            new Achievement("ach_coast",
                scene => profitable_in_us >= 140, hidden: false),

            new Achievement("ach_fortune",
                scene => scene.Session.Metrics.passengers_in_china >= 1_000_000, hidden: false),

            new Achievement("ach_vortex",
                scene => vortex >= 150, hidden: false),

            new Achievement("ach_golden",
                scene => profitable_in_eu >= 162, hidden: false),

            new Achievement("ach_highland",
                scene => ships_in_inverness >= 20, hidden: false),

            new Achievement("ach_bays",
                scene => bayside >= 150, hidden: false),

            new Achievement("ach_dutch",
                scene => ships_in_rotterdam >= 100, hidden: false),

            new Achievement("ach_seas",
                scene => scene.Session.GetPlayer().Ships >= 300, hidden: false),

            new Achievement("ach_commuter",
                scene => scene.Session.Metrics.passengers_under_1000 >= 100_000, hidden: false),

            new Achievement("ach_regional",
                scene => regional_planes >= 50, hidden: false),

            new Achievement("ach_runner",
                scene => planes_efficiency >= 0.8f && scene.Session.GetPlayer().Planes >= 100, hidden: false),

            new Achievement("ach_gold",
                scene => planes_efficiency >= 0.9f && scene.Session.GetPlayer().Planes >= 200, hidden: false),

            new Achievement("ach_prophet",
                scene => metric_profitable_planes >= 125, hidden: false),

            new Achievement("ach_airline",
                scene => metric_profitable_planes >= 250, hidden: false),

            new Achievement("ach_global",
                scene => metric_profitable_planes >= 500, hidden: false),

            new Achievement("ach_world",
                scene => scene.Session.Metrics.passengers_over_8000 >= 100_000, hidden: false)
        ];
    }

    /// <summary>
    /// Returns the first match by name, or null when none matches.
    /// </summary>
    public Achievement Get(string name)
    {
        for (int i = 0; i < items.Length; i++)
            if (items[i].Name == name)
                return items[i];
        return null;
    }

    private void UpdateMetrics(GameScene scene)
    {
        Company player = scene.Session.GetPlayer();

        // metric - tasks
        tasks = Main.Statistics.GetCounter("ntasks", 0);
                
        // A plane counts as profitable when its Age is over 1 and its current month's balance is
        // positive. It counts as regional when CurrentRouteDistance is under 500.
        metric_profitable_planes = 0;
        regional_planes = 0;
        for (int i = 0; i < player.Planes; i++)
        {
            PlaneUser p = player.GetPlane(i);
            if (p.Age > 1 && p.Balance.GetCurrentMonth() > 0)
                metric_profitable_planes++;
            if (p.CurrentRouteDistance() < 500)
                regional_planes++;
        }

        // Counts ships whose vehicle company entity is named vehicle_company_bayside.
        bayside = 0;
        for (int i = 0; i < player.Ships; i++)
            if (player.GetShip(i).Entity.Company.Entity.Name == "vehicle_company_bayside")
                bayside++;

        vortex = 0;
        profitable_in_us = 0;
        profitable_in_eu = 0;
        for (int i = 0; i < player.Road_vehicles; i++)
        {
            RoadVehicleUser r = player.GetRoadVehicle(i);
            if (r.Entity.Company.Entity.Name == "vehicle_company_vortex")
                vortex++;
            // Only road vehicles with a positive balance are classed, by the country of their
            // hub's city. A US ISO code counts as US; otherwise a country Location within X
            // -14..45 and Y 20..72 counts as EU. For example, Location (10, 50) counts as EU and
            // (50, 50) counts as neither.
            if (r.Balance.GetCurrentMonth() > 0)
            {
                Country country = scene.Cities[r.Hub.City].GetCountry(scene);
                if (country.ISO3166_1 == "US")
                    profitable_in_us++;
                else if (country.Location.X >= -14 && country.Location.X <= 45 && country.Location.Y >= 20 && country.Location.Y <= 72)
                    profitable_in_eu++;
            }
        }

        ships_in_rotterdam = 0;
        // Counts ShipUser vehicles at the player's hub in Rotterdam; a missing city or hub leaves
        // the count at 0.
        City city = scene.GetCountry("NL").GetCity("Rotterdam");
        if (city != null)
        {
            Hub hub = city.User.GetHub(scene.Session.Player);
            if (hub != null)
                for (int i = 0; i < hub.Vehicles.Count; i++)
                    if (hub.Vehicles[i] is ShipUser)
                        ships_in_rotterdam++;
        }

        ships_in_inverness = 0;
        city = scene.GetCountry("GB").GetCity("Inverness");
        if (city != null)
        {
            Hub hub = city.User.GetHub(scene.Session.Player);
            if (hub != null)
                for (int i = 0; i < hub.Vehicles.Count; i++)
                    if (hub.Vehicles[i] is ShipUser)
                        ships_in_inverness++;
        }

        // Averages Efficiency/100 over planes with Age over 1. A plane with no throughput this
        // month uses last month's value instead. For example, two such planes at 80 and 100 give
        // (0.8 + 1.0) / 2 = 0.9.
        planes_efficiency = 0;
        if (player.Planes > 0)
        {
            int ptemp = 0;
            for (int i = 0; i < player.Planes; i++)
            {
                PlaneUser p = player.GetPlane(i);
                if (p.Age > 1)
                {
                    ptemp++;
                    if (p.Throughput.GetCurrentMonth() > 0)
                        planes_efficiency += player.GetPlane(i).Efficiency.GetCurrentMonth() / 100f;
                    else
                        planes_efficiency += player.GetPlane(i).Efficiency.GetLastMonth() / 100f;
                }
            }
            // When every plane is too new, ptemp stays 0 and efficiency stays 0, which avoids a
            // division by zero.
            if (ptemp > 0)
                planes_efficiency /= ptemp;
        }

        // The costly scans stop once all five flags are latched, and they never run in ships-only
        // games.
        if (!world_is_connected || !trains_germany || !trains_france || !trains_china || !trains_japan)
            if (!scene.Settings.Ships_only)
                CheckMetricsExpensive(scene);
    }

    private void CheckMetricsExpensive(GameScene scene)
    {
        if (!world_is_connected)
            CheckForWorldConnection(scene);

        // Germany and China need trains in every city; France and Japan need them only in cities
        // within 900 and 1000 of the first capital.
        if (!trains_germany)
            trains_germany = CheckRailsConnection(scene.GetCountry("DE"));
        if (!trains_france)
            trains_france = CheckRailsConnection(scene.GetCountry("FR"), 900);
        if (!trains_china)
            trains_china = CheckRailsConnection(scene.GetCountry("CN"));
        if (!trains_japan)
            trains_japan = CheckRailsConnection(scene.GetCountry("JP"), 1000);
    }

    /// <summary>
    /// Countries with fewer than 15 cities never qualify.
    /// </summary>
    private bool CheckRailsConnection(Country country, double distance)
    {
        if (country.Cities.Length < 15)
            return false;
        for (int i = 0; i < country.Cities.Length; i++)
            if (country.Capitals > 0 && !HasTrains(country.Cities[i].User) && 
                GameScene.GetDistance(country.Cities[i].User, country.GetCapital(0).User) <= distance)
                return false;
        return true;
    }

    private bool CheckRailsConnection(Country country)
    {
        if (country.Cities.Length < 15)
            return false;
        for (int i = 0; i < country.Cities.Length; i++)
            if (!HasTrains(country.Cities[i].User))
                return false;
        return true;
    }

    /// <summary>
    /// A city counts only with a bought rail, which the pattern also rejects when Rail is null, and
    /// at least one route run by a TrainUser.
    /// </summary>
    private bool HasTrains(CityUser city)
    {
        if (city.Routes.Count == 0 || city.Rail is not { bought: true })
            return false;
        for (int i = 0; i < city.Routes.Count; i++)
            if (city.Routes[i].Vehicle is TrainUser)
                return true;
        return false;
    }

    /// <summary>
    /// Needs at least 3000 cities in the scene, each with at least one route.
    /// </summary>
    private void CheckForWorldConnection(GameScene scene)
    {
        if (scene.Cities.Count < 3000)
            return;

        for (int i = 0; i < scene.Cities.Count; i++)
            if (scene.Cities[i].User.Routes.Count == 0)
                return;
        world_is_connected = true;
    }

    private string GetFilePath() => Main.GetUserDataPath() + "achievements.dat";

    /// <summary>
    /// Shares the lock on this instance with Save. A missing file or missing unlocked part leaves
    /// every item as it is. A read error stops at the bad entry, and names read before it stay
    /// marked.
    /// </summary>
    public void Load()
    {
        lock (this)
        {
            JALVOTRO.Utility.MultiPartReadingStream msr = JALVOTRO.Utility.MultiPartReadingStream.Get(GetFilePath(), "ach");
            if (msr == null)
                return;

            JALVOTRO.Utility.ReadingStream reading = msr.GetPart("unlocked");
            if (reading == null)
                return;

            // error-safe
            try
            {
                while (!reading.End)
                    MarkUnlocked((string)reading);
            }
            catch
            {
                // do nothing, some of the achievements will just stay locked after the bug
            }
        }
    }

    /// <summary>
    /// Unknown names are ignored; a name shared by several items marks each of them.
    /// </summary>
    private void MarkUnlocked(string name)
    {
        for (int i = 0; i < items.Length; i++)
            if (items[i].Name == name)
                items[i].Invalidate();
    }

    /// <summary>
    /// Writes only the names of unlocked items. A failed write is swallowed, so the old file may
    /// remain.
    /// </summary>
    public void Save()
    {
        lock (this)
        {
            JALVOTRO.Utility.MultiPartSavingStream mss = new JALVOTRO.Utility.MultiPartSavingStream();

            JALVOTRO.Utility.SavingStream unlocked = mss.Add("unlocked", true);
            for (int i = 0; i < items.Length; i++)
                if (items[i].Unlocked)
                    unlocked += items[i].Name;

            try
            {
                mss.Save(GetFilePath(), "ach");
            }
            catch
            {
                // Do nothing
            }
        }
    }

    public int Completed()
    {
        int c = 0;
        for (int i = 0; i < items.Length; i++)
            if (items[i].Unlocked)
                c++;
        return c;
    }

    /// <summary>
    /// Returns true only when every item is unlocked, and also when the list is empty.
    /// </summary>
    public bool Finished()
    {
        for (int i = 0; i < items.Length; i++)
            if (!items[i].Unlocked)
                return false;
        return true;
    }
}
