/*
 * Keeps the player's objectives: one leveled main company task plus a short list of side tasks
 * that are updated, removed when finished, and refilled when the list runs empty or a month
 * passes. Refilling runs as a queued background action that builds weighted candidate tasks from
 * the player's hubs, vehicles and countries, sorts them and keeps as many as the player's level
 * allows. Tasks removed in the last clean-up, plus any candidates already built during the same
 * search, are kept in a second list so that similar tasks are weighted down or skipped. While a
 * search is running, the update, monthly and clean-up calls return early. Save and load write and
 * read the same fields in the same order.
 */
namespace IXVIRO.GameWorld.Tasks
{
    using IXVIRO.Data;
    using IXVIRO.Data.Entities;
    using IXVIRO.GameWorld.Users;
    using static IXVIRO.Main;
    using IXVIRO.UI;
    using JALVOTRO.Utility;
    using PriraVio.Utility;
    using System;
    public class GameTasks
    {
        /// <summary>
        /// Leveled main objective. The constructor only creates it when the session has companies,
        /// and Update advances it one level at a time up to level 10.
        /// </summary>
        CompanyTask main_task;
        public CompanyTask Main_task
        { get { return main_task; } private set { main_task = value; } }
        /// <summary>
        /// Streak of removed side tasks that reached full progress. ClearTasks resets it to zero
        /// when a task finishes short of full progress, and unlock-country and city-timer tasks do
        /// not affect it.
        /// </summary>
        int completed_without_fail;
        public int Completed_without_fail
        { get { return completed_without_fail; } private set { completed_without_fail = value; } }
        /// <summary>
        /// Active side tasks. Null entries are dropped during Update.
        /// </summary>
        GrowArray<ITask> tasks;
        /// <summary>
        /// Tasks removed by the last ClearTasks, plus level-up presets and candidates appended
        /// during a search. The generators scan it to lower the weight of similar candidates or
        /// skip them.
        /// </summary>
        GrowArray<ITask> last;
        /// <summary>
        /// Set while the background search is queued or running, so that Update, NextMonth and
        /// ClearTasks leave both lists alone until it finishes.
        /// </summary>
        bool searching;

        public bool Searching
        { get { return searching; } }
        public int Count
        { get { return tasks.Count; } }
        public ITask this[int index]
        { get { return tasks[index]; } }

        /// <summary>
        /// New-game path: creates empty lists and, if any company exists, a level 1 main task.
        /// </summary>
        public GameTasks(Session session)
        {
            tasks = new GrowArray<ITask>(8);
            last = new GrowArray<ITask>(8);
            if (session.Companies.Count > 0)
                Main_task = new CompanyTask(1, session);
        }
        /// <summary>
        /// Load path: SetData creates both lists and reads the main task, the side tasks and the
        /// streak from the stream.
        /// </summary>
        public GameTasks(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            SetData(header, stream, scene);
        }
        /// <summary>
        /// Hands the vehicle to the first UpgradeTask in the list and stops there, so at most one
        /// task records it. If no upgrade task is active, nothing happens.
        /// </summary>
        public void AddUpgraded(VehicleBaseUser vehicle)
        {
            for (int a = 0; a < tasks.Count; a++)
                if (tasks[a] is UpgradeTask task)
                {
                    task.upgraded_vehicles.Add(vehicle);
                    return;
                }
        }
        public void AddCityTimerTask(CityUser city, Session session)
        {
            tasks.Add(new CityTimerTask(city, session));
        }
        /// <summary>
        /// Skipped during a background search or a command replay. Each time the main task finishes
        /// below level 10, it is replaced by the next level and a subsidy command of minus twice
        /// the default subsidy change is queued for the player. Null side tasks are removed in
        /// place, and the a-- re-checks the entry that shifts into the freed slot. Finished tasks
        /// are then cleared, and an empty list starts a new search.
        /// </summary>
        public void Update(Session session)
        {
            if (searching || session.Commands.Replay != null)
                return;
            if (Main_task.Finished(session) && Main_task.Level < 10)
            {
                Main_task = new CompanyTask(main_task.Level + 1, session);
                session.Commands.Add(new Commands.CommandSubsidies(session.Player, -Data.MainData.Defaults.Subsidy_change * 2));
            }
            Main_task.Update(session);
            for (int a = 0; a < tasks.Count; a++)
            {
                if (tasks[a] != null)
                    tasks[a].Update(session);
                else
                {
                    tasks.RemoveAt(a);
                    a--;
                }
            }
            ClearTasks(session);
            if (tasks.Count == 0)
                SearchForNewMonthTasks(session);
        }
        /// <summary>
        /// Monthly tick: forwards NextMonth to the main task and to every side task, removes the
        /// finished ones and starts a search. The search adds nothing while any side task remains,
        /// because AddNewMonthTasks returns early.
        /// </summary>
        public void NextMonth(Session session)
        {
            if (searching || session.Commands.Replay != null)
                return;
            Main_task.NextMonth(session);
            for (int a = 0; a < tasks.Count; a++)
                tasks[a].NextMonth(session);
            ClearTasks(session);
            SearchForNewMonthTasks(session);
        }
        /// <summary>
        /// Discover mode only. Once all countries but one are unlocked, the first UnlockCountryTask
        /// found is finished and no new one is made. Otherwise an UnlockCountryTask is added unless
        /// one is already in the list.
        /// </summary>
        public void EnsureDiscoverTask(Session session)
        {
            if (session.Scene.Settings.Game_mode != GameMode.Discover)
                return;
            if (UnlockCountryTask.GetUnlockedCountries(session.Scene) >= session.Scene.Countries.Length - 1)
            {
                for (int a = 0; a < tasks.Count; a++)
                    if (tasks[a] is UnlockCountryTask clean)
                    {
                        clean.Finish();
                        return;
                    }
                return;
            }
            for (int a = 0; a < tasks.Count; a++)
                if (tasks[a] is UnlockCountryTask)
                    return;
            UnlockCountryTask task = new UnlockCountryTask(session);
            tasks.Add(task);
        }
        public void ClearTasks(Session session)
        {
            ClearTasks(session, false);
        }
        /// <summary>
        /// Walks the list backwards so that RemoveAt does not shift entries that are still to be
        /// visited. With force set, every task is removed and the streak is left alone. Removed
        /// tasks go into the freshly cleared last list for the next search. Afterwards
        /// EnsureDiscoverTask may add back an unlock-country task.
        /// </summary>
        public void ClearTasks(Session session, bool force)
        {
            if (searching)
                return;
            last.Clear();
            for (int a = tasks.Count - 1; a >= 0; a--)
                if (force || tasks[a].Finished(session))
                {
                    // Unlock-country and city-timer tasks are left out of the streak. Others
                    // extend it at progress 1 or above and reset it to zero below that.
                    if (!force && tasks[a] is not UnlockCountryTask and not CityTimerTask)
                        if (tasks[a].Progress >= 1)
                            Completed_without_fail++;
                        else
                            Completed_without_fail = 0;
                    ITask removed = tasks[a];
                    tasks.RemoveAt(a);
                    last.Add(removed);
                }
            EnsureDiscoverTask(session);
        }
        /// <summary>
        /// Sets the flag before queueing, so the early returns already hold while the action waits.
        /// A LevelupCityTask is added to last for each level-up notification preset, which makes
        /// GetLevelUpTasks skip those cities in this search. The action is then handed to the
        /// background workers.
        /// </summary>
        void SearchForNewMonthTasks(Session session)
        {
            searching = true;
            for (int a = 0; a < NotificationPresets.Level_up.Count; a++)
                last.Add(new LevelupCityTask(NotificationPresets.Level_up[a], session));
            Workers.background_tasks.Add(new System.Action(() => { DoSearchForNewMonthTasks(session); }),true);
        }
        /// <summary>
        /// Runs on the background worker while holding the lock on this instance, then clears the
        /// flag so that updates resume.
        /// </summary>
        void DoSearchForNewMonthTasks(Session session)
        {
            lock (this)
                AddNewMonthTasks(session);
            searching = false;
        }
        /// <summary>
        /// Does nothing without companies or while any side task is active. Outside Discover mode,
        /// a player is guided in fixed steps: no hub gives FirstHubTask, no vehicle gives
        /// FirstRouteTask, fewer than 4 vehicles give FootholdTask. Only after that are candidates
        /// generated. Discover mode skips these steps and makes sure the unlock-country task exists
        /// first.
        /// </summary>
        public void AddNewMonthTasks(Session session)
        {
            if (session.Companies.Count == 0 || tasks.Count != 0)
                return;
            Company company = session.GetPlayer();
            if (session.Scene.Settings.Game_mode == GameMode.Discover)
            {
                EnsureDiscoverTask(session);
                FindNewMonthTasks(session);
                return;
            }
            if (company.Hubs == 0)
            {
                tasks.Add(new FirstHubTask(session));
                return;
            }
            if (company.Vehicles == 0)
            {
                tasks.Add(new FirstRouteTask(session));
                return;
            }
            if (company.Vehicles < 4)
            {
                tasks.Add(new FootholdTask(session));
                return;
            }
            FindNewMonthTasks(session);
        }
        /// <summary>
        /// Pairs a candidate task with the weight used to rank it. Weights of 1000000 place the
        /// multi-stop and vehicle-profit candidates well above the randomized ones.
        /// </summary>
        struct Potential
        {
            public ITask Task { get; private set; }
            public float Weight { get; private set; }
            public Potential(ITask task, float weight)
            {
                Task = task;
                Weight = weight;
            }
        }
        /// <summary>
        /// Free slots equal the level-based limit minus the active tasks, so an unlock-country task
        /// added just before this reduces them. The random source is seeded from the month through
        /// session.GetSeed.
        /// </summary>
        void FindNewMonthTasks(Session session)
        {
            Company player = session.GetPlayer();
            GrowArray<Potential> items = new GrowArray<Potential>(8);
            int max = GetMaxTasks(session) - tasks.Count;
            if (max <= 0)
                return;
            CHash16Bit random = new CHash16Bit(session.GetSeed(session.Month.ToString(), 32000));
            // Below 14400 in session.Second, the full generator set runs. Extra categories open at
            // main task level 2 and 3, or when at most one candidate exists so far. Otherwise only
            // level-up, connect, new-hub and multi-city candidates are built.
            if (session.Second < 14400)
            {
                GetProfitProblems(items, player, session);
                GetConnectCitiesTasks(items, player, session, random);
                if (main_task.Level > 1 || items.Count <= 1)
                {
                    GetNewCountryTasks(items, player, session, random);
                    GetNewHubTasks(items, player, session, random);
                    GetLevelUpTasks(items, player, session, random);
                    GetMultiStopTask(items, player, session, random);
                    GetCityMultiTasks(items, player, session, random);
                }
                if (main_task.Level > 2 || items.Count <= 1)
                {
                    GetUpgradeTasks(items, player, session, random);
                    GetConnectCountryTasks(items, player, session, random);
                    GetIndirectTrafficTasks(items, player, session, random);
                }
            }
            else
            {
                GetLevelUpTasks(items, player, session, random);
                GetConnectCitiesTasks(items, player, session, random);
                GetNewHubTasks(items, player, session, random);
                GetCityMultiTasks(items, player, session, random);
            }
            // Candidates are ordered by the Weight comparator, and the loop takes the first max of
            // them.
            items.Sort((a, b) => { return a.Weight > b.Weight; });
            bool hidden_quota = false;
            // When a draw above 0.9 hits, at most one level-up candidate is swapped for a
            // PassengerQuotaTask on the same city. The swap still uses one slot, because a counts
            // it.
            for (int a = 0; a < items.Count && a < max; a++)
            {
                if (!hidden_quota && items[a].Task is LevelupCityTask levelup && random.NextFloat() > 0.9f)
                {
                    tasks.Add(new PassengerQuotaTask(levelup.City, session));
                    hidden_quota = true;
                    continue;
                }
                tasks.Add(items[a].Task);
            }
        }
        int GetMaxTasks(Session session)
        {
            return GetMaxTasks(session.GetPlayer());
        }
        /// <summary>
        /// Maps the company level to the number of side tasks: 1 at level 1 or below, 2 at level 2,
        /// 3 at levels 3 to 5, 4 at levels 6 to 8 and 5 above 8.
        /// </summary>
        public static int GetMaxTasks(Company company)
        {
            int level = CompanyTask.GetLevel(company, true);
            if (level > 8)
                return 5;
            if (level > 5)
                return 4;
            if (level > 2)
                return 3;
            if (level > 1)
                return 2;
            return 1;
        }
        /// <summary>
        /// For each hub city, the weight is last month's fulfilment × (level + 1) × a draw in
        /// 0.8–1.3. For example, 0.8 fulfilment, level 2 and a draw of 1.0 give 2.4. Only
        /// fulfilment above 0.5 yields a candidate.
        /// </summary>
        void GetLevelUpTasks(GrowArray<Potential> items, Company player, Session session, CHash16Bit random)
        {
            for (int a = 0; a < player.Hubs; a++)
            {
                CityUser city = session.Scene.Cities[player.GetHub(a).City].User;
                float fullfilment = city.GetFullfilmentLastMonth();
                float weight = fullfilment * (city.Level + 1) * random.NextFloat(0.8f, 1.3f);
                // decay weight for already asigned similiar tasks;
                for (int b = 0; b < last.Count; b++)
                    if (last[b] is LevelupCityTask task)
                    {
                        weight *= 0.9f;
                        if (task.City == city)
                            /* has been finished succesfuly this or last month, so it doen't need to levelup */
                        {
                            fullfilment = 0;
                            break;
                        }
                        if (task.Level == city.Level + 1)
                            /* can't level up twice in one month, so two tasks level up same level is pointless */
                            weight *= 0.9f;
                    }
                if (fullfilment > 0.5f)
                    items.Add(new Potential(new LevelupCityTask(city, session), weight));
            }
        }
        void GetConnectCitiesTasks(GrowArray<Potential> items, Company player, Session session, CHash16Bit random)
        {
            for (int a = 0; a < player.Hubs; a++)
                GetConnectCitiesTasks(session.Scene.Cities[player.GetHub(a).City].User, items, player, session, random);
        }
        /// <summary>
        /// Suggests connections from a hub city to destinations with demand that nobody serves.
        /// Each new candidate is appended to last, so a later hub that sees the same pair in either
        /// direction gets weight 0 and drops it, and other pairs lose 10% per entry.
        /// </summary>
        void GetConnectCitiesTasks(CityUser from, GrowArray<Potential> items, Company player, Session session, CHash16Bit random)
        {
            for (int a = 0; a < from.Destinations.Items.Count; a++)
            {
                CityDestination destination = from.Destinations.Items[a];
                float weight = random.NextFloat(0.8f, 1.1f);
                for (int b = 0; b < last.Count; b++)
                    if (last[b] is ConnectCitiesTask task)
                    {
                        weight *= 0.9f;
                        if ((task.From == from && task.To == destination.Destination.User)
                          || (task.To == from && task.From == destination.Destination.User))
                        {
                            weight = 0;
                            break;
                        }
                    }
                // Qualifies only if the city has no direct connection to the destination, no
                // coverage (Percent 0) and a demand level above 1.
                if (weight > 0
                  && !from.Connections_hash.Contains(destination.Destination)
                  && destination.Percent == 0
                  && destination.Level > 1)
                {
                    CityDestination dest2 =
                        destination.Destination.User.Destinations.Items.Get(a => a.Destination.User == from);
                    // add the return demand if it can make profit on both ways
                    if (dest2 != null)
                        weight *= destination.Level * destination.Demand_price / 100 + dest2.Level * dest2.Demand_price / 100;
                    else
                        weight *= destination.Level * destination.Demand_price / 100;
                    items.Add(new Potential(new ConnectCitiesTask(from, destination.Destination.User, session), weight));
                    last.Add(items.Last.Task);
                }
            }
            // Second pass: cities interested in this one but missing from its destination list,
            // with a return demand of at least level 1. These tasks run from the interested city
            // toward the hub.
            for (int a = 0; a < from.Cities_interest.Count; a++)
            {
                City _to = from.Cities_interest[a].City;
                if (!from.Destinations.Items.Contains(_ => _.Destination == _to))
                {
                    CityDestination back = _to.User.Destinations.Items.Get(a => a.Destination.User == from);
                    if (back != null)
                    {
                        float weight = random.NextFloat(0.8f, 1.1f);
                        for (int b = 0; b < last.Count; b++)
                            if (last[b] is ConnectCitiesTask task)
                            {
                                weight *= 0.9f;
                                if ((task.From == from && task.To == _to.User)
                                  || (task.To == from && task.From == _to.User))
                                {
                                    weight = 0;
                                    break;
                                }
                            }
                        if (weight > 0
                          && !from.Connections_hash.Contains(_to)
                          && back.Percent == 0
                          && back.Level >= 1)
                        {
                            weight *= back.Level * back.Demand_price / 100;
                            items.Add(new Potential(new ConnectCitiesTask(_to.User, from, session), weight));
                            last.Add(items.Last.Task);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Offered only when the session has no multi-stop route and none was just removed. Its
        /// large weight makes it outrank the randomized candidates.
        /// </summary>
        void GetMultiStopTask(GrowArray<Potential> items, Company player, Session session, CHash16Bit random)
        {
            if (MultiStopTask.HasMultStop(session))
                return;
            for (int a = 0; a < last.Count; a++)
                if (last[a] is MultiStopTask)
                    return;
            items.Add(new Potential(new MultiStopTask(session), 1000000));
        }

        /// <summary>
        /// Skipped if a multi-city task was just removed. Each hub may add one candidate, and
        /// LeaveTheBest keeps only the heaviest of them.
        /// </summary>
        void GetCityMultiTasks(GrowArray<Potential> items, Company player, Session session, CHash16Bit random)
        {
            int count = items.Count;
            for (int a = 0; a < last.Count; a++)
                if (last[a] is ConnectCityMultiTask)
                    return;
            for (int a = 0; a < player.Hubs; a++)
                GetCityMultiTasks(session.Scene.Cities[player.GetHub(a).City].User, items, player, session, random);
            LeaveTheBest(items, count);
        }
        /// <summary>
        /// The target is capped at the main task level above the current connections, and the gap
        /// must be at least max(level / 2, 3). At level 8 with 12 interested and 3 connected, the
        /// gap of 9 passes the minimum of 4 and the target is cut to 11. The weight is a draw in
        /// 0.8–2 times that target.
        /// </summary>
        void GetCityMultiTasks(CityUser from, GrowArray<Potential> items, Company player, Session session, CHash16Bit random)
        {
            int connected = from.CalculateConnections();
            int interested = from.Destinations.Items.Count + from.Cities_interest.Count;
            int min = System.Math.Max(main_task.Level / 2, 3);
            if (interested - connected < min)
                return;
            if (interested - connected > main_task.Level)
                interested = main_task.Level + connected;
            items.Add(new Potential(new ConnectCityMultiTask(from, interested, session), random.NextFloat(0.8f, 2f) * interested));
        }
        /// <summary>
        /// Not offered in Discover mode or right after a countries task was removed. A country
        /// counts when one of the player's hubs is its first city. AddSingle keeps each country
        /// once, and every unconnected pair becomes a candidate weighted by a draw in 2–5 times the
        /// sum of the two first-city levels.
        /// </summary>
        void GetNewCountryTasks(GrowArray<Potential> items, Company player, Session session, CHash16Bit random)
        {
            if (session.Scene.Settings.Game_mode == GameMode.Discover)
                return;
            for (int a = 0; a < last.Count; a++)
                if (last[a] is ConnectCountriesTask)
                    return;
            int count = items.Count;
            GrowArray<Country> unconected = new GrowArray<Country>(8);
            for (int a = 0; a < player.Hubs; a++)
            {
                CityUser hub = session.Scene.Cities[player.GetHub(a).City].User;
                Country country = hub.City.GetCountry(session.Scene);
                if (country.GetFirstCity() == hub)
                    unconected.AddSingle(country);
            }
            for (int a = 0; a < unconected.Count; a++)
                for (int b = a + 1; b < unconected.Count; b++)
                    if (!unconected[a].ConnectedTo(unconected[b]))
                    {
                        float weight = random.NextFloat(2, 5f) * (unconected[a].GetFirstCity().Level + unconected[b].GetFirstCity().Level);
                        items.Add(new Potential(new ConnectCountriesTask(unconected[a], unconected[b], session), weight));
                    }
            LeaveTheBest(items, count);
        }
        /// <summary>
        /// Requires wealth plus half of a positive last-month balance to cover twice the
        /// price-adjusted hub price. Only the best hub candidate across all hubs survives.
        /// </summary>
        void GetNewHubTasks(GrowArray<Potential> items, Company player, Session session, CHash16Bit random)
        {
            if (session.Scene.Settings.Game_mode == GameMode.Discover)
                return;
            if (player.Wealth + System.Math.Max(player.GetLastMonthBalance() * 0.5m, 0) < Data.MainData.Defaults.Hub_price * session.GetPriceAdjust() * 2)
                return;
            int count = items.Count;
            for (int a = 0; a < player.Hubs; a++)
                GetNewHubTasks(session.Scene.Cities[player.GetHub(a).City].User, items, player, session, random);
            LeaveTheBest(items, count);
        }
        /// <summary>
        /// Cities reached through destinations and through interest are screened the same way.
        /// Candidates are cities without hubs where the player can build, with unmet demand, that
        /// are flagged important. Any earlier NewHubTask for the same city removes the candidate.
        /// Appending to last stops other hubs from proposing the city again in this search.
        /// </summary>
        void GetNewHubTasks(CityUser from, GrowArray<Potential> items, Company player, Session session, CHash16Bit random)
        {
            for (int a = 0; a < from.Destinations.Items.Count; a++)
            {
                CityUser other = from.Destinations.Items[a].Destination.User;
                if (other.Hubs.Count > 0 || !other.CanBuildHub(player) || AllDestinationsConnected(other) || other.Important == false)
                    continue;
                float weight = random.NextFloat(0.4f, 1.2f);
                for (int b = 0; b < last.Count; b++)
                    if (last[b] is NewHubTask task)
                    {
                        weight *= 0.9f;
                        if (task.City == other)
                        {
                            weight = 0;
                            break;
                        }
                    }
                if (weight <= 0)
                    continue;
                items.Add(new Potential(new NewHubTask(other, session), weight * GetHubWeight(other)));
                last.Add(items.Last.Task);
            }
            for (int a = 0; a < from.Cities_interest.Count; a++)
            {
                CityUser other = from.Cities_interest[a];
                if (other.Hubs.Count > 0 || !other.CanBuildHub(player) || AllDestinationsConnected(other) || other.Important == false)
                    continue;
                float weight = random.NextFloat(0.4f, 1.2f);
                for (int b = 0; b < last.Count; b++)
                    if (last[b] is NewHubTask task)
                    {
                        weight *= 0.9f;
                        if (task.City == other)
                        {
                            weight = 0;
                            break;
                        }
                    }
                if (weight <= 0)
                    continue;
                items.Add(new Potential(new NewHubTask(other, session), weight * GetHubWeight(other)));
                last.Add(items.Last.Task);
            }
        }
        /// <summary>
        /// True when each destination with zero coverage can be reached either directly or through
        /// one connected city, per CityConnectsTo. A city with no destinations counts as fully
        /// connected.
        /// </summary>
        bool AllDestinationsConnected(CityUser city)
        {
            for (int a = 0; a < city.Destinations.Items.Count; a++)
                if (city.Destinations.Items[a].Percent == 0 && !CityConnectsTo(city, city.Destinations.Items[a].Destination.User))
                    return false;
            return true;
        }
        bool CityConnectsTo(CityUser from, CityUser to)
        {
            if (from.Connections_hash.Contains(to.City))
                return true;
            for (int a = 0; a < from.Connections.Count; a++)
                if (from.Connections[a].User.Connections_hash.Contains(to.City))
                    return true;
            return false;
        }
        /// <summary>
        /// Sums (1 − Percent) × demand price over destinations, plus (1 − Percent) for each
        /// interested city that has a return demand, and doubles the total for important cities.
        /// For example, destinations of (0, 100) and (0.5, 200) give 200, one uncovered return adds
        /// 1, and importance makes 402.
        /// </summary>
        float GetHubWeight(CityUser city)
        {
            float result = 0;
            for (int a = 0; a < city.Destinations.Items.Count; a++)
                result += (1 - (float)city.Destinations.Items[a].Percent) * city.Destinations.Items[a].Demand_price;
            for (int a = 0; a < city.Cities_interest.Count; a++)
            {
                CityDestination back = city.Cities_interest[a].Destinations.Items.Get(_ => _.Destination.User == city);
                if (back != null)
                    result += 1 - (float)back.Percent;
            }
            if (city.Important)
                return result *= 2;
            return result;
        }
        /// <summary>
        /// Bundles every vehicle of every type whose balance was negative in both of the last two
        /// months into a single task. It is skipped in Discover mode or right after a profit task
        /// was removed.
        /// </summary>
        void GetProfitProblems(GrowArray<Potential> items, Company player, Session session)
        {
            if (session.Scene.Settings.Game_mode == GameMode.Discover)
                return;
            for (int a = 0; a < last.Count; a++)
                if (last[a] is VehicleProfitTask)
                    return;
            GrowArray<VehicleBaseUser> problematic = new GrowArray<VehicleBaseUser>(8);
            for (int a = 0; a < player.Road_vehicles; a++)
                if (Problematic(player.GetRoadVehicle(a)))
                    problematic.Add(player.GetRoadVehicle(a));
            for (int a = 0; a < player.Trains; a++)
                if (Problematic(player.GetTrain(a)))
                    problematic.Add(player.GetTrain(a));
            for (int a = 0; a < player.Planes; a++)
                if (Problematic(player.GetPlane(a)))
                    problematic.Add(player.GetPlane(a));
            for (int a = 0; a < player.Ships; a++)
                if (Problematic(player.GetShip(a)))
                    problematic.Add(player.GetShip(a));
            if (problematic.Count > 0)
                items.Add(new Potential(new VehicleProfitTask(problematic.ToArray(), session), 1000000));
        }
        bool Problematic(VehicleBaseUser vehicle)
        {
            return vehicle.Balance.GetLastMonth() < 0 && vehicle.Balance.GetLastLastMonth() < 0;
        }
        /// <summary>
        /// Only hubs above level 3 are searched.
        /// </summary>
        void GetIndirectTrafficTasks(GrowArray<Potential> items, Company player, Session session, CHash16Bit random)
        {
            int count = items.Count;
            for (int a = 0; a < player.Hubs; a++)
            {
                CityUser city = session.Scene.Cities[player.GetHub(a).City].User;
                if (city.Level > 3)
                    GetIndirectTrafficTasks(city, items, player, session, random);
            }
            if (count <= 5)
                return;
            LeaveTheBest(items, count);
        }
        /// <summary>
        /// The base weight is 2, multiplied by 1.5 for each indirect route of the city that starts
        /// or ends at the destination, then by the demand level and a draw in 0.8–1.5. Two such
        /// routes, level 4 and a draw of 1 give 2 × 2.25 × 4 = 18. Only destinations with coverage
        /// of at most 0.2 and a level of at least 3 qualify.
        /// </summary>
        void GetIndirectTrafficTasks(CityUser city, GrowArray<Potential> items, Company player, Session session, CHash16Bit random)
        {
            for (int a = 0; a < city.Destinations.Items.Count; a++)
            {
                CityDestination destination = city.Destinations.Items[a];
                if (destination.Percent <= 0.2m && destination.Level >= 3)
                {
                    float weight = 2;
                    for (int b = 0; b < city.Indirect.Count; b++)
                        if (city.Indirect[b].Destination == destination.Destination || city.Indirect[b].Start == destination.Destination)
                            weight *= 1.5f;
                    weight *= destination.Level * random.NextFloat(0.8f, 1.5f);
                    items.Add(new Potential(new IndirectTask(city, destination.Destination.User, session), weight));
                }
            }
        }
        /// <summary>
        /// Collects the countries of the player's hubs that have more than 3 cities.
        /// Connect-country candidates are built only while subsidies are below 50, and
        /// level-country candidates are built regardless. Each group is reduced to its single best
        /// entry.
        /// </summary>
        void GetConnectCountryTasks(GrowArray<Potential> items, Company player, Session session, CHash16Bit random)
        {
            GrowArray<Country> countries = new GrowArray<Country>(8);
            int count = items.Count;
            for (int a = 0; a < player.Hubs; a++)
            {
                Country c = session.Scene.Cities[player.GetHub(a).City].GetCountry(session.Scene);
                if (c.Cities.Length > 3)
                    countries.Add(c);
            }
            if (session.Subsidies < 50)
            {
                for (int a = 0; a < countries.Count; a++)
                    GetConnectCountryTasks(countries[a], items, player, session, random);
                LeaveTheBest(items, count);
            }
            count = items.Count;
            for (int a = 0; a < countries.Count; a++)
                GetLevelCountryTasks(countries[a], items, player, session, random);
            LeaveTheBest(items, count);
        }
        /// <summary>
        /// A city counts as connected when ConnectsToCountry holds. The others count as free and
        /// add 2 × level to the weight. A candidate needs more than 3 free cities, fewer than 5 +
        /// level / 3 (4 to 6 at main level 6), and more than 2 connected cities.
        /// </summary>
        void GetConnectCountryTasks(Country country, GrowArray<Potential> items, Company player, Session session, CHash16Bit random)
        {
            int free = 0;
            int count = 0;
            float weight = 0;
            for (int a = 0; a < country.Cities.Length; a++)
            {
                CityUser city = country.Cities[a].User;
                if (ConnectsToCountry(city))
                    count++;
                else
                {
                    free++;
                    weight += city.Level * 2;
                }
            }
            if (free > 3
              && free < 5 + main_task.Level / 3
              && count > 2)
                items.Add(new Potential(new ConnectCountryTask(country, session), weight * random.NextFloat(1, 2)));
        }
        /// <summary>
        /// A city of level 0 or below never counts. Otherwise it needs a destination in its own
        /// country that is either partly covered or directly connected.
        /// </summary>
        bool ConnectsToCountry(CityUser city)
        {
            if (city.Level <= 0)
                return false;
            for (int a = 0; a < city.Destinations.Items.Count; a++)
                if (city.Destinations.Items[a].Destination.Country_id == city.City.Country_id)
                    if (city.Destinations.Items[a].Percent > 0
                      || city.Connections_hash.Contains(city.Destinations.Items[a].Destination))
                        return true;
            return false;
        }
        /// <summary>
        /// Finds the lowest city level in the country and how many cities share it. That number
        /// must be between 2 and 3 + level / 3, and money must cover the hub price times count / 2
        /// in integer division. The task asks for level + 1, weighted by (level + 1) × count × a
        /// draw in 1–2.
        /// </summary>
        void GetLevelCountryTasks(Country country, GrowArray<Potential> items, Company player, Session session, CHash16Bit random)
        {
            int level = int.MaxValue;
            int count = 0;
            for (int a = 0; a < country.Cities.Length; a++)
            {
                if (country.Cities[a].User.Level < level)
                {
                    level = country.Cities[a].User.Level;
                    count = 1;
                }
                else if (country.Cities[a].User.Level == level)
                    count++;
            }
            if (count <= 1 || count > 3 + main_task.Level / 3)
                return;
            if (player.Wealth + System.Math.Max(player.GetLastMonthBalance(), 0) < Data.MainData.Defaults.Hub_price * session.GetPriceAdjust() * (count / 2))
                return;
            float weight = (level + 1) * count * random.NextFloat(1, 2);
            items.Add(new Potential(new LevelCountryTask(country, level + 1, session), weight));
        }
        /// <summary>
        /// Efficient vehicles (at least 90 last month) are gathered one vehicle type at a time. The
        /// inner overload groups and clears the list after each type, so models of different types
        /// never mix.
        /// </summary>
        void GetUpgradeTasks(GrowArray<Potential> items, Company player, Session session, CHash16Bit random)
        {
            if (session.Scene.Settings.Game_mode == GameMode.Discover)
                return;
            for (int a = 0; a < last.Count; a++)
                if (last[a] is UpgradeTask)
                    return;
            int count = items.Count;
            GrowArray<VehicleBaseUser> sorted = new GrowArray<VehicleBaseUser>(8);
            for (int a = 0; a < player.Road_vehicles; a++)
            {
                RoadVehicleUser vehicle = player.GetRoadVehicle(a);
                if (vehicle.Efficiency.GetLastMonth() >= 90)
                    sorted.Add(vehicle);
            }
            GetUpgradeTasks(sorted, items, player, session, random);
            for (int a = 0; a < player.Trains; a++)
            {
                TrainUser vehicle = player.GetTrain(a);
                if (vehicle.Efficiency.GetLastMonth() >= 90)
                    sorted.Add(vehicle);
            }
            GetUpgradeTasks(sorted, items, player, session, random);
            for (int a = 0; a < player.Planes; a++)
            {
                PlaneUser vehicle = player.GetPlane(a);
                if (vehicle.Efficiency.GetLastMonth() >= 90)
                    sorted.Add(vehicle);
            }
            GetUpgradeTasks(sorted, items, player, session, random);
            for (int a = 0; a < player.Ships; a++)
            {
                ShipUser vehicle = player.GetShip(a);
                if (vehicle.Efficiency.GetLastMonth() >= 90)
                    sorted.Add(vehicle);
            }
            GetUpgradeTasks(sorted, items, player, session, random);
            LeaveTheBest(items, count);
        }
        /// <summary>
        /// The local last is a run-start index, not the field. For IDs [4,4,4,7], the change at
        /// index 3 closes a run of 3, which qualifies because runs need more than 2 vehicles, and
        /// the end closes a run of 1, which does not. A qualifying run also needs an upgrade model,
        /// at least two distinct routes, and a total price below wealth plus half of a positive
        /// last-month balance.
        /// </summary>
        void GetUpgradeTasks(GrowArray<VehicleBaseUser> vehicles, GrowArray<Potential> items, Company player, Session session, CHash16Bit random)
        {
            // Sorting by model ID makes equal models adjacent, so runs can be found by scanning. A
            // run is closed when the next ID differs or the list ends.
            vehicles.Sort((a, b) => a.Entity_base.ID < b.Entity_base.ID);
            int first = 1;
            int last = 0;
            for (; first <= vehicles.Count; first++)
            {
                if (first == vehicles.Count || vehicles[first].Entity_base.ID != vehicles[last].Entity_base.ID)
                {
                    int count = first - last;
                    if (count > 2)
                    {
                        VehicleBaseEntity upgrade = GetUpgrade(vehicles[last], player);
                        if (upgrade != null)
                        {
                            long price = upgrade.GetPrice(session.Scene, player, vehicles[last].Route.Instructions.Cities[0]);
                            VehicleBaseUser[] upgradeVehicles = GetUpgradeVehicles(vehicles.ToArray(last, count), player, upgrade, session.Scene);
                            if (upgradeVehicles.Length > 1 && price * upgradeVehicles.Length < player.Wealth + System.Math.Max(player.GetLastMonthBalance() / 2, 0))
                            {
                                // Weight is the upgrade tier times the number of vehicles chosen.
                                float weight = upgrade.Tier * upgradeVehicles.Length;
                                items.Add(new Potential(new UpgradeTask(upgradeVehicles, upgrade, session), weight));
                            }
                        }
                    }
                    last = first;
                }
            }
            vehicles.Clear();
        }
        /// <summary>
        /// The limit is half of the player's inventory of the upgrade model, capped at the run size
        /// and at least 1. Vehicles are ordered by last-month efficiency, and only the first
        /// vehicle on each distinct route is taken.
        /// </summary>
        static VehicleBaseUser[] GetUpgradeVehicles(VehicleBaseUser[] vehicles, Company player, VehicleBaseEntity upgrade, GameScene scene)
        {
            GrowArray<VehicleBaseUser> source = new GrowArray<VehicleBaseUser>(vehicles);
            GrowArray<VehicleBaseUser> result = new GrowArray<VehicleBaseUser>(8);
            int max = System.Math.Max(System.Math.Min(source.Count, player.GetInventory(upgrade, null, scene) / 2), 1);
            source.Sort((a, b) =>
            {
                return
                  a.Efficiency.GetLastMonth() > b.Efficiency.GetLastMonth();
            });
            for (int a = 0; a < source.Count && result.Count < max; a++)
            {
                VehicleBaseUser vehicle = source[a];
                if (!Contains(result, vehicle))
                    result.Add(vehicle);
            }
            return result.ToArray();
        }
        /// <summary>
        /// Reports whether a chosen vehicle has the same sequence of route cities. Despite its
        /// name, diff stays true only while every city matches.
        /// </summary>
        static bool Contains(GrowArray<VehicleBaseUser> current, VehicleBaseUser vehicle)
        {
            for (int a = 0; a < current.Count; a++)
            {
                if (vehicle.Route.Instructions.Cities.Length == current[a].Route.Instructions.Cities.Length)
                {
                    bool diff = true;
                    for (int b = 0; b < vehicle.Route.Instructions.Cities.Length; b++)
                        diff &= vehicle.Route.Instructions.Cities[b] == current[a].Route.Instructions.Cities[b];
                    if (diff)
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the first model from the same manufacturer with the same type name, one tier
        /// higher, that the player can buy at the vehicle's hub longitude. Returns null when none
        /// exists.
        /// </summary>
        VehicleBaseEntity GetUpgrade(VehicleBaseUser vehicle, Company player)
        {
            VehicleBaseEntity entity = vehicle.Entity_base;
            VehicleCompanyEntity company = entity.Company.Entity;
            for (int a = 0; a < company.Vehicles.Count; a++)
            {
                VehicleBaseEntity other = company.Vehicles[a];
                if (other.Type_name == entity.Type_name
                  && other.Tier == entity.Tier + 1
                  && other.CanBuy(player, vehicle.Hub.Longitude))
                    return other;
            }
            return null;
        }
        /// <summary>
        /// Scales the base grant by level and inflation per mille: an inflation of 50 multiplies by
        /// 1.05. The decimal math is cut to long at the end.
        /// </summary>
        public static long GetGrantPerLevel(int level, GameScene scene)
        {
            return (long)((decimal)(Data.MainData.Defaults.Grant_per_level * level) * ((decimal)scene.Session.Inflation / 1000 + 1));
        }
        /// <summary>
        /// Same formula, with the settings' inflation subtracted from the current inflation first.
        /// </summary>
        public static long GetLastGrantPerLevel(int level, GameScene scene)
        {
            return (long)((decimal)(Data.MainData.Defaults.Grant_per_level * level) * ((decimal)(scene.Session.Inflation - scene.Settings.GetInflation()) / 1000 + 1));
        }
        /// <summary>
        /// Keeps only the heaviest candidate among those added from index count onward. Items
        /// before count are untouched, and ties keep the earliest. With weights 1, 4 and 3 added,
        /// only 4 remains.
        /// </summary>
        void LeaveTheBest(GrowArray<Potential> items, int count)
        {
            if (count == items.Count)
                return;
            int best = count;
            for (int a = count + 1; a < items.Count; a++)
                if (items[a].Weight > items[best].Weight)
                    best = a;
            Potential potential = items[best];
            items.Count = count;
            items.Add(potential);
        }
        /// <summary>
        /// Write order: side task count, main task, each side task, then the streak. SetData reads
        /// in the same order.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += tasks.Count;
            Main_task.GetData(header, stream);
            for (int a = 0; a < tasks.Count; a++)
                tasks[a].GetData(header, stream);
            stream += Completed_without_fail; // v0.2.20
        }
        /// <summary>
        /// The streak is read only for saves at version 0.2.20 or later. Older saves leave it at 0.
        /// </summary>
        public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            tasks = new GrowArray<ITask>(8);
            last = new GrowArray<ITask>(8);
            int count = stream;
            Main_task = new CompanyTask(header, stream, scene);
            for (int a = 0; a < count; a++)
                GetTask(header, stream, scene);
            if (header.Version_game >= new PriraVio.Utility.Version(0, 2, 20))
                Completed_without_fail = stream; // v0.2.20
        }
        /// <summary>
        /// A leading byte selects the task type to construct from the stream. A value outside 0–16
        /// adds no task.
        /// </summary>
        void GetTask(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            switch ((byte)stream)
            {
                case 0:
                    tasks.Add(new FirstHubTask(header, stream, scene));
                    break;
                case 1:
                    tasks.Add(new FirstRouteTask(header, stream, scene));
                    break;
                case 2:
                    tasks.Add(new FootholdTask(header, stream, scene));
                    break;
                case 3:
                    tasks.Add(new LevelupCityTask(header, stream, scene));
                    break;
                case 4:
                    tasks.Add(new ConnectCitiesTask(header, stream, scene));
                    break;
                case 5:
                    tasks.Add(new NewHubTask(header, stream, scene));
                    break;
                case 6:
                    tasks.Add(new VehicleProfitTask(header, stream, scene));
                    break;
                case 7:
                    tasks.Add(new IndirectTask(header, stream, scene));
                    break;
                case 8:
                    tasks.Add(new ConnectCountryTask(header, stream, scene));
                    break;
                case 9:
                    tasks.Add(new LevelCountryTask(header, stream, scene));
                    break;
                case 10:
                    tasks.Add(new UpgradeTask(header, stream, scene));
                    break;
                case 11:
                    tasks.Add(new UnlockCountryTask(header, stream, scene));
                    break;
                case 12:
                    tasks.Add(new CityTimerTask(header, stream, scene));
                    break;
                case 13:
                    tasks.Add(new ConnectCityMultiTask(header, stream, scene));
                    break;
                case 14:
                    tasks.Add(new MultiStopTask(header, stream, scene));
                    break;
                case 15:
                    tasks.Add(new PassengerQuotaTask(header, stream, scene));
                    break;
                case 16:
                    tasks.Add(new ConnectCountriesTask(header, stream, scene));
                    break;
            }
        }
    }
}
