/*
 * Runs a computer-controlled company. Each frame, Update builds a think budget from Delta and
 * capacity and calls Tick in a loop that stops after about one millisecond. Tick advances a chain
 * of IAIPlan objects, and when it has no plan it starts a route search or a route evaluation.
 * Candidate plans added through AddNewPlan wait in a sorted queue, and UpdateGenerated applies
 * them once the company can afford them; an entry whose settings have no cities stands for buying
 * a hub. NextMonth ages that queue, rebuilds the list of invalid city ids, adjusts the loan, sells
 * vehicles during losses, picks a target country and buys shares. Game actions go out as commands
 * on scene.Session.Commands, and GetData and SetData must read and write the fields in the same
 * order.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI.Floating;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using System.Diagnostics;

namespace IXVIRO.GameWorld.AI
{
    public class CompanyAI
    {
        /// <summary>
        /// Bit flags, so kinds can be combined, for example Road | Rail = 3. Any (0) means
        /// GetWeightForAHub counts every destination without filtering by transport kind.
        /// </summary>
        private enum VehiclesType
        {
            Any = 0,
            Road = 1 << 0,
            Rail = 1 << 1,
            Sea = 1 << 2,
        }

        /// <summary>
        /// Set by FindACountryTarget. GetWeightForAHub doubles the score of cities in this country.
        /// It is saved as a byte.
        /// </summary>
        public byte Country_target { get; private set; }

        /// <summary>
        /// Times the think loop of a single Update. It is reset after each call so the limit
        /// applies per frame.
        /// </summary>
        private Stopwatch watch;
        /// <summary>
        /// City ids taken from routes, added in pairs of neighbouring stops and not deduplicated.
        /// The array is passed to each new PlanSearchForARoute.
        /// </summary>
        internal GrowArray<ushort> invalid;
        /// <summary>
        /// Queue of candidate plans. AddNewPlan keeps it sorted with GeneratedPlan.Smaller.
        /// InsertBuyAHubTask puts a hub task at index 0 without sorting, and index 0 is what the
        /// hub and loan checks look at.
        /// </summary>
        private GrowArray<GeneratedPlan> generated;
        /// <summary>
        /// Think steps granted per unit of Delta. Zero makes Update return at once.
        /// </summary>
        private int capacity;
        private IAIPlan plan;

        /// <summary>
        /// Think budget. Update keeps calling Tick while it is positive, and sets it to zero when
        /// the time limit is hit.
        /// </summary>
        public int think_steps;
        public int Tasks => generated.Count;
        private VehiclesType type;
        /// <summary>
        /// Set by NextMonth and cleared by SearchForAPlan after it starts one PlanEvaluateRoute.
        /// </summary>
        private bool new_month;
        /// <summary>
        /// Accumulates Delta until it reaches 600. It is restored from saves of version 0.2.5 or
        /// later.
        /// </summary>
        private int hub_timer;
        /// <summary>
        /// For example, with a Delta of 16 the timer passes 600 after 38 updates (608).
        /// </summary>
        public bool Can_search_for_a_hub => hub_timer >= 600;
        public string Current_task => (plan != null) ? plan.ToString() : "None";


        /// <summary>
        /// The starting wait comes from a hash seeded by the session seed and the company name, so
        /// the same seed and name give the same first delay. The delay is below 1000 at difficulty
        /// 0 and below 20 otherwise. The think_steps argument sets capacity; the field think_steps
        /// starts at 0.
        /// </summary>
        public CompanyAI(int think_steps, string name, Session session, Company company)
        {
            watch = new Stopwatch();
            invalid = new GrowArray<ushort>(8);
            generated = new GrowArray<GeneratedPlan>(8);

            this.capacity = think_steps;
            CHash16Bit hash = new CHash16Bit(session.GetSeed(name, 1024));
            plan = new PlanWait(hash.NextInt((session.Scene.Settings.AI_difficulty == 0) ? 1000 : 20));
            GetType(company);
        }

        /// <summary>
        /// Takes capacity and the seed name from the company entity.
        /// </summary>
        public CompanyAI(CompanyEntity entity, Session session, Company company) : this(entity.Think_steps, entity.Name, session, company) { }
        /// <summary>
        /// The load path leaves generated to SetData. Invalid is created here and replaced only
        /// when the save holds an invalid list.
        /// </summary>
        public CompanyAI(SavingHeader header, ReadingStream stream, GameScene scene, Company company)
        {
            watch = new Stopwatch();
            invalid = new GrowArray<ushort>(8);
            SetData(header, stream, scene, company);
        }

        /// <summary>
        /// Setting this to 0 halts all AI activity in Update.
        /// </summary>
        public void SetCapacity(int amount) => capacity = amount;

        /// <summary>
        /// Per-frame driver. It grows the think budget, runs plans within the time limit, applies
        /// queued plans, then maybe looks for a hub, hires managers or buys buildings.
        /// </summary>
        public void Update(Company company, GameScene scene)
        {
            // Nothing runs while a replay is active, so a replay never gets extra AI commands.
            if (capacity == 0 || scene.Session.Commands.Replay != null)
                return;

            // A company with no plan and no hub only looks for a first hub this frame. With a plan
            // already set, it continues even at zero hubs.
            if (plan == null && company.Hubs == 0)
            {
                FindFirstHub(company, scene);
                return;
            }

            if (!Can_search_for_a_hub)
                hub_timer += scene.Session.Delta;

            // At difficulty 0, Min caps the budget at one frame's worth, so unused steps never
            // pile up. For example, Delta 16 and capacity 2 gives at most 32. Higher difficulties
            // keep adding.
            if (scene.Settings.AI_difficulty == 0)
                think_steps = Math.Min(think_steps + (scene.Session.Delta * capacity), (scene.Session.Delta * capacity));
            else
                think_steps += (scene.Session.Delta * capacity);


            // Hubs add a bonus: half per hub at difficulty 1 and a full share at difficulty 2 or
            // more. For example, 4 hubs with Delta 16 give +32 or +64.
            if (scene.Settings.AI_difficulty == 1)
                think_steps += (company.Hubs * scene.Session.Delta) / 2;

            else if (scene.Settings.AI_difficulty >= 2)
                think_steps += (company.Hubs * scene.Session.Delta);

            // Once more than 1 ms has passed, the rest of the budget is thrown away and is not
            // carried to the next frame.
            watch.Start();
            while (think_steps > 0)
            {
                if (watch.ElapsedMilliseconds > 1)
                {
                    think_steps = 0;
                    break;
                }

                Tick(company, scene);
            }

            watch.Stop();
            watch.Reset();

            UpdateGenerated(company, scene);
            // Hub search starts when there are at least 5 vehicles per hub, or when the queue is
            // empty, wealth exceeds the hub price and there are at least 4 vehicles per hub. For
            // example, 3 hubs with 15 vehicles qualifies.
            if (company.Hubs * 5 <= company.Vehicles || (generated.Count == 0 && company.Wealth > MainData.Defaults.Hub_price && (company.Hubs * 4 <= company.Vehicles)))
                UpdateHubSearch(company, scene);


            // Hiring is checked only on a new month, at difficulty 2 or more, with more than 3
            // hubs and wealth above three manager prices.
            if (scene.Session.New_month && scene.Settings.AI_difficulty >= 2 && company.Wealth > (MainData.Defaults.Hub_manager_price * 3) && company.Hubs > 3)
                HireManagers(company, scene);

            // Buildings are bought only on a new month, at difficulty 1 or more, and above a fixed
            // wealth of 500,000,000.
            if (scene.Session.New_month && scene.Settings.AI_difficulty >= 1 && company.Wealth > 500000000)
                BuyBuildings(company, scene);
        }

        /// <summary>
        /// Adds the route's cities to invalid first, so later route searches see them, then
        /// re-sorts the queue when it holds more than one entry.
        /// </summary>
        public void AddNewPlan(GeneratedPlan plan)
        {
            AddInvalid(plan);
            generated.Add(plan);

            if (generated.Count > 1)
                generated.Sort(GeneratedPlan.Smaller);
        }
        /// <summary>
        /// Rebuilds invalid from scratch out of the queued plans and the vehicles of every kind.
        /// AddInvalid for vehicles ignores any whose Age is above 0.
        /// </summary>
        public void GetInvalid(Company company)
        {
            invalid.Clear();

            for (int i = 0; i < generated.Count; i++)
                AddInvalid(generated[i]);


            for (int i = 0; i < company.Road_vehicles; i++)
                AddInvalid(company.GetRoadVehicle(i));

            for (int i = 0; i < company.Trains; i++)
                AddInvalid(company.GetTrain(i));

            for (int i = 0; i < company.Planes; i++)
                AddInvalid(company.GetPlane(i));

            for (int i = 0; i < company.Ships; i++)
                AddInvalid(company.GetShip(i));
        }
        /// <summary>
        /// Two cities add both ids. Longer routes add each neighbouring pair, so inner stops appear
        /// twice: A,B,C gives A,B,B,C. Zero or one city adds nothing.
        /// </summary>
        public void AddInvalid(NewRouteSettings settings)
        {
            if (settings.Cities.Count == 2)
            {
                invalid.Add(settings.Cities[0].City.City_id);
                invalid.Add(settings.Cities[1].City.City_id);
            }
            else if (settings.Cities.Count > 2)
            {
                for (int i = 0; i < settings.Cities.Count - 1; i++)
                {
                    invalid.Add(settings.Cities[i].City.City_id);
                    invalid.Add(settings.Cities[i + 1].City.City_id);
                }
            }
        }
        public void AddInvalid(GeneratedPlan plan) => AddInvalid(plan.Settings);

        private void AddInvalid(VehicleBaseUser vehicle)
        {
            // Only vehicles with Age 0 or below mark their route; older vehicles leave their
            // cities free for new routes.
            if (vehicle.Age > 0)
                return;

            for (int i = 0; i < vehicle.Route.Instructions.Cities.Length - 1; i++)
            {
                invalid.Add(vehicle.Route.Instructions.Cities[i].City.City_id);
                invalid.Add(vehicle.Route.Instructions.Cities[i + 1].City.City_id);

            }
        }

        /// <summary>
        /// Monthly step. New_month makes the next plan search evaluate routes, and invalid is
        /// rebuilt before the queue is aged.
        /// </summary>
        public void NextMonth(Company company, GameScene scene)
        {
            new_month = true;
            GetInvalid(company);

            // Walks backwards so RemoveAt does not skip the next entry. A plan is dropped once its
            // incremented age goes above 2.
            for (int i = generated.Count - 1; i >= 0; i--)
            {
                GeneratedPlan plan = generated[i];
                if (++plan.age > 2)
                    generated.RemoveAt(i);
            }

            long loan = MainData.Defaults.GetMaxLoan(company, scene);
            // The loan is repaid in full only when both months earned more than 10,000,000,000 and
            // wealth is at least twice the loan. Otherwise the company borrows up to the maximum
            // loan.
            if (company.GetLastMonthBalance() > 10000000000 && company.GetCurrentMonthBalance() > 10000000000)
            {
                if (company.Wealth >= company.Loan * 2L)
                    scene.Session.Commands.Add(new CommandLoan(company.ID, -company.Loan));
            }
            else if (company.Loan < loan)
            {
                scene.Session.Commands.Add(new CommandLoan(company.ID, loan - company.Loan));
            }

            // When wealth and both monthly balances are negative, vehicles worth about last
            // month's loss are sold, and target and share buying are skipped this month.
            if (company.Wealth < 0 && company.GetLastMonthBalance() < 0 && company.GetCurrentMonthBalance() < 0)
            {
                TrySellVehicles(company, scene, -company.GetLastMonthBalance());
                return;
            }

            FindACountryTarget(company, scene);
            TryBuyOutCompetition(company, scene);
        }

        /// <summary>
        /// Chooses, among hubs with no manager, a city level of at least 10 and at least 15
        /// vehicles, the one with the highest city level; on a tie the earlier hub stays. At most
        /// one hire per call.
        /// </summary>
        private void HireManagers(Company company, GameScene scene)
        {
            Hub candidate = null;
            for (int i = 0; i < company.Hubs; i++)
            {
                Hub hub = company.GetHub(i);
                if (hub.Manager == null && scene.Cities[hub.City].User.Level >= 10 && hub.Vehicles.Count >= 15)
                {
                    if (candidate == null || scene.Cities[candidate.City].User.Level < scene.Cities[hub.City].User.Level)
                        candidate = hub;
                }
            }

            if (candidate == null)
                return;

            scene.Session.Commands.Add(new CommandHireHubManager(company.ID, candidate.City, true));
        }
        /// <summary>
        /// A headquarters is preferred once wealth is at least 1.5 times its cost and the limit
        /// allows it. Otherwise hotels are considered.
        /// </summary>
        private void BuyBuildings(Company company, GameScene scene)
        {
            BuildingEntity hq = MainData.GetBuildings("building_headquarters");
            BuildingEntity hotel = MainData.GetBuildings("building_hotel");

            if (hq != null && company.Wealth >= hq.Cost * 1.5M && HubUI.LimitIsValid(company, hq))
            {
                Hub hub = null;
                for (int i = 0; i < company.Hubs; i++)
                {
                    Hub h = company.GetHub(i);
                    // Picks the hub with the most vehicles, keeping the earlier one on ties.
                    if (hub == null || hub.Vehicles.Count < h.Vehicles.Count)
                        hub = h;
                }

                if (hub != null && scene.Cities[hub.City].User.Level >= 5)
                {
                    byte slot = hub.GetSlot(hq, scene);
                    // GetSlot returning byte.MaxValue is treated as having no free slot.
                    if (slot < byte.MaxValue)
                        scene.Session.Commands.Add(new CommandHubBuilding(company.ID, hub.City, slot, hq));
                }

            }
            else if (hotel != null && company.Wealth >= hotel.Cost * 1.5M)
            {
                // Wealth was checked once before this loop, so one call can queue a hotel at every
                // hub whose city qualifies.
                for (int i = 0; i < company.Hubs; i++)
                {
                    Hub hub = company.GetHub(i);
                    CityUser cu = scene.Cities[hub.City].User;
                    if (cu.Accepts_indirect >= 15 && cu.Level >= 5)
                    {
                        byte slot = hub.GetSlot(hotel, scene);
                        if (slot < byte.MaxValue)
                            scene.Session.Commands.Add(new CommandHubBuilding(company.ID, hub.City, slot, hotel));
                    }
                }
            }
        }
        /// <summary>
        /// Collects all vehicles, orders them with the last-month balance comparison, then sells
        /// from the end of the list. For example, amount 100 with values 60 and 50 at the end
        /// queues two sales. Sales are only commands here; wealth changes when they run.
        /// </summary>
        private void TrySellVehicles(Company company, GameScene scene, long amount)
        {
            GrowArray<VehicleBaseUser> vehicles = new GrowArray<VehicleBaseUser>(8);

            for (int i = 0; i < company.Road_vehicles; i++)
                vehicles.Add(company.GetRoadVehicle(i));

            for (int i = 0; i < company.Trains; i++)
                vehicles.Add(company.GetTrain(i));

            for (int i = 0; i < company.Planes; i++)
                vehicles.Add(company.GetPlane(i));

            for (int i = 0; i < company.Ships; i++)
                vehicles.Add(company.GetShip(i));

            vehicles.Sort((a, b) => a.Balance.GetLastMonth() > b.Balance.GetLastMonth());

            while (amount > 0 && vehicles.Count > 0)
            {
                amount -= vehicles.Last.GetValue();
                scene.Session.Commands.Add(new CommandSell(vehicles.Last));
                vehicles.Count--;
            }
        }

        /// <summary>
        /// Skipped at difficulty 0 and below a wealth of 20,000,000.
        /// </summary>
        private void TryBuyOutCompetition(Company company, GameScene scene)
        {
            if (scene.Settings.AI_difficulty == 0)
                return;

            if (company.Wealth < 20000000)
                return;

            // The working budget includes this frame's balance and shrinks after each queued
            // purchase, so several buys in one call stay within it.
            long wealth = company.Wealth + company.Frame_balance;
            // The company first buys back its own shares if it owns half or less of itself.
            if (company.Shares.OwnerCanBuy() && company.Shares.GetOwnedBy(company) <= 0.5F)
            {
                long price = company.Shares.GetSharePrice(scene, true);
                if (price < wealth)
                {
                    scene.Session.Commands.Add(new CommandBuyShares(company.ID, company.ID, true, 0));
                    wealth -= price;
                }
            }

            // Candidates are the companies whose shares it holds plus the companies in the trust
            // lists of its hub cities.
            GrowArray<ushort> options = new GrowArray<ushort>(8);

            for (int i = 0; i < company.Shares.Shares_owned.Count; i++)
            {
                Company share = company.Shares.Shares_owned[i];
                options.AddSingle(share.ID);
            }

            for (int i = 0; i < company.Hubs; i++)
            {
                Hub hub = company.GetHub(i);
                City city = scene.Cities[hub.City];
                for (int j = 0; j < city.User.Trust.Items.Count; j++)
                {
                    options.AddSingle(city.User.Trust.Items[j].Company);
                }
            }

            for (int i = 0; i < options.Count; i++)
            {
                ushort id = options[i];
                if (id == company.ID)
                    continue;

                Company c = scene.Session.Companies[id];
                if (c.Bankrupt)
                    continue;

                // At difficulty 1, companies without an AI are left alone; at 2 or more they can
                // be bought too.
                if (c.AI == null && scene.Settings.AI_difficulty == 1)
                    continue;

                if (c.Shares.CanBuy())
                {
                    long price = c.Shares.GetSharePrice(scene, true);
                    if (price < wealth)
                    {
                        scene.Session.Commands.Add(new CommandBuyShares(company.ID, id, true, 0));
                        wealth -= price;
                    }
                }
            }
        }


        /// <summary>
        /// Scores each hub's country. Where the company dominates, lower trust scores higher (trust
        /// 0.3 gives 10 - 3 = 7). Elsewhere, higher trust scores higher (0.7 gives 7). The strictly
        /// best score above 0 wins, the earlier hub stays on ties, and all-zero scores leave the
        /// target unchanged.
        /// </summary>
        private void FindACountryTarget(Company company, GameScene scene)
        {
            int val = 0;
            for (int i = 0; i < company.Hubs; i++)
            {
                Hub hub = company.GetHub(i);
                City city = scene.Cities[hub.City];
                Country country = scene.Countries[city.Country_id];

                int v = 0;
                if (country.Dominated == company.ID)
                    v += (int)(10.0M - (city.User.Trust.GetPercent(company.ID) * 10.0M));
                else
                    v += (int)(city.User.Trust.GetPercent(company.ID) * 10.0M);

                if (v > val)
                {
                    val = v;
                    Country_target = country.Id;
                }

            }
        }

        private void UpdateHubSearch(Company company, GameScene scene)
        {
            // Companies take turns: only the one whose ID equals Frame modulo the company count
            // acts this frame. It also stops when a hub task already heads the queue.
            if (!Can_search_for_a_hub || company.Hubs == 0 || scene.Session.Frame % scene.Session.Companies.Count != company.ID || (generated.Count > 0 && generated[0].Settings.Cities.Count == 0))
                return;

            // Buys a hub directly when the head plan and the adjusted hub price are both
            // affordable. Otherwise it tries a loan, or, when upgrades are costly, a direct buy, a
            // loan or a queued hub task.
            if (generated.Count > 0 && generated[0].Price < company.Wealth && company.Wealth > (long)(MainData.Defaults.Hub_price * scene.Session.GetPriceAdjust()))
            {
                FindAHub(company, scene);
            }
            else if (generated.Count > 0 && generated[0].Price >= MainData.Defaults.Loan_step / 2 && UpdateLoan(company, scene, (long)(MainData.Defaults.Hub_price * scene.Session.GetPriceAdjust())))
            {
                FindAHub(company, scene);
            }
            else if (HubUpgradesAreExpensive(company, scene))
            {
                if (company.Wealth > MainData.Defaults.Hub_price)
                    FindAHub(company, scene);
                else if (UpdateLoan(company, scene, (long)(MainData.Defaults.Hub_price * scene.Session.GetPriceAdjust())))
                    FindAHub(company, scene);
                else
                    InsertBuyAHubTask();
            }
            else if (generated.Count < 2 && company.Wealth + company.GetLastMonthBalance() > (long)(MainData.Defaults.Hub_price * scene.Session.GetPriceAdjust()))
            {
                InsertBuyAHubTask();
            }
        }
        /// <summary>
        /// The hub task goes to index 0 with price 1000. UpdateGenerated and UpdateHubSearch
        /// recognise it by its settings having no cities.
        /// </summary>
        private void InsertBuyAHubTask()
        {
            NewRouteSettings settings = new NewRouteSettings(-1);
            generated.Add(new GeneratedPlan(new decimal(1000), settings, 0, null), 0);
        }
        /// <summary>
        /// Returns true when no hub's upgrade cost (Level × Hub_level_cost × price adjust) is below
        /// a third of the adjusted hub price. With no hubs it is true. For example, a threshold of
        /// 1,000,000 against a level 2 hub costing 800,000 gives false.
        /// </summary>
        private bool HubUpgradesAreExpensive(Company company, GameScene scene)
        {
            long ul = (long)(MainData.Defaults.Hub_price * scene.Session.GetPriceAdjust() / 3);
            for (int i = 0; i < company.Hubs; i++)
            {
                Hub hub = company.GetHub(i);
                long price = (long)((hub.Level * MainData.Defaults.Hub_level_cost) * scene.Session.GetPriceAdjust());
                ul = Math.Min(ul, price);
            }

            return ul == (long)(MainData.Defaults.Hub_price * scene.Session.GetPriceAdjust() / 3);
        }

        /// <summary>
        /// Increments Company's loan and returns true if, after, Company can afford the price.
        /// </summary>
        private bool UpdateLoan(Company company, GameScene scene, long price)
        {
            // Difficulty 0 never borrows or repays here. A loan is taken only if last month's
            // balance beats last month's loan expense. The repay branch still returns false.
            if (scene.Settings.AI_difficulty == 0)
                return false;

            long max_loan = MainData.Defaults.GetMaxLoan(company, scene);
            // The step is limited by the room left under the maximum. For example, a max of
            // 10,000,000 with 9,500,000 owed allows 500,000.
            long amount = Math.Min(MainData.Defaults.Loan_step, max_loan - company.Loan);
            if (company.Loan < max_loan && company.Wealth + amount > price && (company.GetLastMonthBalance() > company.Expense_loan.GetLastMonth()))
            {
                scene.Session.Commands.Add(new CommandLoan(company.ID, amount));
                return true;
            }
            else if (company.Loan > 0 && company.Wealth > MainData.Defaults.Loan_step * 2 && (MainData.Defaults.Loan_step * 2) < price && company.GetLastMonthBalance() > MainData.Defaults.Loan_step)
            {
                scene.Session.Commands.Add(new CommandLoan(company.ID, -MainData.Defaults.Loan_step));
            }

            return false;
        }

        /// <summary>
        /// Spending limit: wealth, quartered at difficulty 0 and halved at 1 once the company has
        /// more than 2 vehicles. For example, 8,000,000 at difficulty 0 becomes 2,000,000. The head
        /// plan's loan request ignores the result.
        /// </summary>
        private void UpdateGenerated(Company company, GameScene scene)
        {
            long maxwealth = company.Wealth;
            if (company.Vehicles > 2)
            {
                if (scene.Settings.AI_difficulty == 0)
                    maxwealth /= 4;
                else if (scene.Settings.AI_difficulty == 1)
                    maxwealth /= 2;
            }

            if (generated.Count > 0 && generated[0].Price > maxwealth)
                UpdateLoan(company, scene, generated[0].Price);

            // Handles at most one plan per call: the first under the limit with inventory above 0.
            // Every branch returns.
            for (int i = 0; i < generated.Count; i++)
            {
                if (generated[i].Price < maxwealth && company.GetInventory(generated[i].Settings.GetVehicleEntity(), generated[i].GetCountry(scene), scene) > 0)
                {
                    if (generated[i].Settings.Cities.Count == 0)
                    {
                        // A hub task that is too costly stops the whole pass instead of moving to
                        // cheaper plans.
                        if (maxwealth < MainData.Defaults.Hub_price)
                            return;

                        FindAHub(company, scene);
                        generated.RemoveAt(i);
                        return;
                    }
                    else
                    {
                        // A plan whose Apply fails stays queued until NextMonth ages it out.
                        if (generated[i].Apply(company, scene))
                            generated.RemoveAt(i);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same turn-taking as UpdateHubSearch. It tries the company's home country first,
        /// then every country starting from a hashed offset and wrapping with modulo.
        /// </summary>
        private void FindFirstHub(Company company, GameScene scene)
        {
            if (scene.Session.Frame % scene.Session.Companies.Count != company.ID)
                return;

            CHash16Bit ht = new CHash16Bit(scene.Session.GetSeed(company.ID.ToString(), 1024));
            Country country = company.Info.GetCountry(scene);

            if (FindFirstHub(country, company, scene, ht))
                return;

            int offset = ht.NextInt(scene.Countries.Length);
            for (int i = 0; i < scene.Countries.Length; i++)
            {
                if (FindFirstHub(scene.Countries[(i + offset) % scene.Countries.Length], company, scene, ht))
                    return;
            }
        }
        private bool FindFirstHub(Country country, Company company, GameScene scene, CHash16Bit hash)
        {
            decimal best = 0.0M;
            int best_id = -1;

            for (int i = 0; i < country.Cities.Length; i++)
            {
                if (!country.Cities[i].User.CanBuildHub(company))
                    continue;

                // Adds noise below 5 to each weight. Because only a strictly larger best is kept,
                // a later city with an equal weight replaces the earlier one.
                decimal d = GetWeightForAHub(country.Cities[i].User, company, scene) + hash.NextInt(5);
                if (best_id >= 0 && best > d)
                    continue;

                best = d;
                best_id = i;
            }

            if (best_id == -1)
                return false;

            // Marking makes GetWeightForAHub return -10 for this city for other companies that
            // still have no hub.
            country.Cities[best_id].User.Mark();
            scene.Session.Commands.Add(new CommandBuyHub(company.ID, country.Cities[best_id].City_id));
            return true;
        }
        /// <summary>
        /// Candidates are the destinations and interested cities of the existing hubs. Only a
        /// weight above 0 is chosen, so negative scores never lead to a purchase.
        /// </summary>
        private void FindAHub(Company company, GameScene scene)
        {
            CHash16Bit hash = new CHash16Bit(scene.Session.GetSeed(company.ID.ToString(), 1024));
            GrowArray<City> options = new GrowArray<City>(8);

            for (int i = 0; i < company.Hubs; i++)
            {
                CityUser user = scene.Cities[company.GetHub(i).City].User;

                for (int d = 0; d < user.Destinations.Items.Count; d++)
                    options.AddSingle(user.Destinations.Items[d].Destination);

                for (int d = 0; d < user.Cities_interest.Count; d++)
                    options.AddSingle(user.Cities_interest.Items[d].City);
            }

            City best = null;
            decimal best_weight = 0.0M;

            for (int i = 0; i < options.Count; i++)
            {
                decimal weight = GetWeightForAHub(options[i].User, company, scene) + hash.NextInt(5);
                if (weight > best_weight)
                {
                    best = options[i];
                    best_weight = weight;
                }
            }

            if (best != null)
            {
                best.User.Mark();
                scene.Session.Commands.Add(new CommandBuyHub(company.ID, best.City_id));
            }
        }
        private decimal GetWeightForAHub(CityUser city, Company company, GameScene scene)
        {
            // Cities marked by another company's first-hub choice are avoided while this company
            // has no hub.
            if (company.Hubs == 0 && city.Ai_marked)
                return -10;

            // An occupied city scores -10 per hub unless it can be bought out: another company's
            // hub, difficulty 2 or more, an affordable price, a company it doesn't own and enough
            // trust.
            if (city.Hubs.Count > 0)
                if (city.Hubs[0].Company == company.ID || scene.Settings.AI_difficulty <= 1 ||
                    city.Hubs[0].GetBuyoutPrice(scene) > company.Wealth || company.IsOwner(scene.Session.Companies[city.Hubs[0].Company], scene) || city.Trust.GetPercent(company.ID) < MainData.Defaults.Buyout_trust)
                    return -10 * city.Hubs.Count;

            decimal score = 0.0M;
            // A restricted company counts only demand toward cities that have the same transport
            // kind. A combined type adds the score of each kind it holds.
            if (type != VehiclesType.Any)
            {
                if ((type & VehiclesType.Road) == VehiclesType.Road && city.Road != null)
                {
                    for (int i = 0; i < city.Destinations.Items.Count; i++)
                    {
                        CityDestination pair = city.Destinations.Items[i];
                        if (pair.Destination.User.Road != null)
                            score += pair.Demand_price * pair.Level;
                    }
                    for (int i = 0; i < city.Cities_interest.Count; i++)
                    {
                        CityUser user = city.Cities_interest[i];
                        if (user.Road != null)
                            score += user.Destinations.GetLevelWithPrice(city.City);
                    }
                }
                if ((type & VehiclesType.Rail) == VehiclesType.Rail && city.Rail != null)
                {
                    for (int i = 0; i < city.Destinations.Items.Count; i++)
                    {
                        CityDestination pair = city.Destinations.Items[i];
                        if (pair.Destination.User.Rail != null)
                            score += pair.Demand_price * pair.Level;
                    }
                    for (int i = 0; i < city.Cities_interest.Count; i++)
                    {
                        CityUser user = city.Cities_interest[i];
                        if (user.Rail != null)
                            score += user.Destinations.GetLevelWithPrice(city.City);
                    }
                }
                if ((type & VehiclesType.Sea) == VehiclesType.Sea && city.Sea != null)
                {
                    for (int i = 0; i < city.Destinations.Items.Count; i++)
                    {
                        CityDestination pair = city.Destinations.Items[i];
                        if (pair.Destination.User.Sea != null)
                            score += pair.Demand_price * pair.Level;
                    }
                    for (int i = 0; i < city.Cities_interest.Count; i++)
                    {
                        CityUser user = city.Cities_interest[i];
                        if (user.Sea != null)
                            score += user.Destinations.GetLevelWithPrice(city.City);
                    }
                }

                // No matching demand at all gives -10, so the city is never picked.
                score = score == 0.0M ? -10 : score;
            }
            else
            {
                for (int i = 0; i < city.Destinations.Items.Count; i++)
                {
                    CityDestination pair = city.Destinations.Items[i];
                    score += pair.Demand_price * pair.Level;
                }
                for (int i = 0; i < city.Cities_interest.Count; i++)
                {
                    CityUser user = city.Cities_interest[i];
                    score += user.Destinations.GetLevelWithPrice(city.City);
                }
            }

            // Doubled in the target country or where Dominated is ushort.MaxValue.
            if (city.City.Country_id == Country_target || scene.Countries[city.City.Country_id].Dominated == ushort.MaxValue)
                score *= 2;

            decimal trust = city.Trust.GetPercent(company.ID);
            // Traced: a score of 100 in the target country becomes 200; trust of 0.6 with no hubs
            // makes it 800; an Important city makes it 8000. A buyout city multiplies by its first
            // hub's vehicles plus 5.
            if (city.Hubs.Count > 0)
            {
                if (trust > MainData.Defaults.Buyout_trust)
                    score *= city.Hubs[0].Vehicles.Count + 5;
            }
            else if (trust > 0.5M && trust < 0.9M)
            {
                score *= 4;
            }

            if (city.Important)
                score *= 10;

            return score;
        }


        /// <summary>
        /// With no plan it only picks a new one this tick. Otherwise it updates the plan and moves
        /// to the next one when it completes; a null next plan starts a new search on the following
        /// tick.
        /// </summary>
        private void Tick(Company company, GameScene scene)
        {
            if (plan == null)
            {
                SearchForAPlan(company, scene);
                return;
            }

            plan.Update(company, scene);
            if (plan.Completed)
                plan = plan.GetNext(company, scene);
        }

        private void SearchForAPlan(Company company, GameScene scene)
        {
            // After a month change with more than 2 vehicles, routes are evaluated once; otherwise
            // a route search starts, excluding the invalid cities.
            if (new_month && company.Vehicles > 2)
            {
                plan = new PlanEvaluateRoute();
                new_month = false;
            }
            else
                plan = new PlanSearchForARoute(company, scene, invalid.ToArrayOrSelf());
        }

        /// <summary>
        /// A generated company takes its type directly, and any other type stays Any. An entity
        /// with any plane stays Any; otherwise its road, rail and sea vehicles are combined.
        /// </summary>
        private void GetType(Company company)
        {
            type = VehiclesType.Any;

            if (company.Info is CompanyGenerated info)
            {
                if (info.Company_type == CompanyGenerated.CompanyType.Road_vehicles)
                {
                    type = VehiclesType.Road;
                    return;
                }
                if (info.Company_type == CompanyGenerated.CompanyType.Trains)
                {
                    type = VehiclesType.Rail;
                    return;
                }
                if (info.Company_type == CompanyGenerated.CompanyType.Ships)
                {
                    type = VehiclesType.Sea;
                    return;
                }

                return;
            }

            CompanyEntity entity = company.Info as CompanyEntity;
            if (entity == null || entity.Vehicles.Length == 0)
                return;

            bool road_vehicles = false,
                train = false,
                sea = false;

            for (int i = 0; i < entity.Vehicles.Length; i++)
            {
                for (int j = 0; j < entity.Vehicles[i].Entity.Vehicles.Count; j++)
                {
                    if (entity.Vehicles[i].Entity.Vehicles[j] is PlaneEntity)
                        return;
                    if (entity.Vehicles[i].Entity.Vehicles[j] is RoadVehicleEntity)
                        road_vehicles = true;
                    else if (entity.Vehicles[i].Entity.Vehicles[j] is TrainEntity)
                        train = true;
                    else if (entity.Vehicles[i].Entity.Vehicles[j] is ShipEntity)
                        sea = true;
                }
            }

            if (road_vehicles)
                type |= VehiclesType.Road;
            if (train)
                type |= VehiclesType.Rail;
            if (sea)
                type |= VehiclesType.Sea;
        }


        #region Saving
        /// <summary>
        /// The order must match SetData exactly, including the bool that comes before the optional
        /// plan.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += capacity;
            stream += think_steps;
            stream += new_month;
            stream += Country_target;

            stream += hub_timer;

            if (plan != null)
            {
                stream += true;
                plan.GetData(header, stream);
            }
            else
                stream += false;

            stream += generated.Count;
            for (int i = 0; i < generated.Count; i++)
                generated[i].GetData(header, stream);

            stream += invalid.Count;
            for (int i = 0; i < invalid.Count; i++)
                stream += invalid[i];
        }
        public void SetData(SavingHeader header, ReadingStream stream, GameScene scene, Company company)
        {
            capacity = (int)stream;
            think_steps = (int)stream;
            new_month = (bool)stream;


            // Saves before 0.2.0 have no stored target, so it comes from the first hub's country,
            // and invalid keeps its empty constructor list.
            if (header.Version_game >= new PriraVio.Utility.Version(0, 2, 0))
                Country_target = (byte)stream;
            else if (company.Hubs > 0)
                Country_target = scene.Cities[company.GetHub(0).City].Country_id;

            // Older saves leave hub_timer at 0, so hub search waits out the full delay again.
            if (header.Version_game >= new PriraVio.Utility.Version(0, 2, 5))
                hub_timer = (int)stream;

            if ((bool)stream)
                plan = GetPlan(header, stream, scene, company);

            generated = new GrowArray<GeneratedPlan>(8);
            int amount = (int)stream;
            for (int i = 0; i < amount; i++)
                generated.Add(new GeneratedPlan(header, stream, scene));

            // The vehicle type is not saved; it is worked out again from the company.
            GetType(company);

            if (header.Version_game >= new PriraVio.Utility.Version(0, 2, 0))
            {
                invalid = new GrowArray<ushort>(8);

                amount = (int)stream;
                for (int i = 0; i < amount; i++)
                    invalid.Add((ushort)stream);
            }
        }

        /// <summary>
        /// Reads a one-byte tag and builds the matching plan. An unknown tag returns null, and Tick
        /// then searches for a new plan.
        /// </summary>
        public static IAIPlan GetPlan(SavingHeader header, ReadingStream stream, GameScene scene, Company company)
        {
            switch ((byte)stream)
            {
                case 0:
                    return new PlanWait(header, stream, scene, company);
                case 1:
                    return new PlanSearchForARoute(header, stream, scene, company);
                case 2:
                    return new PlanSearchForAVehicle(header, stream, scene, company);
                case 3:
                    return new PlanEvaluateRoute(header, stream, scene, company);
                case 4:
                    return new PlanAddTrainStops(header, stream, scene, company);
            }

            return null;
        }
        #endregion
    }
}
