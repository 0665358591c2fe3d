/*
 * Models one transport company in the simulation: its cash, loan, share ownership, hubs, vehicle
 * fleets, monthly financial history and monthly vehicle stock. Money moves in two stages. The
 * transaction methods lock the company and add each amount to Frame_balance and to the matching
 * YearlyMetrics category, and ApplyWealth later folds Frame_balance into Wealth. NextMonth rolls
 * every metric forward, then charges loan interest and hub upkeep, resets the stock, runs the AI
 * and pays dividends. Buyout, BuyoutHub and CheckIfBankrupt move hubs, vehicles and shares between
 * companies. Saving is split into GetData/SetData and a later GetDataLate/SetDataLate pass, and
 * each pair must write and read fields in the same order.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.Tasks;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using System.Linq;
using static IXVIRO.Data.Entities.CountryBuff;
using Version = PriraVio.Utility.Version;

namespace IXVIRO.GameWorld
{
    /// <summary>
    /// Expense categories are written with negative amounts by the calls shown here (for example
    /// AddExpenseHubs(-upkeep) and Balance.Write(-price)). Income categories are written with
    /// positive amounts. Balance receives every signed amount, so it is the net of all categories.
    /// </summary>
    public class Company
    {
        public ushort ID { get; private set; }
        public ushort Owner { get; private set; }
        /// <summary>
        /// Cash that has been settled. It only changes through ApplyWealth, Buyout and Update on a
        /// bankrupt company, and is restored from a save.
        /// </summary>
        public long Wealth { get; private set; }
        /// <summary>
        /// Collects the net of every transaction since the last ApplyWealth, so cash changes made
        /// during a frame reach Wealth together.
        /// </summary>
        public long Frame_balance { get; private set; }
        public long Loan { get; private set; }
        /// <summary>
        /// When set, most transactions still record their category metric but skip Balance and
        /// Frame_balance, so the company's cash is not affected.
        /// </summary>
        public bool Cheats { get; private set; }
        /// <summary>
        /// Once set, it is not cleared anywhere in this class. Update then zeroes Wealth and
        /// Frame_balance on every call and skips the AI.
        /// </summary>
        public bool Bankrupt { get; private set; }
        /// <summary>
        /// Added into GetValue. ChangeInfrastructureValue stores ten times the amount it is given,
        /// and Buyout moves this value from the acquired company to the buyer.
        /// </summary>
        public long Value_infrastructure { get; private set; }

        /// <summary>
        /// Defaults to Fastest in the constructor and is stored as a single byte in saves.
        /// </summary>
        public Session.PlaySpeed speed;
        public CompanyLoyalty Loyalty { get; private set; }

        public YearlyMetrics Value { get; private set; }
        public CompanyShares Shares { get; private set; }
        public YearlyMetrics Balance { get; private set; }
        public YearlyMetrics Grants { get; private set; }
        public YearlyMetrics Vehicles_bought { get; private set; }
        public YearlyMetrics Vehicles_sold { get; private set; }
        public YearlyMetrics Shares_bought { get; private set; }
        public YearlyMetrics Shares_sold { get; private set; }
        public YearlyMetrics Dividends_got { get; private set; }
        public YearlyMetrics Dividends_payed { get; private set; }
        public YearlyMetrics Income_road_vehicles { get; private set; }
        public YearlyMetrics Expense_road_vehicles { get; private set; }
        public YearlyMetrics Expense_road_vehicles_servicing { get; private set; }
        public YearlyMetrics Income_trains { get; private set; }
        public YearlyMetrics Expense_trains { get; private set; }
        public YearlyMetrics Expense_trains_servicing { get; private set; }
        public YearlyMetrics Income_planes { get; private set; }
        public YearlyMetrics Expense_planes { get; private set; }
        public YearlyMetrics Expense_planes_servicing { get; private set; }
        public YearlyMetrics Income_ships { get; private set; }
        public YearlyMetrics Expense_ships { get; private set; }
        public YearlyMetrics Expense_ships_servicing { get; private set; }
        public YearlyMetrics Expense_loan { get; private set; }
        public YearlyMetrics Income_hubs { get; private set; }
        public YearlyMetrics Expense_hubs { get; private set; }
        public YearlyMetrics Expense_infrastructure { get; private set; }
        public YearlyMetrics Expense_pollution_tax { get; private set; }
        public YearlyMetrics Passengers { get; private set; }

        public Color Color_main => Info.Color_main;
        public Color Color_secondary => Info.Color_secondary;
        public IXVIRO.GameWorld.AI.CompanyAI AI { get; private set; }
        public ICompanyInfo Info { get; private set; }

        public LineManager Line_manager { get; private set; }

        /// <summary>
        /// Starts at 1 and grows through RegisterVehiclesAddition. NextMonth grants this many
        /// loyalty vehicles for each model that sold out that month. It is not saved: SetData
        /// resets it to 1.
        /// </summary>
        public int Vehicles_addition { get; private set; }

        private GrowArray<RoadVehicleUser> road_vehicles;
        public int Road_vehicles => road_vehicles.Count;
        private GrowArray<TrainUser> trains;
        public int Trains => trains.Count;
        private GrowArray<PlaneUser> planes;
        public int Planes => planes.Count;
        private GrowArray<ShipUser> ships;
        public int Ships => ships.Count;
        private GrowArray<Hub> hubs;
        public int Hubs => hubs.Count;
        /// <summary>
        /// Per-model stock for the current month. Entries are created on the first purchase or sale
        /// of a model and are cleared by NextMonth, so stock refills every month.
        /// </summary>
        private GrowArray<VehiclesInventory> inventory;

        public int Vehicles => Road_vehicles + Trains + Planes + Ships;
        public int Age => Value.Months;
        /// <summary>
        /// Raw preset bytes that HireHubManager applies to each newly hired manager. Saves store
        /// them with a length prefix, and a length of 0 means no preset.
        /// </summary>
        public byte[] manager_default;

        #region Constructors

        /// <summary>
        /// Shared setup for every public constructor. The company starts owned by itself and holds
        /// share 0. The starting loan is taken through BorrowLoan, so it reaches cash through
        /// Frame_balance like any other loan.
        /// </summary>
        private Company(ushort id, Session session)
        {
            ID = id;
            Owner = id;
            Wealth = 0;
            planes = new GrowArray<PlaneUser>(2);
            ships = new GrowArray<ShipUser>(2);
            road_vehicles = new GrowArray<RoadVehicleUser>(2);
            trains = new GrowArray<TrainUser>(2);
            hubs = new GrowArray<Hub>(2);
            inventory = new GrowArray<VehiclesInventory>(8);
            speed = Session.PlaySpeed.Fastest;
            Loyalty = new CompanyLoyalty();
            Value = new YearlyMetrics();
            Shares = new CompanyShares(this);
            Balance = new YearlyMetrics();
            Grants = new YearlyMetrics();
            Vehicles_bought = new YearlyMetrics();
            Vehicles_sold = new YearlyMetrics();
            Shares_bought = new YearlyMetrics();
            Shares_sold = new YearlyMetrics();
            Dividends_got = new YearlyMetrics();
            Dividends_payed = new YearlyMetrics();
            Income_road_vehicles = new YearlyMetrics();
            Expense_road_vehicles = new YearlyMetrics();
            Expense_road_vehicles_servicing = new YearlyMetrics();
            Income_trains = new YearlyMetrics();
            Expense_trains = new YearlyMetrics();
            Expense_trains_servicing = new YearlyMetrics();
            Income_planes = new YearlyMetrics();
            Expense_planes = new YearlyMetrics();
            Expense_planes_servicing = new YearlyMetrics();
            Income_ships = new YearlyMetrics();
            Expense_ships = new YearlyMetrics();
            Expense_ships_servicing = new YearlyMetrics();
            Expense_loan = new YearlyMetrics();
            Income_hubs = new YearlyMetrics();
            Expense_hubs = new YearlyMetrics();
            Expense_infrastructure = new YearlyMetrics();
            Expense_pollution_tax = new YearlyMetrics();
            Passengers = new YearlyMetrics();
            // Loan is still 0 here, so the Max_loan clamp in BorrowLoan only limits the starting
            // amount itself. When loading, SetData later overwrites Loan and Frame_balance, so
            // this starting loan does not survive a load.
            BorrowLoan(session.Scene.Settings.GetStartingLoan());
            Line_manager = new LineManager();
            Vehicles_addition = 1;
            // Shares was built with this company just above, so share 0 can be assigned to it now.
            // A save that includes share data replaces this assignment in SetData.
            Shares.SetOwner(this, 0, session.Scene);
        }

        public Company(ushort id, CompanyCustom info, Session session) : this(id, session) { Info = info; }
        /// <summary>
        /// Generated companies get an AI that thinks for think_steps steps, and they are counted on
        /// their country, whose companies counter goes up by one.
        /// </summary>
        public Company(ushort id, CompanyGenerated entity, int think_steps, Session session) : this(id, session)
        {
            Info = entity;
            AI = new IXVIRO.GameWorld.AI.CompanyAI(think_steps, entity.ToString(), session, this);
            entity.GetCountry(session.Scene).companies++;
        }
        public Company(ushort id, CompanyEntity entity, Session session) : this(id, session)
        {
            Info = entity;
            AI = new IXVIRO.GameWorld.AI.CompanyAI(entity, session, this);
        }
        /// <summary>
        /// Builds empty collections through the shared constructor and then fills them from the
        /// stream. The AI and derived state come later, from SetDataLate.
        /// </summary>
        public Company(ushort id, SavingHeader header, ReadingStream stream, GameScene scene) : this(id, scene.Session) { SetData(header, stream, scene); }

        #endregion

        #region Logic

        /// <summary>
        /// The stored value is ten times the amount passed in: an amount of 500 adds 5000 to
        /// Value_infrastructure.
        /// </summary>
        public void ChangeInfrastructureValue(long amount)
        {
            Value_infrastructure += amount * 10;
        }

        /// <summary>
        /// Runs on every Update but does its work only once, because the early return skips
        /// companies already marked bankrupt.
        /// </summary>
        public void CheckIfBankrupt(GameScene scene)
        {
            if (Bankrupt)
                return;
            // A company goes bankrupt when another company has taken it over (Owner differs from
            // ID), or when it has negative cash and no vehicles left. Unlike the load-time check
            // in SetDataLate, owning hubs does not prevent it here.
            if (Owner != ID || (Wealth < 0 && Vehicles == 0))
            {
                Bankrupt = true;
                NotificationPresets.AddCompanyBankrupt(this, scene);
                // The hubs are detached from their cities and from this company, but its vehicles
                // are not sold here. Shares go to no owner.
                for (int a = 0; a < Hubs; a++)
                    scene.Cities[hubs[a].City].User.Hubs.Remove(hubs[a]);
                Shares.TransferShares((Company)null, scene);
                hubs.Clear();
            }
        }

        /// <summary>
        /// Credits the price as share income, then clears the owner of share id in the other
        /// company. The caller passes the sale price as a positive amount.
        /// </summary>
        public void SellShares(Company company, int id, long price, GameScene scene)
        {
            SellShares(price);
            company.Shares.SetOwner(null, id, scene);
        }
        /// <summary>
        /// The price is negated so it is recorded as a negative amount in Shares_bought and
        /// Balance. Then this company becomes the owner of share id in the target company.
        /// </summary>
        public void BuyShares(Company company, int id, long price, GameScene scene)
        {
            BuyShares(-price);
            company.Shares.SetOwner(this, id, scene);
        }
        /// <summary>
        /// Walks up the chain of sole owners. A company owns itself. It also owns another company
        /// when all of that company's shares belong to one company that is, or is owned by, the
        /// given one. A company whose shares are all its own ends the walk with false.
        /// </summary>
        public bool IsOwner(Company company, GameScene scene)
        {
            if (company == this)
                return true;
            if (Shares.AllAreOwnedBySingleCompany())
            {
                if (Shares.Owners[0] == ID)
                    return false;
                else
                    return scene.Session.Companies[Shares.Owners[0]].IsOwner(company, scene);
            }
            return false;
        }

        /// <summary>
        /// Takes over the target company. With liquidate, its vehicles and hubs are sold and this
        /// company is credited a lump sum. Without it, vehicles and hubs are moved over as they
        /// are. Either way the target loses its AI, is marked as owned by this company and
        /// bankrupt, and its cash is zeroed.
        /// </summary>
        public void Buyout(Company company, GameScene scene, bool liquidate)
        {
            // The credit is computed before anything is sold or moved, so it uses the target's
            // full current value. This company's own Value_infrastructure is read before the
            // target's is added to it below.
            if (liquidate)
                SellShares(company.GetValue(scene) - company.Loan - Value_infrastructure);
            // Clearing the AI and setting Bankrupt first stops the target from acting on later
            // Update calls. Setting Owner makes CheckIfBankrupt treat it as taken over.
            company.AI = null;
            company.Owner = ID;
            company.Bankrupt = true;
            Value_infrastructure += company.Value_infrastructure;
            company.Value_infrastructure = 0;
            company.Shares.TransferShares(this, scene);
            if (liquidate)
                NotificationPresets.AddCompanyLiquidated(company, this, scene);
            else
                NotificationPresets.AddCompanyMerged(company, this, scene);
            // Iterates from the end because each Sell call removes the vehicle from the target's
            // list, which would shift the entries not yet visited. The final Clear covers the
            // merge path, which does not remove anything.
            for (int a = company.road_vehicles.Count - 1; a >= 0; a--)
            {
                if (liquidate)
                    company.SellRoadVehicle(company.road_vehicles[a], scene, null);
                else
                {
                    company.road_vehicles[a].ChangeCompany(this);
                    road_vehicles.Add(company.road_vehicles[a]);
                    Line_manager.AddVehicleToLine(road_vehicles.Last, scene);
                    Loyalty.Buy(road_vehicles.Last.Entity_base);
                }
            }
            // In the merge path the target's loyalty is not reduced, while this company gains
            // loyalty for each vehicle it receives.
            company.road_vehicles.Clear();
            for (int a = company.trains.Count - 1; a >= 0; a--)
            {
                if (liquidate)
                    company.SellTrain(company.trains[a], scene, null);
                else
                {
                    company.trains[a].ChangeCompany(this);
                    trains.Add(company.trains[a]);
                    Line_manager.AddVehicleToLine(trains.Last, scene);
                    Loyalty.Buy(trains.Last.Entity_base);
                }
            }
            company.trains.Clear();
            for (int a = company.planes.Count - 1; a >= 0; a--)
            {
                if (liquidate)
                    company.SellPlane(company.planes[a], scene, null);
                else
                {
                    company.planes[a].ChangeCompany(this);
                    planes.Add(company.planes[a]);
                    Line_manager.AddVehicleToLine(planes.Last, scene);
                    Loyalty.Buy(planes.Last.Entity_base);
                }
            }
            company.planes.Clear();
            for (int a = company.ships.Count - 1; a >= 0; a--)
            {
                if (liquidate)
                    company.SellShip(company.ships[a], scene, null);
                else
                {
                    company.ships[a].ChangeCompany(this);
                    ships.Add(company.ships[a]);
                    Line_manager.AddVehicleToLine(ships.Last, scene);
                    Loyalty.Buy(ships.Last.Entity_base);
                }
            }
            company.ships.Clear();
            // The target's lines are discarded rather than carried over. Moved vehicles were
            // already registered into this company's lines one by one above.
            company.Line_manager = new LineManager();
            // Liquidation sells each hub through SellAHub, which also removes it from the target's
            // list and from the city. Merging changes each hub's owner and keeps it in its city.
            for (int a = company.hubs.Count - 1; a >= 0; a--)
            {
                if (liquidate)
                    company.SellAHub(scene.Cities[company.hubs[a].City], scene.Session);
                else
                {
                    company.hubs[a].ChangeCompany(this);
                    hubs.Add(company.hubs[a]);
                }
            }
            company.hubs.Clear();
            // Any money credited to the target by the sales above is dropped here, together with
            // its settled cash.
            company.Frame_balance = 0;
            company.Wealth = 0;
        }

        /// <summary>
        /// Moves the amount staged in Frame_balance into Wealth. Wealth does not change until this
        /// is called.
        /// </summary>
        public void ApplyWealth()
        {
            Wealth += Frame_balance;
            Frame_balance = 0;
        }

        #region Vehicles 

        public RoadVehicleUser GetRoadVehicle(int id) => road_vehicles[id];
        public TrainUser GetTrain(int id) => trains[id];
        public PlaneUser GetPlane(int id) => planes[id];
        public ShipUser GetShip(int id) => ships[id];

        #endregion

        public void ToggleCheats(bool cheats) => Cheats = cheats;

        /// <summary>
        /// Switches between AI and manual control. A new AI uses the session's think-step setting
        /// and the company's display name.
        /// </summary>
        public void ToggleAI(GameScene scene)
        {
            if (AI == null)
                AI = new IXVIRO.GameWorld.AI.CompanyAI(Session.GetAIThinkSteps(scene), Info.Name, scene.Session, this);
            else
                AI = null;
        }

        /// <summary>
        /// Monthly step. It records this month's value and statistics, rolls every metric over,
        /// charges interest and upkeep, settles stock loyalty, runs the AI, adds AI grants and pays
        /// dividends. Charges made after the roll-over land in the new month.
        /// </summary>
        public void NextMonth(GameScene scene)
        {
            // Unlocked shares are capped at the number of shares that exist, so the comparison at
            // the end only notices real growth in the shares on offer.
            int old_shares = Math.Min(Shares.Unlocked, Shares.Owners.Length);
            long val = GetValue(scene);
            if (val > 0 && scene.Session.Player == ID)
            {
                scene.Statistics.MaxLongCounter("mvalue", val);
                Main.Statistics.MaxLongCounter("mvalue", val);
            }
            // Value is written and rolled before the other metrics, so Age, which reads
            // Value.Months, moves forward by one month per call.
            Value.Write(val);
            Value.NextMonth();

            // Read before Balance.NextMonth rolls the month over, so the statistics below use the
            // month that is just ending. They are only kept for the player's own company and only
            // when the month ended positive.
            val = Balance.GetCurrentMonth();
            if (val > 0 && scene.Session.Player == ID)
            {
                scene.Statistics.ChangeLongCounter("money", val);
                Main.Statistics.ChangeLongCounter("money", val);
                scene.Statistics.MaxLongCounter("mmoney", val);
                Main.Statistics.MaxLongCounter("mmoney", val);
                long earning = Income_hubs.GetCurrentMonth() + Income_road_vehicles.GetCurrentMonth() + Income_trains.GetCurrentMonth() + Income_planes.GetCurrentMonth() + Income_ships.GetCurrentMonth();
                // "Made" is the sum of the five income categories. "Spent" is the rest of Balance.
                // Example: Balance 800 with 1000 earned gives -200 spent. Global statistics skip
                // Sandbox games, while the scene's statistics always record these values.
                if (scene.Settings.Game_mode != GameMode.Sandbox && scene.Session.Player == ID)
                {
                    Main.Statistics.ChangeLongCounter("mmade", earning);
                    Main.Statistics.ChangeLongCounter("mspent", Balance.GetCurrentMonth() - earning);
                }
                scene.Statistics.ChangeLongCounter("mmade", earning);
                scene.Statistics.ChangeLongCounter("mspent", Balance.GetCurrentMonth() - earning);
            }

            Balance.NextMonth();
            Grants.NextMonth();
            Vehicles_bought.NextMonth();
            Vehicles_sold.NextMonth();
            Shares_bought.NextMonth();
            Shares_sold.NextMonth();
            Dividends_got.NextMonth();
            Dividends_payed.NextMonth();
            Income_road_vehicles.NextMonth();
            Expense_road_vehicles.NextMonth();
            Expense_road_vehicles_servicing.NextMonth();
            Income_trains.NextMonth();
            Expense_trains.NextMonth();
            Expense_trains_servicing.NextMonth();
            Income_planes.NextMonth();
            Expense_planes.NextMonth();
            Expense_planes_servicing.NextMonth();
            Income_ships.NextMonth();
            Expense_ships.NextMonth();
            Expense_ships_servicing.NextMonth();
            Expense_loan.NextMonth();
            Income_hubs.NextMonth();
            Expense_hubs.NextMonth();
            Expense_infrastructure.NextMonth();
            Expense_pollution_tax.NextMonth();
            Passengers.NextMonth();

            // Interest is booked after the roll-over, so it falls into the new month's
            // Expense_loan and Balance.
            if (Loan > 0)
                AddExpenseLoan(GetLoanInterest());
            // Hub upkeep is summed as a positive total and then booked as one negative expense.
            long upkeep = 0;
            for (int a = 0; a < hubs.Count; a++)
                upkeep += hubs[a].GetUpkeep();
            AddExpenseHubs(-upkeep);
            // Each model whose stock for the month reached zero or below raises this company's
            // loyalty for that model by Vehicles_addition.
            for (int a = 0; a < inventory.Count; a++)
                if (inventory[a].Inventory <= 0)
                    Loyalty.AddVehicles(inventory[a].Vehicle, Vehicles_addition);
            // Clearing the entries makes the next month start again from the model's base stock
            // plus loyalty additions (see RegisterInventoty).
            inventory.Clear();
            AI?.NextMonth(this, scene);
            // AI companies get a monthly grant on difficulties above Easy, and Medium halves the
            // task count with integer division. Example: 5 tasks on Medium gives 2 times the
            // level-1 grant.
            if (AI != null && scene.Settings.AI_difficulty > AI_Difficulty.Easy)
            {
                int max_tasks = GameTasks.GetMaxTasks(this);
                if (scene.Settings.AI_difficulty == AI_Difficulty.Medium)
                    max_tasks /= 2;
                AddGrant(GameTasks.GetLastGrantPerLevel(1, scene) * max_tasks);
            }
            // Runs after interest and upkeep, but PayDividends reads Wealth, which those charges
            // have not reached yet because they are still staged in Frame_balance.
            PayDividends(scene);

            // Tells the player when more shares became available this month, comparing against the
            // capped count taken at the start.
            if (old_shares < Math.Min(Shares.Unlocked, Shares.Owners.Length) && scene.Session.Player == ID)
                NotificationPresets.NewSharesAreAvailable(this, scene);
        }
        /// <summary>
        /// Computes the dividend per share from settled cash and queues one dividend command for
        /// each share held by another company. A company holding three shares gets three commands.
        /// </summary>
        public void PayDividends(GameScene scene)
        {
            // The division is integer before the factor is applied. Example: Wealth 1,005,000 over
            // 10 shares gives 100,500, and a factor of 0.04 gives 4,020 per share. Negative or
            // zero results pay nothing.
            long paid = (long)(((Wealth / Shares.Owners.Length) * Shares.GetDividends()));
            if (paid <= 0)
                return;
            for (int a = 0; a < Shares.Owners.Length; a++)
                if (Shares.Owners[a] < ushort.MaxValue && Shares.Owners[a] != ID)
                    scene.Session.Commands.Add(new Commands.CommandDividends(ID, Shares.Owners[a], paid));
        }

        public void RegisterVehiclesAddition(int amount) => Vehicles_addition += amount;

        /// <summary>
        /// Total of income-side categories for the period, including vehicle and share sales and
        /// dividends received. The leading 0 has no effect on the sum.
        /// </summary>
        public long GetIncome(DateOffset offset)
        {
            return 0 + Income_road_vehicles.Get(offset) + Income_trains.Get(offset) + Income_planes.Get(offset) + Income_ships.Get(offset) +
                Vehicles_sold.Get(offset) + Income_hubs.Get(offset) + 
                Shares_sold.Get(offset) + Dividends_got.Get(offset);
        }
        public long GetIncomeLastMonth()
        {
            return 0 + Income_road_vehicles.GetLastMonth() + Income_trains.GetLastMonth() + Income_planes.GetLastMonth() + Income_ships.GetLastMonth() + 
                Vehicles_sold.GetLastMonth() + Income_hubs.GetLastMonth() + Shares_sold.GetLastMonth() + Dividends_got.GetLastMonth();
        }
        /// <summary>
        /// Total of expense-side categories. Because expenses are written as negative amounts, this
        /// total is normally zero or negative.
        /// </summary>
        public long GetExpenses(DateOffset offset)
        {
            return 0 + Expense_road_vehicles.Get(offset) + Expense_trains.Get(offset) + Expense_planes.Get(offset) + Expense_ships.Get(offset) + Expense_road_vehicles_servicing.Get(offset) + Expense_trains_servicing.Get(offset) + Expense_planes_servicing.Get(offset) + Expense_ships_servicing.Get(offset) + Expense_hubs.Get(offset) + Expense_infrastructure.Get(offset) + Expense_loan.Get(offset) + Expense_pollution_tax.Get(offset) +
                Vehicles_bought.Get(offset) + 
                Shares_bought.Get(offset) + Dividends_payed.Get(offset);
        }
        /// <summary>
        /// Monthly interest, returned as a negative amount. The monthly interest is divided down to
        /// steps of 10000, one step is added, and the result is scaled back up. With a loan of
        /// 1,000,000 and an interest setting of 5: 50,000 a year, 4,166 a month, 0 steps, +1 gives
        /// -10,000. An exact 20,000 a month gives -30,000.
        /// </summary>
        int GetLoanInterest() => -(int)(((Loan * MainData.Defaults.Loan_interest / 100) / 12 / 10000 + 1) * 10000);
        /// <summary>
        /// Removes the non-operating categories from Balance. Since those are signed, subtracting a
        /// cost adds it back. Example: 1000 earned, -200 hub costs and -500 for vehicles give
        /// Balance 300, and 300 + 200 + 500 = 1000 operating profit.
        /// </summary>
        public long GetOperatingProfit(DateOffset offset) => Balance.Get(offset) - Expense_hubs.Get(offset) - Expense_infrastructure.Get(offset) - Vehicles_bought.Get(offset) - Vehicles_sold.Get(offset) - Shares_bought.Get(offset) - Shares_sold.Get(offset);
        public long GetCurrentMonthBalance() => Balance.GetCurrentMonth() - Expense_hubs.GetCurrentMonth() - Expense_infrastructure.GetCurrentMonth() - Vehicles_bought.GetCurrentMonth() - Vehicles_sold.GetCurrentMonth() - Shares_bought.GetCurrentMonth() - Shares_sold.GetCurrentMonth();
        public long GetLastMonthBalance() => Balance.GetLastMonth() - Expense_hubs.GetLastMonth() - Expense_infrastructure.GetLastMonth() - Vehicles_bought.GetLastMonth() - Vehicles_sold.GetLastMonth() - Shares_bought.GetLastMonth() - Shares_sold.GetLastMonth();

        /// <summary>
        /// Net worth: cash, hubs, vehicles and infrastructure minus the loan.
        /// </summary>
        public long GetValue(GameScene scene)
        {
            long value = Wealth + GetHubsValue(scene) + GetVehiclesValue() - Loan + Value_infrastructure;
            // The value never drops below 100. Example: Wealth -500, hubs 200, vehicles 100, loan
            // 1000 gives -1200, which is raised to 100.
            if (value < 100)
                return 100;
            else
                return value;
        }
        /// <summary>
        /// The loan is added back, so a buyer pays for the assets before the debt is subtracted.
        /// </summary>
        public long GetBuyoutCost(GameScene scene) => GetValue(scene) + Loan;

        /// <summary>
        /// Each hub counts its base price plus its level times the level cost, plus each building's
        /// level times its cost. Empty building slots are null and are skipped. The sum is scaled
        /// by the session's inflation factor.
        /// </summary>
        public long GetHubsValue(GameScene scene)
        {
            long result = 0;
            for (int a = 0; a < hubs.Count; a++)
            {
                // Example: a level-2 hub adds 2 × Hub_level_cost + Hub_price before its buildings
                // are counted.
                result += hubs[a].Level * MainData.Defaults.Hub_level_cost + MainData.Defaults.Hub_price;
                for (int b = 0; b < hubs[a].Buildings.Length; b++)
                    if (hubs[a].Buildings[b] != null)
                        result += hubs[a].Buildings[b].Level * hubs[a].Buildings[b].Entity.Cost;
            }
            return (long)(result * scene.Session.GetInflationAdjust());
        }
        /// <summary>
        /// Sums each vehicle's own value without the price adjustment that SellVehicle applies when
        /// a vehicle is actually sold.
        /// </summary>
        public long GetVehiclesValue()
        {
            long result = 0;
            for (int a = 0; a < road_vehicles.Count; a++)
                result += road_vehicles[a].GetValue();
            for (int a = 0; a < trains.Count; a++)
                result += trains[a].GetValue();
            for (int a = 0; a < planes.Count; a++)
                result += planes[a].GetValue();
            for (int a = 0; a < ships.Count; a++)
                result += ships[a].GetValue();
            return result;
        }

        /// <summary>
        /// Per-frame step. Bankrupt companies keep their cash at zero and do nothing else. Other
        /// companies run their AI.
        /// </summary>
        public void Update(GameScene scene)
        {
            CheckIfBankrupt(scene);
            if (Bankrupt)
            {
                Wealth = 0;
                Frame_balance = 0;
                return;
            }
            AI?.Update(this, scene);
        }

        #region Transactions

        /// <summary>
        /// Each transaction below takes the company lock, so concurrent callers cannot interleave
        /// updates to Frame_balance and the metrics. The amount is stored with its sign as given.
        /// BuyShares(Company, ...) passes a negative price.
        /// </summary>
        public void BuyShares(long amount)
        {
            lock (this)
            {
                Balance.Write(amount);
                Shares_bought.Write(amount);
                Frame_balance += amount;
            }
        }
        public void SellShares(long amount)
        {
            lock (this)
            {
                Balance.Write(amount);
                Shares_sold.Write(amount);
                Frame_balance += amount;
            }
        }
        public void GetDividends(long amount)
        {
            lock (this)
            {
                Balance.Write(amount);
                Dividends_got.Write(amount);
                Frame_balance += amount;
            }
        }
        public void PayDividends(long amount)
        {
            lock (this)
            {
                Balance.Write(amount);
                Dividends_payed.Write(amount);
                Frame_balance += amount;
            }
        }
        public void AddGrant(long amount)
        {
            lock (this)
            {
                Balance.Write(amount);
                Grants.Write(amount);
                Frame_balance += amount;
            }
        }

        #region Hub Manager

        /// <summary>
        /// Creates the manager for the hub, charges the manager price as a hub expense, and applies
        /// the company's default preset when one is stored. Unlike most charges, this one is not
        /// skipped when Cheats is set.
        /// </summary>
        public void HireHubManager(Hub hub, GameScene scene)
        {
            HubManager manager = new HubManager(hub, scene.Session);
            lock (this)
            {
                Frame_balance -= MainData.Defaults.Hub_manager_price;
                Balance.Write(-MainData.Defaults.Hub_manager_price);
                Expense_hubs.Write(-MainData.Defaults.Hub_manager_price);
            }
            // The preset is applied after the charge. Without a stored preset the manager keeps
            // whatever HubManager sets up by default.
            if (manager_default != null)
                manager.ApplyPreset(manager_default, scene);
        }

        #endregion

        /// <summary>
        /// Charges pollution tax on a positive income amount. Part of it can go to the company that
        /// owns the first hub of the vehicle's route, when that is another company.
        /// </summary>
        public void GenerateTax(long amount, VehicleBaseUser vehicle, GameScene scene)
        {
            if (amount <= 0)
                return;
            long extra_tax = 0;
            ushort extra_company = 0;
            lock (this)
            {
                // The tax percentage depends on last month's income, and is then applied to this
                // amount. Example: amount 1000 at 10 percent gives 100.
                long tax = MainData.Defaults.GetPollutionTax(GetIncomeLastMonth());
                tax = (amount * tax) / 100;
                // When the route starts at another company's hub, that company gets a share of
                // what is left after tax. Example: (1000 - 100) × 0.2 = 180, so the total tax
                // becomes 280.
                if (vehicle.Route.Current.Hubs.Count > 0 && vehicle.Route.Current.Hubs[0].Company != ID)
                {
                    extra_company = vehicle.Route.Current.Hubs[0].Company;
                    // The rate comes from the route's GetExtraTax. A zero or negative result adds
                    // nothing and pays the hub owner nothing.
                    extra_tax = (long)((amount - tax) * vehicle.Route.Current.GetExtraTax());
                    if (extra_tax > 0)
                        tax += extra_tax;
                }
                if (tax > 0)
                {
                    // A managed hub pays the tax from its manager's account instead of the
                    // company's. The vehicle's own balance is charged in both cases.
                    if (vehicle.Hub.Manager != null)
                        vehicle.Hub.Manager.AddIncome(-tax);
                    else
                    {
                        Frame_balance -= tax;
                        Balance.Write(-tax);
                        Expense_pollution_tax.Write(-tax);
                    }
                    vehicle.Balance.Write(-tax);
                }
            }
            // The payment to the other company happens after this company's lock is released, so
            // only one company lock is held at a time.
            if (extra_tax > 0)
                scene.Session.Companies[extra_company].AddIncomeHubs(extra_tax, scene);
        }

        /// <summary>
        /// The vehicle's balance always records the income. The company's accounts only record it
        /// when the vehicle's hub has no manager.
        /// </summary>
        public void AddIncome(long amount, VehicleBaseUser vehicle)
        {
            lock (this)
            {
                vehicle.Balance.Write(amount);
                // Income from vehicles at a managed hub goes only to the manager, so it does not
                // appear in this company's Balance or income categories.
                if (vehicle.Hub.Manager != null)
                    vehicle.Hub.Manager.AddIncome(amount);
                else
                {
                    Balance.Write(amount);
                    Frame_balance += amount;
                    // Any vehicle that is not a road vehicle, plane or ship is counted as train
                    // income.
                    if (vehicle is RoadVehicleUser)
                        Income_road_vehicles.Write(amount);
                    else if (vehicle is PlaneUser)
                        Income_planes.Write(amount);
                    else if (vehicle is ShipUser)
                        Income_ships.Write(amount);
                    else
                        Income_trains.Write(amount);
                }
            }
        }
        /// <summary>
        /// Expense amounts are expected to be negative. With a manager present the expense is
        /// charged to the manager and the method returns before any category is written.
        /// </summary>
        public void AddExpense(long amount, VehicleBaseUser vehicle)
        {
            lock (this)
            {
                // When Cheats is set, neither the vehicle nor the company is charged, but the
                // category metric below still records the cost.
                if (!Cheats)
                {
                    vehicle.Balance.Write(amount);
                    if (vehicle.Hub.Manager != null)
                    {
                        vehicle.Hub.Manager.AddIncome(amount);
                        return;
                    }
                    Balance.Write(amount);
                    Frame_balance += amount;
                }
                if (vehicle is RoadVehicleUser)
                    Expense_road_vehicles.Write(amount);
                else if (vehicle is PlaneUser)
                    Expense_planes.Write(amount);
                else if (vehicle is ShipUser)
                    Expense_ships.Write(amount);
                else
                    Expense_trains.Write(amount);
            }
        }
        /// <summary>
        /// Same flow as AddExpense, but it records servicing costs in the servicing categories.
        /// </summary>
        public void AddExpenseServicing(long amount, VehicleBaseUser vehicle)
        {
            lock (this)
            {
                if (!Cheats)
                {
                    vehicle.Balance.Write(amount);
                    if (vehicle.Hub.Manager != null)
                    {
                        vehicle.Hub.Manager.AddIncome(amount);
                        return;
                    }
                    Balance.Write(amount);
                    Frame_balance += amount;
                }
                if (vehicle is RoadVehicleUser)
                    Expense_road_vehicles_servicing.Write(amount);
                else if (vehicle is PlaneUser)
                    Expense_planes_servicing.Write(amount);
                else if (vehicle is ShipUser)
                    Expense_ships_servicing.Write(amount);
                else
                    Expense_trains_servicing.Write(amount);
            }
        }
        /// <summary>
        /// Books loan interest. GetLoanInterest already supplies it as a negative int.
        /// </summary>
        public void AddExpenseLoan(int amount)
        {
            lock (this)
            {
                if (!Cheats)
                {
                    Balance.Write(amount);
                    Frame_balance += amount;
                }
                Expense_loan.Write(amount);
            }
        }
        public void AddIncomeHubs(long amount, GameScene scene)
        {
            lock (this)
            {
                if (!Cheats)
                {
                    Balance.Write(amount);
                    Frame_balance += amount;
                }
                Income_hubs.Write(amount);
            }
        }
        public void AddExpenseHubs(long amount)
        {
            lock (this)
            {
                if (!Cheats)
                {
                    Balance.Write(amount);
                    Frame_balance += amount;
                }
                Expense_hubs.Write(amount);
            }
        }
        public void AddExpenseInfrastructure(long amount)
        {
            lock (this)
            {
                if (!Cheats)
                {
                    Balance.Write(amount);
                    Frame_balance += amount;
                }
                Expense_infrastructure.Write(amount);
            }
        }
        /// <summary>
        /// The amount is clamped to the room left under Max_loan. Example: a limit of 10,000,000
        /// with 9,500,000 owed caps a request of 1,000,000 at 500,000. The money is credited even
        /// when Cheats is set, and it is not recorded in Balance.
        /// </summary>
        public void BorrowLoan(long amount)
        {
            amount = Math.Min(amount, MainData.Defaults.Max_loan - Loan);
            if (amount <= 0)
                return;
            lock (this)
            {
                Loan += amount;
                Frame_balance += amount;
            }
        }
        /// <summary>
        /// Repays at most the outstanding loan. A zero or negative amount does nothing.
        /// </summary>
        public void PayBackLoan(long amount)
        {
            amount = Math.Min(amount, Loan);
            if (amount <= 0)
                return;
            lock (this)
            {
                Loan -= amount;
                // With Cheats the debt goes down without taking cash.
                if (!Cheats)
                    Frame_balance -= amount;
            }
        }

        /// <summary>
        /// Locks the Passengers metric rather than the company, so counting passengers does not
        /// wait on money transactions.
        /// </summary>
        public void RegisterPassengers(long amount)
        {
            lock (Passengers)
                Passengers.Write(amount);
        }

        #endregion

        #region Buying/Selling

        #region Company Assets

        /// <summary>
        /// Takes over the first hub of the city from its current owner. The seller receives a tenth
        /// of the price as hub income while the buyer pays the full price. Example: a price of
        /// 500,000 credits the seller 50,000. The hub stays in the city's list and only its company
        /// changes.
        /// </summary>
        public Hub BuyoutHub(City city, Session session, long price)
        {
            // The city must already have at least one hub. Buying back one's own hub returns it
            // without charging anything.
            Hub hub = city.User.Hubs[0];
            Company original_owner = session.Companies[hub.Company];
            if (original_owner == this)
                return hub;
            if (original_owner.ID == session.Player)
                NotificationPresets.AddHubBought(hub, session.Scene);
            // The seller's income is booked before the transfer so it lands in the seller's
            // accounts.
            original_owner.AddIncomeHubs(price / 10, session.Scene);
            AddExpenseHubs(-price);
            original_owner.hubs.Remove(hub);
            hub.ChangeCompany(this);
            hubs.Add(hub);
            // Every vehicle based at the hub moves to this company's fleet and lines. Loyalty goes
            // up for the buyer and down for the seller.
            for (int a = 0; a < hub.Vehicles.Count; a++)
            {
                VehicleBaseUser vehicle = hub.Vehicles[a];
                vehicle.ChangeCompany(this);
                Line_manager.AddVehicleToLine(vehicle, session.Scene);
                if (vehicle is RoadVehicleUser rvehicle)
                {
                    original_owner.road_vehicles.Remove(rvehicle);
                    road_vehicles.Add(rvehicle);
                    Loyalty.Buy(rvehicle.Entity);
                    original_owner.Loyalty.Sell(rvehicle.Entity);
                }
                else if (vehicle is TrainUser tvehicle)
                {
                    original_owner.trains.Remove(tvehicle);
                    trains.Add(tvehicle);
                    Loyalty.Buy(tvehicle.Entity);
                    original_owner.Loyalty.Sell(tvehicle.Entity);
                }
                else if (vehicle is PlaneUser pvehicle)
                {
                    original_owner.planes.Remove(pvehicle);
                    planes.Add(pvehicle);
                    Loyalty.Buy(pvehicle.Entity);
                    original_owner.Loyalty.Sell(pvehicle.Entity);
                }
                else if (vehicle is ShipUser svehicle)
                {
                    original_owner.ships.Remove(svehicle);
                    ships.Add(svehicle);
                    Loyalty.Buy(svehicle.Entity);
                    original_owner.Loyalty.Sell(svehicle.Entity);
                }
            }
            return hub;
        }

        /// <summary>
        /// Returns this company's existing hub in the city if there is one, so buying twice does
        /// not create a second hub or charge twice.
        /// </summary>
        public Hub BuyHub(City city, Session session)
        {
            Hub hub = city.User.GetHub(ID);
            if (hub != null)
                return hub;
            hub = new Hub(city, this);
            hubs.Add(hub);
            city.User.Hubs.Add(hub);
            // The base price is scaled by the session's price factor. Cheats make the hub free.
            if (!Cheats)
                AddExpenseHubs(-(long)(MainData.Defaults.Hub_price * session.GetPriceAdjust()));
            return hub;
        }

        /// <summary>
        /// Sells every vehicle at this company's hub in the city through a sell command, refunds
        /// the manager price if the hub has a manager, and then removes and destroys the hub.
        /// Nothing happens when this company has no hub there.
        /// </summary>
        public void SellAHub(City city, Session session)
        {
            Hub hub = city.User.GetHub(ID);
            if (hub == null)
                return;
            // Iterates from the end so the remaining indices stay valid if each sale removes its
            // vehicle from the hub's list.
            for (int a = hub.Vehicles.Count - 1; a >= 0; a--)
            {
                Commands.CommandSell cmd = new Commands.CommandSell(hub.Vehicles[a]);
                cmd.Apply(session.Scene);
            }
            // Getting rid of the manager refunds the full Hub_manager_price as hub income.
            if (hub.Manager != null)
            {
                hub.Manager.Destroy(session);
                AddIncomeHubs(MainData.Defaults.Hub_manager_price, session.Scene);
            }
            hubs.Remove(hub);
            city.User.Hubs.Remove(hub);
            hub.Destroy(this, session.Scene);
        }

        /// <summary>
        /// Price is read before LevelUp, so it is the cost of the level being bought.
        /// </summary>
        public void UpgradeHub(Hub hub, Session session, bool force = false)
        {
            long price = hub.GetNextLevelPrice(session);
            // A company in debt cannot upgrade unless Cheats is set or force is passed. With
            // Cheats the upgrade is free.
            if (Wealth < 0 && !Cheats && !force)
                return;
            if (!Cheats)
                AddExpenseHubs(-price);
            hub.LevelUp();
        }
        /// <summary>
        /// Lowers the level without any refund.
        /// </summary>
        public void DowngradeHub(Hub hub, Session session) => hub.LevelDown();

        #endregion

        #region Vehicles

        /// <summary>
        /// Limits how concentrated an AI fleet of one kind may become. Human players and AI
        /// companies with fewer than 40 vehicles in total are never limited.
        /// </summary>
        public bool AICanBuyVehicle(VehicleBaseEntity entity)
        {
            // The 40 here counts all vehicle kinds together. The 40 in the final check only counts
            // vehicles of the same kind as the entity.
            if (AI == null || Vehicles < 40)
                return true;
            // A generated company may also refuse models that its own rules reject.
            if (Info is CompanyGenerated gen && !gen.VehicleIsValid(entity))
                return false;
            // same counts vehicles of this exact model. other counts vehicles of the same tier,
            // including the exact model. total counts all vehicles of this kind. Any entity that
            // is not a road vehicle, train or plane is compared against the ships.
            int same = 0;
            int other = 0;
            int total = 0;
            if (entity is RoadVehicleEntity rv)
            {
                for (int a = 0; a < road_vehicles.Count; a++)
                {
                    total++;
                    if (road_vehicles[a].Entity == rv)
                    {
                        other++;
                        same++;
                    }
                    else if (road_vehicles[a].Entity.Tier == rv.Tier)
                        other++;
                }
            }
            else if (entity is TrainEntity t)
            {
                for (int a = 0; a < trains.Count; a++)
                {
                    total++;
                    if (trains[a].Entity == t)
                    {
                        other++;
                        same++;
                    }
                    else if (trains[a].Entity.Tier == t.Tier)
                        other++;
                }
            }
            else if (entity is PlaneEntity p)
            {
                for (int a = 0; a < planes.Count; a++)
                {
                    total++;
                    if (planes[a].Entity == p)
                    {
                        other++;
                        same++;
                    }
                    else if (planes[a].Entity.Tier == p.Tier)
                        other++;
                }
            }
            else
            {
                for (int a = 0; a < ships.Count; a++)
                {
                    total++;
                    if (ships[a].Entity == entity)
                    {
                        other++;
                        same++;
                    }
                    else if (ships[a].Entity.Tier == entity.Tier)
                        other++;
                }
            }
            // Example: with 60 trains, 14 of this model and 19 of its tier pass (14 < 15 and 19 <
            // 20), while a 15th of this model fails.
            return total < 40 || (same < total / 4 && other < total / 3);
        }

        public void AddPlane(PlaneUser user) => planes.Add(user);
        public void AddRoadVehicle(RoadVehicleUser user) => road_vehicles.Add(user);
        public void AddTrain(TrainUser user) => trains.Add(user);
        public void AddShip(ShipUser user) => ships.Add(user);
        /// <summary>
        /// The new vehicle is added to the fleet list before BuyVehicle charges for it and
        /// registers it at its hub.
        /// </summary>
        public PlaneUser BuyPlane(BuyVehicleSettings settings, HubManager manager)
        {
            PlaneUser user = new PlaneUser(ID, settings);
            planes.Add(user);
            BuyVehicle(user, settings, manager);
            return user;
        }
        public RoadVehicleUser BuyRoadVehicle(BuyVehicleSettings settings, HubManager manager)
        {
            RoadVehicleUser user = new RoadVehicleUser(ID, settings);
            road_vehicles.Add(user);
            BuyVehicle(user, settings, manager);
            return user;
        }
        public TrainUser BuyTrain(BuyVehicleSettings settings, HubManager manager)
        {
            TrainUser user = new TrainUser(ID, settings);
            trains.Add(user);
            BuyVehicle(user, settings, manager);
            return user;
        }
        public ShipUser BuyShip(BuyVehicleSettings settings, HubManager manager)
        {
            ShipUser user = new ShipUser(ID, settings);
            ships.Add(user);
            BuyVehicle(user, settings, manager);
            return user;
        }
        /// <summary>
        /// Registers the vehicle at its hub, charges the price to the manager or to the company
        /// (free with Cheats on the company path), then updates loyalty and takes one unit from
        /// this month's stock.
        /// </summary>
        void BuyVehicle(VehicleBaseUser user, BuyVehicleSettings settings, HubManager manager)
        {
            settings.Hub.Vehicles.Add(user);
            // The manager path is charged even when Cheats is set.
            if (manager != null)
                manager.AddIncome(-settings.Price);
            else if (!Cheats)
            {
                Vehicles_bought.Write(-settings.Price);
                Balance.Write(-settings.Price);
                Frame_balance -= settings.Price;
            }
            Loyalty.Buy(user.Entity_base);
            RegisterInventoty(user.Entity_base);
        }

        /// <summary>
        /// The vehicle is removed from the fleet list before SellVehicle, even if SellVehicle then
        /// returns early for an already destroyed vehicle.
        /// </summary>
        public void SellPlane(PlaneUser user, GameScene scene, HubManager manager)
        {
            planes.Remove(user);
            SellVehicle(user, user.Entity, scene, manager);
        }
        public void SellRoadVehicle(RoadVehicleUser user, GameScene scene, HubManager manager)
        {
            road_vehicles.Remove(user);
            SellVehicle(user, user.Entity, scene, manager);
        }
        public void SellTrain(TrainUser user, GameScene scene, HubManager manager)
        {
            trains.Remove(user);
            SellVehicle(user, user.Entity, scene, manager);
        }
        public void SellShip(ShipUser user, GameScene scene, HubManager manager)
        {
            ships.Remove(user);
            SellVehicle(user, user.Entity, scene, manager);
        }
        /// <summary>
        /// Credits the vehicle's value, scaled by the session's price factor, to the manager or to
        /// the company. It then destroys the vehicle, lowers loyalty and returns one unit to this
        /// month's stock.
        /// </summary>
        void SellVehicle(VehicleBaseUser user, VehicleBaseEntity entity, GameScene scene, HubManager manager)
        {
            // Prevents a second sale of a vehicle that has already been destroyed. Without this
            // the company would be credited twice.
            if (user.Destroyed)
                return;
            user.InvalidateBestPaths();
            long value = (long)(user.GetValue() * scene.Session.GetPriceAdjust());
            if (manager != null)
                manager.AddIncome(value);
            else if (!Cheats)
            {
                Vehicles_sold.Write(value);
                Balance.Write(value);
                Frame_balance += value;
            }
            user.Destroy(scene);
            Loyalty.Sell(user.Entity_base);
            UnregisterInventoty(user.Entity_base);
        }

        #endregion

        #endregion

        public Hub GetHub(int id) => hubs[id];
        /// <summary>
        /// Prefixes the display name with a tag built from the company ID.
        /// </summary>
        public string GetName() => $"<!cc_{ID}> {Info.Name}";

        #region Inventory

        /// <summary>
        /// Returns one unit of a model to this month's stock. The first sale of a model in a month
        /// creates an entry at its base stock plus loyalty additions plus one.
        /// </summary>
        public void UnregisterInventoty(VehicleBaseEntity entity)
        {
            for (int a = 0; a < inventory.Count; a++)
                if (inventory[a].Vehicle == entity)
                {
                    inventory[a].GiveBackOne();
                    return;
                }
            inventory.Add(new VehiclesInventory(entity, entity.Inventory + Loyalty.GetAdditions(entity) + 1));
        }
        /// <summary>
        /// Takes one unit of a model from this month's stock. Example: base stock 5 with 2 loyalty
        /// additions gives an entry of 6 after the first purchase.
        /// </summary>
        public void RegisterInventoty(VehicleBaseEntity entity)
        {
            for (int a = 0; a < inventory.Count; a++)
                if (inventory[a].Vehicle == entity)
                {
                    inventory[a].TakeOne();
                    return;
                }
            inventory.Add(new VehiclesInventory(entity, entity.Inventory + Loyalty.GetAdditions(entity) - 1));
        }
        /// <summary>
        /// Gives how many units of a model this company can still buy this month. The month's entry
        /// is used when there is one, otherwise base stock plus loyalty additions.
        /// </summary>
        public int GetInventory(VehicleBaseEntity entity, Country country, GameScene scene)
        {
            // No entity, or the Discover mode, means unlimited stock.
            if (entity == null || scene.Settings.Game_mode == GameMode.Discover)
                return int.MaxValue;
            // The Local_stock buff only applies when the model's maker is from the given country.
            if (country != null && entity.Company.Entity.Country.Item == country)
            {
                CountryBuff buff = country.Buff;
                if (buff != null && buff.Buff == BuffType.Local_stock)
                {
                    // The bonus is a percentage of base stock plus loyalty additions, rounded down
                    // by the cast to int. Example: 7 at 0.5 gives 3, so a fresh model shows 10 and
                    // an entry at 4 shows 7.
                    int additions = (int)((decimal)(entity.Inventory + Loyalty.GetAdditions(entity)) * buff.Percent);
                    for (int a = 0; a < inventory.Count; a++)
                        if (inventory[a].Vehicle == entity)
                            return Math.Max(inventory[a].Inventory + additions, 0);
                    // No entry means nothing was bought this month, so the full stock plus the
                    // bonus is available.
                    return entity.Inventory + Loyalty.GetAdditions(entity) + additions;
                }
            }
            for (int a = 0; a < inventory.Count; a++)
                if (inventory[a].Vehicle == entity)
                    return Math.Max(inventory[a].Inventory, 0);
            // Without an entry the result is not clamped. Entry values are clamped at 0 above
            // because purchases can take stock below zero.
            return entity.Inventory + Loyalty.GetAdditions(entity);
        }

        #endregion

        public void OverrideInfo(ICompanyInfo info) => Info = info;

        /// <summary>
        /// Picks the first company color whose RGB vector is longer than 0.6, so very dark colors
        /// are skipped. For example, (0, 0, 0.5) has length 0.5 and is rejected. If both are too
        /// dark, the default label color is used.
        /// </summary>
        public Color GetGridColor()
        {
            if (Info.Color_main.ToVector3().Length() > 0.6)
                return Info.Color_main;
            else if (Info.Color_secondary.ToVector3().Length() > 0.6)
                return Info.Color_secondary;
            else
                return LabelPresets.Color_main;
        }

        /// <summary>
        /// Prefers the first hub with the headquarters building, otherwise the first hub. Returns
        /// null when the company has no hubs.
        /// </summary>
        public Hub GetMostImportantHub()
        {
            if (hubs.Count == 0)
                return null;
            // If no building is named "building_headquarters", the first building definition is
            // used for the search instead.
            BuildingEntity b = MainData.Buildings[0];
            for (int a = 0; a < MainData.Buildings.Length; a++)
                if (MainData.Buildings[a].Name == "building_headquarters")
                {
                    b = MainData.Buildings[a];
                    break;
                }
            for (int a = 0; a < hubs.Count; a++)
                if (hubs[a].HasBuilding(b))
                    return hubs[a];
            return hubs[0];
        }

        #endregion

        #region Saving

        /// <summary>
        /// The field order here is the save format. SetData reads the same fields in the same
        /// order, so a change on one side needs the same change on the other.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += Wealth;
            stream += Cheats;
            stream += Loan;
            stream += (byte)speed;

            stream += Frame_balance;
            stream += Owner;
            // A type tag comes before the company info: 1 for a data entity saved by reference, 2
            // for custom, 3 for generated, 0 for anything else, with no data after it.
            if (Info is CompanyEntity entity)
            {
                stream += (byte)1;
                header.SaveEntity(stream, entity);
            }
            else if (Info is CompanyCustom custom)
            {
                stream += (byte)2;
                custom.GetData(header, stream);
            }
            else if (Info is CompanyGenerated gen)
            {
                stream += (byte)3;
                gen.GetData(header, stream);
            }
            else
                stream += (byte)0;
            Loyalty.GetData(header, stream);
            Value.GetData(header, stream);
            Balance.GetData(header, stream);
            Grants.GetData(header, stream);
            Vehicles_bought.GetData(header, stream);
            Vehicles_sold.GetData(header, stream);
            Shares_bought.GetData(header, stream);
            Shares_sold.GetData(header, stream);
            Dividends_got.GetData(header, stream);
            Dividends_payed.GetData(header, stream);
            Income_road_vehicles.GetData(header, stream);
            Expense_road_vehicles.GetData(header, stream);
            Expense_road_vehicles_servicing.GetData(header, stream);
            Income_trains.GetData(header, stream);
            Expense_trains.GetData(header, stream);
            Expense_trains_servicing.GetData(header, stream);
            Income_planes.GetData(header, stream);
            Expense_planes.GetData(header, stream);
            Expense_planes_servicing.GetData(header, stream);
            Income_ships.GetData(header, stream);
            Expense_ships.GetData(header, stream);
            Expense_ships_servicing.GetData(header, stream);
            Expense_loan.GetData(header, stream);
            Income_hubs.GetData(header, stream);
            Expense_hubs.GetData(header, stream);
            Expense_infrastructure.GetData(header, stream);
            Expense_pollution_tax.GetData(header, stream);
            Passengers.GetData(header, stream);
            stream += hubs.Count;
            for (int a = 0; a < hubs.Count; a++)
                hubs[a].GetData(header, stream);
            stream += inventory.Count;
            for (int a = 0; a < inventory.Count; a++)
                inventory[a].GetData(header, stream);
            Line_manager.GetData(header, stream);
            Shares.GetData(header, stream);
            // The preset is written with a length prefix, and a length of 0 marks that there is no
            // preset.
            if (manager_default != null)
            {
                stream += manager_default.Length;
                ((PriraVio.IO.SavingStream)stream).AddBytes(manager_default);
            }
            else
                stream += 0;
        }
        /// <summary>
        /// Written after every company's main data so that SetDataLate can rebuild the AI once all
        /// companies are loaded. A flag says whether AI data follows.
        /// </summary>
        public void GetDataLate(SavingHeader header, SavingStream stream)
        { 
            if (AI != null)
            {
                stream += true;
                AI.GetData(header, stream);
            }
            else
                stream += false;
        }

        /// <summary>
        /// Reads the fields in the order GetData writes them. Fields added to the format later are
        /// only read when the save's game version is new enough, and otherwise start empty.
        /// </summary>
        public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            // Not stored in saves, so every load starts the loyalty increment over at 1.
            Vehicles_addition = 1;
            Wealth = (long)stream;
            Cheats = (bool)stream;
            Loan = (long)stream;
            speed = (Session.PlaySpeed)(byte)stream;
            Frame_balance = (long)stream;
            // Older saves do not store an owner, so the company is treated as owning itself.
            if (header.Version_game >= new Version(0, 2, 0))
                Owner = (ushort)stream;
            else
                Owner = ID;

            // With tag 0 Info is left unchanged. A saved entity that cannot be resolved falls back
            // to the first company definition.
            byte type = (byte)stream;
            if (type == 1)
                Info = header.LoadEntity<CompanyEntity>(stream) ?? MainData.Companies[0];
            else if (type == 2)
                Info = new CompanyCustom(header, stream, scene);
            else if (type == 3)
                Info = new CompanyGenerated(header, stream, scene);

            Loyalty = new CompanyLoyalty(header, stream, scene);
            Value = new YearlyMetrics(header, stream, scene);
            Balance = new YearlyMetrics(header, stream, scene);
            // Each version gate must match the point where the field was added to the format.
            // Otherwise every later read would be misaligned.
            if (header.Version_game >= new Version(0, 1, 14))
                Grants = new YearlyMetrics(header, stream, scene);
            else
                Grants = new YearlyMetrics();
            Vehicles_bought = new YearlyMetrics(header, stream, scene);
            Vehicles_sold = new YearlyMetrics(header, stream, scene);
            if (header.Version_game >= new Version(1, 1, 3))
            {
                Shares_bought = new YearlyMetrics(header, stream, scene);
                Shares_sold = new YearlyMetrics(header, stream, scene);
                Dividends_got = new YearlyMetrics(header, stream, scene);
                Dividends_payed = new YearlyMetrics(header, stream, scene);
            }
            else
            {
                Shares_bought = new YearlyMetrics();
                Shares_sold = new YearlyMetrics();
                Dividends_got = new YearlyMetrics();
                Dividends_payed = new YearlyMetrics();
            }
            Income_road_vehicles = new YearlyMetrics(header, stream, scene);
            Expense_road_vehicles = new YearlyMetrics(header, stream, scene);
            Expense_road_vehicles_servicing = new YearlyMetrics(header, stream, scene);
            Income_trains = new YearlyMetrics(header, stream, scene);
            Expense_trains = new YearlyMetrics(header, stream, scene);
            Expense_trains_servicing = new YearlyMetrics(header, stream, scene);
            Income_planes = new YearlyMetrics(header, stream, scene);
            Expense_planes = new YearlyMetrics(header, stream, scene);
            Expense_planes_servicing = new YearlyMetrics(header, stream, scene);
            Income_ships = new YearlyMetrics(header, stream, scene);
            Expense_ships = new YearlyMetrics(header, stream, scene);
            Expense_ships_servicing = new YearlyMetrics(header, stream, scene);
            Expense_loan = new YearlyMetrics(header, stream, scene);
            if (header.Version_game >= new Version(0, 2, 0))
                Income_hubs = new YearlyMetrics(header, stream, scene);
            else
                Income_hubs = new YearlyMetrics();
            Expense_hubs = new YearlyMetrics(header, stream, scene);
            Expense_infrastructure = new YearlyMetrics(header, stream, scene);
            if (header.Version_game >= new Version(0, 1, 16))
                Expense_pollution_tax = new YearlyMetrics(header, stream, scene);
            else
                Expense_pollution_tax = new YearlyMetrics();
            if (header.Version_game >= new Version(0, 1, 14))
                Passengers = new YearlyMetrics(header, stream, scene);
            else
                Passengers = new YearlyMetrics();

            // Hubs are added to the empty list made by the constructor. Each hub is built with
            // this company as its owner.
            int count = (int)stream;
            hubs.EnsureCapacity(count);
            for (int a = 0; a < count; a++)
                hubs.Add(new Hub(this, header, stream, scene));
            count = (int)stream;
            inventory.EnsureCapacity(count);
            for (int a = 0; a < count; a++)
            {
                // Entries whose model can no longer be resolved are read to keep the stream
                // aligned, but are dropped.
                VehiclesInventory inv = new VehiclesInventory(header, stream);
                if (inv.Vehicle != null)
                    inventory.Add(inv);
            }
            // Older saves get an empty line manager. SetDataLate regenerates the lines in both
            // cases.
            if (header.Version_game >= new Version(0, 2, 3))
                Line_manager.SetData(header, stream, scene);
            else
                Line_manager = new LineManager();
            // Saves without share data keep the share-0 assignment made in the constructor.
            if (header.Version_game >= new Version(1, 1, 1))
                Shares.SetData(header, stream, scene);

            // A stored length of 0 means no preset. Otherwise that many raw bytes are copied out
            // of the stream.
            if (header.Version_game >= new Version(1, 1, 2))
            {
                int length = (int)stream;
                if (length > 0)
                    manager_default = ((PriraVio.IO.ReadingStream)stream).GetSection(length).ToArray();
                else
                    manager_default = null;
            }
            else
                manager_default = null;
        }
        /// <summary>
        /// Second loading pass, run after all companies exist. It restores the AI if one was saved,
        /// rebuilds lines and loyalty, tells share owners about their shares, recomputes bankruptcy
        /// and reapplies building buffs.
        /// </summary>
        public void SetDataLate(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            if ((bool)stream)
                AI = new IXVIRO.GameWorld.AI.CompanyAI(header, stream, scene, this);
            Line_manager.GenerateLines(this, scene);
            Loyalty.Recalculate(this);
            Shares.InformOwners(scene);

            // At load time a company that still owns hubs is not treated as bankrupt even with
            // negative cash and no vehicles, which the runtime check does not allow.
            Bankrupt = Owner != ID || (Wealth < 0 && Vehicles == 0 && Hubs == 0);
            // Empty building slots are null and are skipped. The buffs are applied again because
            // they are not part of the saved data read here.
            for (int a = 0; a < Hubs; a++)
                for (int b = 0; b < hubs[a].Buildings.Length; b++)
                    hubs[a].Buildings[b]?.ApplyBuffs(hubs[a], scene);
        }

        #endregion
    }
}
