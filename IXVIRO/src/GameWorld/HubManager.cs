/*
 * Runs one hub's automated manager. It holds the hub's own cash and monthly income, scans the hub
 * city's destinations for poorly served or indirectly reached cities, picks a vehicle brand and
 * type for each, queues the result as a GeneratedPlan, and applies queued plans once they are
 * affordable and in stock. Update is driven every tick, while NextMonth refreshes lines, moves
 * surplus cash to the owning company, closes the month and ages queued plans. TransferFunds pays
 * that surplus to the owner, taxes it and issues dividend commands. GetData/SetData save and load
 * the full state with version-gated fields, and GetPresetDataArray/ApplyPreset copy only the
 * settings through a CommandEditHubManager.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.AI;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Utility;

using PriraVio.Utility;
using Version = PriraVio.Utility.Version;

namespace IXVIRO.GameWorld;

public class HubManager
{
    /// <summary>
    /// Slot in session.Managers; Destroy frees this slot, and SetData re-registers the manager
    /// under the saved value.
    /// </summary>
    public int ID {get; private set;}
    
    public Hub Hub {get; private set;}
    /// <summary>
    /// The hub's own cash. AddIncome and AddFunds raise it and TransferFunds lowers it, and
    /// UpdateGenerated applies a plan only when its price is strictly below this value.
    /// </summary>
    public long Budget {get; private set;}
    /// <summary>
    /// Receives only AddIncome amounts, so funds added through AddFunds never enlarge the
    /// current-month figure that caps the tax in TransferFunds.
    /// </summary>
    public YearlyMetrics Balance {get; private set;}
    /// <summary>
    /// Rebuilt by GetLines from the hub's vehicles and read by HasLine; it is never saved, only
    /// regenerated.
    /// </summary>
    public GrowArray<Line> Lines {get; private set;}

    /// <summary>
    /// When true, evaluation and queued plans still run, but SearchForANewRoute is never called.
    /// </summary>
    public bool Only_manage {get; private set;}

    public int Vehicles
    {
        get
        {
            return Hub.Vehicles.Count;
        }
    }

    /*AI*/
    private GrowArray<GeneratedPlan> generated;

    private IAIPlan? plan;
    /// <summary>
    /// Accumulates session.Delta and is reset to 0 whenever a fresh PlanEvaluateRoute is started
    /// after a completed one.
    /// </summary>
    public int think_steps;
    /// <summary>
    /// Set by NextMonth, and by SetGoal when Only_manage is turned off; it is consumed only once
    /// the current plan has completed.
    /// </summary>
    private bool new_month;
    /// <summary>
    /// Reserve kept in Budget, with only the part above it transferred; at 0, NextMonth sends out
    /// all of Budget if no plans are queued, or half of it if any are.
    /// </summary>
    public long budget;
    /// <summary>
    /// When positive, Update transfers the excess over budget as soon as that excess exceeds this
    /// value; at 0, transfers happen only in NextMonth.
    /// </summary>
    public long payout;
    public bool buy_roads;
    public bool buy_rails;
    public bool buy_road_vehicles;
    public bool buy_trains;
    public bool buy_planes;
    public bool buy_ships;

    /// <summary>
    /// Indices into MainData.Vehicle_companies that restrict FindAVehicle; null means every vehicle
    /// company is considered.
    /// </summary>
    public ushort[]? brands;

    public HubManager(Hub hub, Session session)
    {
        Hub = hub;
        // The hub is linked back to this manager before registration, and all later lookups go
        // through Hub.Company and Hub.City.
        Hub.SetManager(this);

        ID = session.Managers.Add(this);
        Only_manage = true;

        Lines = new GrowArray<Line>(8);
        generated = new GrowArray<GeneratedPlan>(8);

        Balance = new();

        budget = 0;
        payout = 0;

        buy_roads = true;
        buy_rails = false;
        buy_road_vehicles = true;
        buy_trains = true;
        buy_planes = true;
        buy_ships = true;

        // Must come after Lines is created, because GetLines clears and refills it.
        GetLines(session);
    }
    /// <summary>
    /// Load path, reached only through Get; all state, including registration, comes from SetData.
    /// </summary>
    private HubManager(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        SetData(header, stream, scene);
    }

    public void ClearGenerated()
    {
        generated.Clear();
        // With plan cleared, the next Update starts a new PlanEvaluateRoute.
        plan = null;
    }
    public void SetGoal(bool only_manage)
    {
        // Only a switch from true to false raises new_month, so the next completed evaluation
        // searches at once instead of waiting for the step threshold.
        if (Only_manage != only_manage && Only_manage)
        {
            new_month = true;
        }

        Only_manage = only_manage;
    }

    /// <summary>
    /// Counts toward Balance, unlike AddFunds, so this income raises the cap on the tax charged in
    /// TransferFunds.
    /// </summary>
    public void AddIncome(long amount)
    {
        Budget += amount;
        Balance.Write(amount);
    }
    public void AddFunds(long amount)
    {
        Budget += amount;
    }

    public void AddNewPlan(GeneratedPlan plan)
    {
        generated.Add(plan);
    }

    /// <summary>
    /// think_steps is not decremented inside the loop, so while the plan is incomplete the loop
    /// keeps calling route.Update; it exits only by starting a new plan and zeroing think_steps, or
    /// by breaking once the plan is complete and no restart condition holds.
    /// </summary>
    public void Update(Session session)
    {
        think_steps += session.Delta;
        Company company = session.Companies[Hub.Company];

        if (plan == null)
            plan = new PlanEvaluateRoute();

        while (think_steps > 0)
        {
            if (!plan.Completed)
            {
                if (plan is PlanEvaluateRoute route)
                    route.Update(company, this, session.Scene);
            }
            else if (new_month)
            {
                if (!Only_manage)
                    SearchForANewRoute(session);

                plan = new PlanEvaluateRoute();
                new_month = false;
                think_steps = 0;
            }
            else if (think_steps > 21600)
            {
                if (!Only_manage && session.Second > 57600)
                    SearchForANewRoute(session);

                plan = new PlanEvaluateRoute();
                think_steps = 0;
            }
            else
            {
                break;
            }
        }

        UpdateGenerated(company, session.Scene);

        // Example: budget 1000, payout 500 and Budget 1600 give an excess of 600 > 500, so 600 is
        // transferred and Budget drops back to 1000.
        if (payout > 0 && Budget - budget > payout)
            TransferFunds(session, Budget - budget);
    }
    private void SearchForANewRoute(Session session)
    {
        // Refreshes Lines first so that HasLine sees the hub's current vehicles.
        GetLines(session);
        CityUser from = session.Scene.Cities[Hub.City].User;

        // Every direct destination whose Percent is at most 0.8 and that has no line or queued
        // plan gets a FindAVehicle attempt; the loop does not stop on success.
        for (int e = 0; e < from.Destinations.Items.Count; e++)
        {
            if (from.Destinations.Items[e].Percent <= 0.8m && !HasLine(from.Destinations.Items[e].Destination.User))
            {
                FindAVehicle(from.Destinations.Items[e].Destination.User, session);
            }
        }

        // Indirect demand is tried only above 10, with at most 10 candidates. Each has the
        // next-highest People not yet in history, and the method returns on the first candidate
        // that yields a plan.
        if (from.Accepts_indirect > 10)
        {
            GrowArray<CityUser> history = new GrowArray<CityUser>(8);
            for (int e = 0; e < 10; e++)
            {
                CityUser? to = GetIndirectProblem(from, history);

                if (to == null)
                    break;

                history.Add(to);

                if (FindAVehicle(to, session))
                {
                    return;
                }
            }
        }
    }
    /// <summary>
    /// Returns the Next city of the indirect entry with the most People whose city is not in
    /// history. On ties the earlier entry wins, and the result is null when every city is excluded.
    /// </summary>
    private CityUser? GetIndirectProblem(CityUser city, GrowArray<CityUser> history)
    {
        Passengers? highest = null;

        for (int e = 0; e < city.Indirect.Count; e++)
        {
            if (!history.Contains(city.Indirect[e].Next.User))
            {
                if (highest == null || highest.People < city.Indirect[e].People)
                {
                    highest = city.Indirect[e];
                }
            }
        }

        return highest?.Next.User;
    }

    /// <summary>
    /// A city counts as served if it appears anywhere in a line's city list, or if it is the last
    /// city of a queued plan.
    /// </summary>
    private bool HasLine(CityUser city)
    {
        for (int e = 0; e < Lines.Count; e++)
        {
            for (int i = 0; i < Lines[e].Instructions.Cities.Length; i++)
            {
                if (Lines[e].Instructions.Cities[i] == city)
                {
                    return true;
                }
            }
        }
        for (int e = 0; e < generated.Count; e++)
        {
            if (generated[e].Settings.Cities.Last == city)
            {
                return true;
            }
        }

        return false;
    }
    private bool FindAVehicle(CityUser city, Session session)
    {
        Company company = session.Companies[Hub.Company];
        // One entry per candidate vehicle company, weighted by the owner's loyalty, so the loop
        // below visits companies in weight order.
        GrowArray<ItemWeight<VehicleCompanyEntity>> best = new GrowArray<ItemWeight<VehicleCompanyEntity>>(8);

        /*brands*/
        if (brands == null)
        {
            for (int e = 0; e < MainData.Vehicle_companies.Length; e++)
            {
                best.Add(new ItemWeight<VehicleCompanyEntity>(MainData.Vehicle_companies[e], 
                    company.Loyalty.GetVehicles(MainData.Vehicle_companies[e])));
            }
        }
        else
        {
            for (int e = 0; e < brands.Length; e++)
            {
                best.Add(new ItemWeight<VehicleCompanyEntity>(MainData.Vehicle_companies[brands[e]], 
                    company.Loyalty.GetVehicles(MainData.Vehicle_companies[brands[e]])));
            }
        }
        // Sorted by the a.Weight > b.Weight comparison; a single entry needs no sorting.
        if (best.Count > 1)
            best.Sort((a, b) => a.Weight > b.Weight);

        NewRouteSettings settings = new NewRouteSettings(-1);
        settings.Cities.Add(session.Scene.Cities[Hub.City].User);
        settings.Cities.Add(city);

        double distance = settings.GetLongestDistance();
        // Half of the waiting count is what GetLowest compares with each vehicle's
        // Real_min_passengers.
        long waiting = settings.GetWaiting() / 2;

        // road, train and sea cache route feasibility so each is computed at most once: 0
        // unchecked, 1 impossible, 2 existing route, 3 route that can be bought, with its price
        // added.
        byte road = 0;
        long road_price = 0;
        byte train = 0;
        long train_price = 0;
        byte sea = 0;

        RoadVehicleEntity? road_vehicle = null;
        TrainEntity? train_route = null;
        PlaneEntity? plane = null;
        ShipEntity? ship_route = null;

        // Used only to score vehicles through DummySearch; the empty brand array is passed because
        // only the scoring is needed.
        PlanSearchForAVehicle dummy_search = new PlanSearchForAVehicle(settings, new ushort[0], company);

        for (int e = 0; e < best.Count; e++)
        {
            // GetLowest gives the fallback choice; the DummySearch loop below replaces it with the
            // vehicle of highest positive score, if there is one.
            VehicleBaseEntity? select = GetLowest(company, best[e].Item, distance, waiting);
            decimal weight = 0m;

            /*if AI is active, it will use bankrupted entities info*/
            if (company.AI != null)
            {
                // For AI-run generated companies, a brand whose fallback vehicle is invalid for
                // that company is skipped entirely.
                if (company.Info is CompanyGenerated generated && !generated.VehicleIsValid(select))
                    continue;
            }

            /*get by real route*/
            for (int v = 0; v < best[e].Item.Vehicles.Count; v++)
            {
                decimal w = dummy_search.DummySearch(best[e].Item.Vehicles[v], company, session.Scene);

                if (w > weight)
                {
                    weight = w;
                    select = best[e].Item.Vehicles[v];
                }
            }

            if (select == null || !session.Scene.Settings.VehicleIsValid(select))
                continue;

            if (select is ShipEntity ship)
            {
                // Per vehicle type, a candidate replaces the kept one only when the kept one has a
                // higher Tier, so the lowest tier across brands wins, and the earlier brand wins
                // on ties.
                if (ship_route == null || ship_route.Tier > select.Tier)
                {
                    if (buy_ships)
                    {
                        if (sea == 0)
                        {
                            // Ships need sea access at both cities and a sea path with non-zero
                            // distance; otherwise sea becomes 1 and every later ship is rejected
                            // without another search.
                            if (settings.Cities[0].Sea == null || settings.Cities[1].Sea == null ||
                                SeaPathSearch.GetRoute(settings.Cities[0], settings.Cities[1], 0).Distance == 0)
                            {
                                sea = 1;
                            }
                            else
                            {
                                sea = 2;
                            }
                        }

                        if (sea == 1)
                            continue;
                        ship_route = ship;
                        continue;
                    }
                }
            }

            if (select is RoadVehicleEntity road_veh)
            {
                if (road_vehicle == null || road_vehicle.Tier > select.Tier)
                {
                    if (buy_road_vehicles)
                    {
                        if (road == 0)
                        {
                            /*no road, no possible route for road vehicles*/
                            if (settings.Cities[0].Road == null || settings.Cities[1].Road == null ||
                                GameScene.GetDistance(settings.Cities[0], settings.Cities[1]) > 400)
                            {
                                road = 1;
                            }
                            /*there is a vehicle route with connection to the hub*/
                            else if (RoadPathSearch.GetRoute(settings.Cities[0], settings.Cities[1], true, 600).Distance > 0)
                            {
                                road = 2;
                            }
                            else
                            {
                                /*otherwise, invalid route*/
                                road = 1;

                                /*check if it can be bought*/
                                if (buy_roads)
                                {
                                    RoadRoute road_route = RoadPathSearch.GetRoute(settings.Cities[0], settings.Cities[1], false, 400);

                                    if (road_route != null && road_route.Distance > 0)
                                    {
                                        road = 3;
                                        // Added only once, because road stays non-zero after the
                                        // first check.
                                        road_price += road_route.GetPrice(MainData.Defaults.Road_price, true, session);
                                    }
                                }
                            }
                        }

                        if (road == 1)
                            continue;
                        road_vehicle = road_veh;
                        continue;
                    }
                }
            }
            
            if (select is TrainEntity train_veh)
            {
                if (train_route == null || train_route.Tier > select.Tier)
                {
                    if (buy_trains)
                    {
                        if (train == 0)
                        {
                            /*no rail, no possible route for trains*/
                            if (settings.Cities[0].Rail == null || settings.Cities[1].Rail == null ||
                                GameScene.GetDistance(settings.Cities[0], settings.Cities[1]) > 400)
                            {
                                train = 1;
                            }
                            /*there is a vehicle route with connection to the hub*/
                            else if (RoadPathSearch.GetRails(settings.Cities[0], settings.Cities[1], true, 600).Distance > 0)
                            {
                                train = 2;
                            }
                            else
                            {
                                /*otherwise, invalid route*/
                                train = 1;

                                /*check if it can be bought*/
                                if (buy_rails)
                                {
                                    RoadRoute road_route = RoadPathSearch.GetRails(settings.Cities[0], settings.Cities[1], false, 400);

                                    if (road_route != null && road_route.Distance > 0)
                                    {
                                        train = 3;
                                        train_price += road_route.GetPrice(MainData.Defaults.Road_price, true, session);
                                    }
                                }
                            }
                        }

                        if (train == 1)
                            continue;
                        train_route = train_veh;
                        continue;
                    }
                }
            }
            
            if (select is PlaneEntity plane_veh)
            {
                if (plane == null || plane.Tier > select.Tier)
                {
                    if (buy_planes)
                    {
                        plane = plane_veh;
                        continue;
                    }
                }
            }
        }

        /*generate plan*/
        VehicleBaseEntity? selected = null;
        long price = 0;

        // Checked in order: over 1000 plane, under 400 road vehicle, under 200 ship, over 300
        // train, then any plane, road vehicle, ship or train. The ship branch is reachable only
        // without a road vehicle. Example: distance 350, no plane or road vehicle, a ship and a
        // train present; the train is chosen.
        if (distance > 1000 && plane != null)
        {
            /*long routes*/
            selected = plane;
        }
        else if (distance < 400 && road_vehicle != null)
        {
            /*short routes*/
            selected = road_vehicle;
            price += road_price;
        }
        else if (distance < 200 && ship_route != null)
        {
            /*very short routes*/
            selected = ship_route;
        }
        else if (distance > 300 && train_route != null)
        {
            /*medium-long routes*/
            selected = train_route;
            price += train_price;
        }
        else if (plane != null)
        {
            /*medium-short routes: special case*/
            selected = plane;
        }
        else if (road_vehicle != null)
        {
            selected = road_vehicle;
            price += road_price;
        }
        else if (ship_route != null)
        {
            selected = ship_route;
        }
        else
        {
            // When every type is null, selected stays null and the method reports failure.
            selected = train_route;
            price += train_price;
        }

        if (selected == null)
            return false;

        /*update settings*/
        settings.SetVehicleEntity(selected);

        /*update price*/
        price += selected.GetPrice(session.Scene, company, settings.Cities[0]);

        /*generate plan*/
        GeneratePlan(settings, price);
        return true;
    }
    private void GeneratePlan(NewRouteSettings settings, long price)
    {
        // Queued only; UpdateGenerated decides later whether and when it is applied.
        AddNewPlan(new GeneratedPlan(10m, settings, price, null));
    }
    /// <summary>
    /// Walks the list forward and keeps the first vehicle of tier 1 or lower that can be bought,
    /// whose Real_min_passengers is at most twice the waiting count, and, if it is a plane, whose
    /// range covers the distance.
    /// </summary>
    private VehicleBaseEntity? GetCheapest(Company company, VehicleCompanyEntity v_company, double distance, long waiting)
    {
        VehicleBaseEntity? select = null;

        for (int e = 0; e < v_company.Vehicles.Count; e++)
        {
            VehicleBaseEntity vehicle = v_company.Vehicles[e];

            if (waiting >= vehicle.Real_min_passengers / 2 && vehicle.Tier <= 1 && vehicle.CanBuy(company, Hub.Longitude))
            {
                if (vehicle is not PlaneEntity p || p.Range >= distance)
                {
                    select ??= vehicle;
                }
            }
        }

        return select;
    }
    /// <summary>
    /// Walks the list backwards, and ??= keeps the first match found, so it returns the last
    /// qualifying vehicle in list order. For example, with [A, B, C] where B and C qualify, it
    /// returns C. A vehicle qualifies when waiting reaches its full Real_min_passengers, it can be
    /// bought, and any plane has enough range.
    /// </summary>
    private VehicleBaseEntity? GetLowest(Company company, VehicleCompanyEntity v_company, double distance, long waiting)
    {
        VehicleBaseEntity? select = null;

        for (int e = v_company.Vehicles.Count - 1; e >= 0; e--)
        {
            VehicleBaseEntity vehicle = v_company.Vehicles[e];

            if (waiting >= vehicle.Real_min_passengers && vehicle.CanBuy(company, Hub.Longitude))
            {
                if (vehicle is not PlaneEntity p || p.Range >= distance)
                {
                    select ??= vehicle;
                }
            }
        }

        return select;
    }
    private void UpdateGenerated(Company company, GameScene scene)
    {
        // Plans older than 2 months are dropped first; the backward loop keeps removals from
        // skipping entries.
        for (int e = generated.Count - 1; e >= 0; e--)
        {
            if (generated[e].age > 2)
            {
                generated.RemoveAt(e);
            }
        }

        Country country = scene.Cities[Hub.City].GetCountry(scene);

        // At most one plan is applied per call, the first one that is affordable, in stock and
        // applies successfully. The break also avoids continuing after RemoveAt shifts the
        // indices.
        for (int e = 0; e < generated.Count; e++)
        {
            /*I AM BROKE!*/
            if (generated[e].Price >= Budget)
                continue;

            /*vehicle out of stock*/
            if (company.GetInventory(generated[e].Settings.GetVehicleEntity(), country, scene) <= 0)
                continue;

            if (generated[e].Apply(company, scene, this))
            {
                generated.RemoveAt(e);
                break;
            }
        }
    }
    /// <summary>
    /// Transfers run before Balance.NextMonth, so the tax cap in TransferFunds uses the month that
    /// is closing.
    /// </summary>
    public void NextMonth(Session session)
    {
        GetLines(session);

        new_month = true;

        if (Budget != 0 && payout == 0)
        {
            if (budget == 0)
                TransferFunds(session, generated.Count == 0 ? 0 : Budget / 2);
            else if (Budget > budget)
                TransferFunds(session, Budget - budget);
        }

        Balance.NextMonth();

        // Only non-negative ages advance. A plan starting at 0 reaches 3 after three months and is
        // removed by the next UpdateGenerated, while negative ages never expire.
        for (int e = 0; e < generated.Count; e++)
        {
            if (generated[e].age >= 0)
                generated[e].age++;
        }
    }
    private void TransferFunds(Session session, long amount = 0)
    {
        // An amount of 0 means the whole Budget, which may be negative and is then recorded as a
        // hub expense.
        if (amount == 0)
            amount = Budget;

        Budget -= amount;
        Company owner = session.Companies[Hub.Company];
        
        if (amount > 0)
        {
            owner.AddIncomeHubs(amount, session.Scene);
        }
        else if (amount < 0)
        {
            owner.AddExpenseHubs(amount);
            return;
        }

        // The tax is capped by this month's recorded income, so money added through AddFunds
        // beyond that income is passed on untaxed. If the tax comes to 0 or less, no dividends are
        // paid.
        long tax = (long)(Math.Min(Balance.GetCurrentMonth(), amount) * MainData.Defaults.Hub_manager_tax);

        if (tax > 0)
        {
            owner.AddExpenseHubs(-tax);
        }
        else
        {
            return;
        }

        // Lowered further when owner.Wealth plus Frame_balance is negative; a negative result
        // stops the payout.
        amount = Math.Min(amount - tax, amount - tax + owner.Wealth + owner.Frame_balance);

        if (amount < 0)
            return;
        
        // Integer division splits the taxed amount across all owner slots before the dividend rate
        // applies. Example: 900 across 3 slots at a rate of 0.5 gives 150 per holder.
        long dividends = (long)((amount / owner.Shares.Owners.Length) * owner.Shares.GetDividends());

        for (int e = 0; e < owner.Shares.Owners.Length; e++)
        {
            // Empty slots (ushort.MaxValue) and the company holding its own shares receive no
            // dividend command.
            if (owner.Shares.Owners[e] < ushort.MaxValue && owner.Shares.Owners[e] != owner.ID)
            {
                session.Commands.Add(new CommandDividends(owner.ID, owner.Shares.Owners[e], dividends));
            }
        }
    }

    public void Destroy(Session session)
    {
        if (Hub != null)
        {
            // All remaining Budget goes to the owner before the hub is detached. The ID slot is
            // freed even when Hub is already null, as it is for loads whose city has no hub.
            TransferFunds(session);

            Hub.SetManager(null);
            Hub = null;
        }

        session.Managers.RemoveAt(ID);
    }

    private void GetLines(Session session)
    {
        Company company = session.Companies[Hub.Company];

        Lines.Clear();
        for (int e = 0; e < Hub.Vehicles.Count; e++)
        {
            // One entry per hub vehicle, added through AddSingle.
            Line line = company.Line_manager.GetLine(Hub.Vehicles[e]);
            Lines.AddSingle(line);
        }
    }

    public static HubManager Get(SavingHeader header, ReadingStream stream, GameScene scene)
	{
		return new HubManager(header, stream, scene);
    }
    /// <summary>
    /// Write order must match SetData exactly. The hub is stored as its city index and reloaded as
    /// that city's first hub.
    /// </summary>
    public void GetData(SavingHeader header, SavingStream stream)
    {
        stream += ID;
        stream += Hub.City;

        stream += Only_manage;
        stream += think_steps;
        stream += Budget;

        Balance.GetData(header, stream);

        if (plan != null)
        {
            stream += true;
            plan.GetData(header, stream);
        }
        else
        {
            stream += false;
        }

        stream += generated.Count;
        for (int e = 0; e < generated.Count; e++)
        {
            generated[e].GetData(header, stream);
        }

        stream += budget;
        stream += payout;
        stream += buy_roads;
        stream += buy_rails;

        stream += buy_road_vehicles;
        stream += buy_trains;
        stream += buy_planes;
        stream += buy_ships;

        if (brands != null)
        {
            stream += brands.Length;

            for (int e = 0; e < brands.Length; e++)
            {
                // Brands are written as company names, and SetData and ApplyPreset map them back
                // to indices by name.
                stream += MainData.Vehicle_companies[brands[e]].Name;
            }
        }
        else
        {
            stream += 0;
        }
    }
    private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        // Every field is read even when no hub is found, so the stream stays aligned for the data
        // that follows.
        ID = stream;
        Hub = scene.Cities[(ushort)stream].User.Hubs[0];
        if (Hub != null)
        {
            // A manager whose city has no hub is neither registered nor attached, and any saved
            // plan is loaded against company 0.
            scene.Session.Managers.Add(this, ID);
            Hub.SetManager(this);
        }

        Only_manage = stream;
        think_steps = stream;
        Budget = stream;

        Balance = new YearlyMetrics(header, stream, scene);

        if ((bool)stream)
        {
            plan = CompanyAI.GetPlan(header, stream, scene, Hub == null ? scene.Session.Companies[0] : scene.Session.Companies[Hub.Company]);
        }

        generated = new GrowArray<GeneratedPlan>(8);
        int length = stream;
        for (int e = 0; e < length; e++)
        {
            generated.Add(new GeneratedPlan(header, stream, scene));
        }

        Lines = new GrowArray<Line>(8);
        if (Hub != null)
            GetLines(scene.Session);

        // budget and payout exist from 1.1.0; older saves keep them at 0 and get the constructor's
        // road and rail defaults.
        if (header.Version_game >= new Version(1, 1, 0))
        {
            budget = stream;
            payout = stream;
            buy_roads = stream;
            buy_rails = stream;
        }
        else
        {
            buy_roads = true;
            buy_rails = false;
        }

        // Vehicle-type flags and brands exist from 1.1.2; older saves allow every type and every
        // brand.
        if (header.Version_game >= new Version(1, 1, 2))
        {
            buy_road_vehicles = stream;
            buy_trains = stream;
            buy_planes = stream;
            buy_ships = stream;

            length = stream;

            if (length > 0)
            {
                GrowArray<ushort> _brands = new GrowArray<ushort>(length);
                for (int e = 0; e < length; e++)
                {
                    string brand = stream;

                    for (int i = 0; i < MainData.Vehicle_companies.Length; i++)
                    {
                        if (MainData.Vehicle_companies[i].Name == brand)
                        {
                            _brands.Add((ushort)i);
                            break;
                        }
                    }
                }

                // Names that match no current vehicle company are dropped; if none match, brands
                // becomes null, meaning all brands.
                if (_brands.Count > 0)
                {
                    brands = _brands.ToArrayOrSelf();
                }
                else
                {
                    brands = null;
                }
            }
            else
            {
                brands = null;
            }
        }
        else
        {
            buy_road_vehicles = true;
            buy_trains = true;
            buy_planes = true;
            buy_ships = true;
            brands = null;
        }

        // Without a hub the manager removes itself at the end of the frame, after loading has
        // finished.
        if (Hub == null)
        {
            scene.Session.AddEndOfFrameAction(() =>
            {
                Destroy(scene.Session);
            }, false);
        }
    }

    /// <summary>
    /// Only the editable settings go into the preset, in the order ApplyPreset reads them;
    /// Only_manage comes after the road and rail flags.
    /// </summary>
    public byte[] GetPresetDataArray()
    {
        SavingStream stream = new SavingStream(16);

        #pragma warning disable CS0618
        stream += budget;
        stream += payout;
        stream += buy_roads;
        stream += buy_rails;
        stream += Only_manage;

        stream += buy_road_vehicles;
        stream += buy_trains;
        stream += buy_planes;
        stream += buy_ships;

        if (brands != null)
        {
            stream += brands.Length;

            for (int e = 0; e < brands.Length; e++)
            {
                stream += MainData.Vehicle_companies[brands[e]].Name;
            }
        }
        else
        {
            stream += 0;
        }
        #pragma warning restore CS0618

        return stream.GetBytesOrSelf();
    }
    /// <summary>
    /// Changes no field directly. Every value is passed to a queued CommandEditHubManager, with the
    /// four vehicle flags read straight from the stream in order.
    /// </summary>
    public void ApplyPreset(byte[] data, GameScene scene)
    {
        ReadingStream stream = new ReadingStream(data);
        
        #pragma warning disable CS0618
        long preset_budget = stream;
        long preset_payout = stream;
        bool preset_roads = stream;
        bool preset_rails = stream;
        bool preset_only_manage = stream;

        CommandEditHubManager command = new CommandEditHubManager(Hub.Company, Hub.City, preset_budget, preset_payout, preset_only_manage);
        command.SetRoads(preset_roads);
        command.SetRails(preset_rails);
        command.SetRoadVehicles(stream);
        command.SetTrains(stream);
        command.SetPlanes(stream);
        command.SetShips(stream);

        int length = stream;

        if (length > 0)
        {
            GrowArray<ushort> _brands = new GrowArray<ushort>(length);
            for (int e = 0; e < length; e++)
            {
                string brand = stream;

                for (int i = 0; i < MainData.Vehicle_companies.Length; i++)
                {
                    if (MainData.Vehicle_companies[i].Name == brand)
                    {
                        _brands.Add((ushort)i);
                        break;
                    }
                }
            }

            // An empty brand array is set only when this manager currently has a brand list;
            // otherwise command.brands is left as the command created it.
            if (_brands.Count > 0)
            {
                command.brands = _brands.ToArrayOrSelf();
            }
            else if (brands != null)
            {
                command.brands = new ushort[0];
            }
        }
        else if (brands != null)
        {
            command.brands = new ushort[0];
        }
        #pragma warning restore CS0618
        
        scene.Session.Commands.Add(command);
    }
}
