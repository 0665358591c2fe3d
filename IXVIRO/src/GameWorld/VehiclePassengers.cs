/*
 * Tracks the passengers riding one vehicle and moves them on and off at each stop. Load builds a
 * per-frame budget in tenths of a passenger from Delta times Load_speed, spends it first unloading
 * groups whose next stop is this city, then boards waiting transfers, direct returns, indirect
 * returns and direct new trips in that order. Each boarding helper charges ten units per person
 * and reports when under ten remain. Aboard people are grouped into Passengers items that price
 * the trip. Occupancy is sampled into a monthly average, and counters plus items are saved and
 * restored in a fixed order.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Engine;
using JALVOTRO.Utility;
using PriraVio.Utility;

namespace IXVIRO.GameWorld
{
    /// <summary>
    /// Passengers inside a vehicle.
    /// </summary>
    public class VehiclePassengers
    {
        /// <summary>
        /// Tenths of a passenger gained per unit of session Delta; ten units board or unload one
        /// person.
        /// </summary>
        public int Load_speed { get; private set; }
        public int Capacity { get; private set; }
        /// <summary>
        /// Groups currently aboard, matched by start, destination and going_back when more people
        /// join.
        /// </summary>
        public GrowArray<Passengers> Items { get; private set; }

        /// <summary>
        /// Average occupancy this month as a fraction of Capacity: summed head counts divided by
        /// samples, then by Capacity. E.g. 4 samples totalling 200 people on a 100-seat vehicle
        /// give 0.5; zero before any sample.
        /// </summary>
        public decimal Current_passengers
        {
            get
            {
                if (samples != 0)
                    return ((decimal)current_passengers / (decimal)samples) / Capacity;
                return 0;
            }
        }

        /// <summary>
        /// Boarding budget in tenths of a passenger; the part below 10 carries over between frames.
        /// </summary>
        private int load;
        /// <summary>
        /// Sum of GetCount over this month's samples.
        /// </summary>
        private int current_passengers;
        private int samples;

        /// <summary>
        /// Create an empty collections of passengers.
        /// </summary>
        public VehiclePassengers(int capacity, int load_speed)
        {
            Load_speed = load_speed;
            Capacity = capacity;
            Items = new GrowArray<Passengers>(2);
        }
        /// <summary>
        /// Load passengers from the savefile.
        /// </summary>
        public VehiclePassengers(int capacity, int load_speed, SavingHeader header, ReadingStream stream, GameScene scene)
        {
            Load_speed = load_speed;
            Capacity = capacity;
            Items = new GrowArray<Passengers>(2);
            // Reads the counters and items in the order GetData wrote them.
            SetData(header, stream, scene);
        }

        /// <summary>
        /// Clear the passengers sampling for new month.
        /// </summary>
        public void NextMonth()
        {
            current_passengers = 0;
            samples = 0;
        }
        /// <summary>
        /// Sample the amount of passengers on the vehicle.
        /// </summary>
        public void SamplePassengersAmount()
        {
            // Each call adds one head count, so the average covers every call since NextMonth.
            current_passengers += GetCount();
            samples++;
        }

        public void Load(RouteInstance route, Company company, GameScene scene, decimal capacity_mod)
        {
            // Keeps only the sub-passenger remainder of the previous budget, then adds this
            // frame's. E.g. load 27 with Delta*Load_speed 15 becomes 7 + 15 = 22, enough for 2
            // people with 2 tenths left.
            load = (load % 10) + scene.Session.Delta * Load_speed;
            // Unloading spends from the same budget first; boarding only happens when Unload left
            // at least one person's worth.
            if (Unload(route, company, route.Current.City, scene))
                return; //Load max items per frame when some were unloaded.
            int c = Capacity;
            // Only trains have their seat count scaled by capacity_mod; e.g. capacity 200 with mod
            // 0.75 gives 150.
            if (route.Vehicle is TrainUser)
                c = (int)(c * capacity_mod);

            // c becomes the free seats, and the budget is clamped so no later step can board more
            // than c people.
            c -= GetCount();
            if (load / 10 > c)
                load = c * 10;

            // Nothing boards when full or when the budget is under one person.
            if (c == 0 || load < 10)
                return;

            // Each helper returns true once the budget is spent, ending the frame before
            // lower-priority sources are tried.
            for (int i = 0; i < route.Current.Indirect.Count; i++)
            {
                if (Load(route, route.Current.Indirect[i], company))
                    return;
            }
            for (int i = 0; i < route.Current.Returns.Count; i++)
            {
                if (Load(route, route.Current.Returns[i], company))
                    return;
            }
            for (int i = 0; i < route.Current.Returns.Count; i++)
            {
                if (LoadIndirect(route, route.Current.Returns[i], company, scene))
                    return;
            }
            for (int i = 0; i < route.Current.Destinations.Items.Count; i++)
            {
                if (Load(route, route.Current.Destinations.Items[i], company, scene))
                    return;
            }
        }
        /// <summary>
        /// Second boarding pass through transfers: new trips whose destination is off the route,
        /// then, only while under half full, large waiting transfer groups rerouted over a fresh
        /// path. It does not refill the budget, so it works with whatever Load left.
        /// </summary>
        public void LoadIndirect(RouteInstance route, Company company, GameScene scene)
        {
            if (load < 10)
                return;
            for (int i = 0; i < route.Current.Destinations.Items.Count; i++)
            {
                if (LoadIndirect(route, route.Current.Destinations.Items[i], company, scene))
                    return;
            }
            // E.g. capacity 100 with 49 aboard allows the rerouting step; 50 does not.
            if (GetCount() < Capacity / 2)
            {
                for (int i = 0; i < route.Current.Indirect.Count; i++)
                {
                    if (LoadIndirectAlt(route, route.Current.Indirect[i], company, scene))
                        return;
                }
            }
        }

        /// <summary>
        /// Fare weight of those aboard: each group's demand_price times its head count, summed;
        /// GetNextTripPrice multiplies it by the per-person fare.
        /// </summary>
        public decimal GetCountForTrip()
        {
            decimal people = 0;
            for (int i = 0; i < Items.Count; i++)
                people += Items[i].demand_price * Items[i].People;
            return people;
        }

        public int GetCount()
        {
            int i = 0;
            for (int j = 0; j < Items.Count; j++)
                i += Items[j].People;
            return i;
        }

        /// <summary>
        /// Drops off groups whose next stop is this city, each taking up to the remaining budget.
        /// Returns true once under one person's budget remains.
        /// </summary>
        private bool Unload(RouteInstance route, Company company, City city, GameScene scene)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].Next == city)
                {
                    var _current = Items[i];
                    // A group larger than the budget is only partly unloaded; the rest leave on
                    // later frames.
                    int removed_amount = load / 10;
                    // A smaller group is removed whole and only its real size is counted.
                    if (removed_amount > Items[i].People)
                    {
                        removed_amount = Items[i].People;
                        Items.RemoveAt(i);
                    }
                    else
                    {
                        Items[i].AddPassengers(-removed_amount);
                    }
                    // People whose trip continues become transfers in this city; those reaching
                    // their destination outbound become visitors; those arriving home on a return
                    // are only counted.
                    if (_current.Destination != city)
                    {
                        city.User.AddIndirect(_current, removed_amount);
                    }
                    else if (!_current.going_back)
                    {
                        city.User.AddVisitors(_current, removed_amount);
                    }
                    route.Vehicle.Throughput.Write(removed_amount);
                    company.RegisterPassengers(removed_amount);
                    load -= removed_amount * 10;

                    // Metrics are updated only for the player's vehicles, each increment under a
                    // lock on the shared Metrics object.
                    if (scene.Session.Player == route.Vehicle.Company)
                    {
                        if (route.Current.City.GetCountry(scene).ISO3166_1 == "CN")
                        {
                            lock (scene.Session.Metrics)
                                scene.Session.Metrics.passengers_in_china += removed_amount;
                        }
                        if (route.Vehicle is PlaneUser plane)
                        {
                            // Plane routes under 1000 and over 8000 in distance feed separate
                            // counters; distances in between count toward neither.
                            if (plane.CurrentRouteDistance() < 1000)
                            {
                                lock (scene.Session.Metrics)
                                    scene.Session.Metrics.passengers_under_1000 += removed_amount;
                            }
                            else if (plane.CurrentRouteDistance() > 8000)
                            {
                                lock (scene.Session.Metrics)
                                    scene.Session.Metrics.passengers_over_8000 += removed_amount;
                            }
                        }
                    }
                    if (load < 10)
                        return true; // Stop loop after full delta.
                }
            }
            return false;
        }
        /// <summary>
        /// Boards direct passengers for a city destination. Best_path is passed by reference so a
        /// newly created group replaces it with the direct distance, which is then offered through
        /// TryUpdateBestPath; trust grows by the boarded count.
        /// </summary>
        private bool Load(RouteInstance route, CityDestination destination, Company company, GameScene scene)
        {
            if (destination.People == 0)
                return false;

            int b = destination.Best_path;
            if (TryLoadDirect(route, route.Current.City, destination.Destination, company, destination.People, out int amount, ref b))
            {
                destination.TakePeople(amount);
                destination.TryUpdateBestPath(b, route.Vehicle);

                route.Current.AddTrust(company.ID, amount, scene);
            }
            // True means the budget is spent and the caller should stop.
            return load < 10;
        }
        /// <summary>
        /// Reroutes a waiting transfer group of at least 100: searches a path to their destination
        /// with no distance limit and half the usual connection budget, copies the group with its
        /// next stop changed, and moves as many as the budget allows out of the waiting group.
        /// </summary>
        private bool LoadIndirectAlt(RouteInstance route, Passengers passengers, Company company, GameScene scene)
        {
            if (passengers.People < 100)
                return false;

            Passengers item = null;
            CityPath p = route.Vehicle.GetIndirect(passengers.Destination, int.MaxValue, scene, MainData.Defaults.Passenger_max_search_connections / 2);
            if (p.Path == null)
                return false;

            item = passengers.GetCopyChangeNext(p);
            Items.Add(item);
            LoadPassengers(route, passengers.Next, company, item, passengers.People, out int amount);
            passengers.AddPassengers(-amount);

            // Also stops when the vehicle can no longer search, so no further path searches run.
            return load < 10 || !route.Vehicle.Can_search;
        }
        /// <summary>
        /// Boards transfer passengers waiting here. Reuses an aboard group with the same start,
        /// destination and direction; otherwise copies the group only if the route reaches its next
        /// stop or its destination.
        /// </summary>
        private bool Load(RouteInstance route, Passengers passengers, Company company)
        {
            if (passengers.People == 0)
                return false;

            Passengers item = null;
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].Destination == passengers.Destination && Items[i].Start == passengers.Start && Items[i].going_back == passengers.going_back)
                {
                    item = Items[i];
                    break;
                }
            }
            if (item == null)
            {
                // On a non-cyclic route the cycle is stepped forward until it returns to this
                // city, so only stops ahead count. Reaching the next stop first keeps the group's
                // path; reaching the destination first clears the next stop.
                if (!route.Instructions.Cyclic)
                {
                    RouteCycle cycle = route.Cycle;
                    City current;
                    do
                    {
                        cycle.Move(route.Instructions);
                        current = route.Instructions.Cities[cycle.Current].City;
                        if (current == passengers.Next)
                        {
                            item = passengers.GetCopy();
                            Items.Add(item);
                            break;
                        }
                        else if (current == passengers.Destination)
                        {
                            item = passengers.GetCopyClearNext();
                            Items.Add(item);
                            break;
                        }
                    } while (current != route.Current.City);
                }
                else
                {
                    // A cyclic route visits every stop, so any listed city qualifies, checked in
                    // list order.
                    for (int j = 0; j < route.Instructions.Cities.Length; j++)
                    {
                        if (route.Instructions.Cities[j].City == passengers.Next)
                        {
                            item = passengers.GetCopy();
                            Items.Add(item);
                            break;
                        }
                        else if (route.Instructions.Cities[j].City == passengers.Destination)
                        {
                            item = passengers.GetCopyClearNext();
                            Items.Add(item);
                            break;
                        }
                    }
                }
            }
            if (item == null)
                return false;
            LoadPassengers(route, passengers.Next, company, item, passengers.People, out int amount);
            passengers.AddPassengers(-amount);
            return load < 10;
        }
        /// <summary>
        /// Boards returning travellers whose home lies ahead on the route; the best path is looked
        /// up from this city and the group is flagged going_back.
        /// </summary>
        private bool Load(RouteInstance route, ReturnDestination returns, Company company)
        {
            if (returns.Ready == 0)
                return false;
            int best = returns.GetBestPath(route.Current.City);
            if (TryLoadDirect(route, route.Current.City, returns.Home, company, returns.Ready, out int amount, ref best, going_back: true))
                returns.RemoveReady(amount);
            return load < 10;
        }
        /// <summary>
        /// Finds or creates the matching group and boards up to max into it. Returns false only
        /// when no group could be made, leaving amount at 0.
        /// </summary>
        private bool TryLoadDirect(RouteInstance route, City start, City destination, Company company, int max, out int amount, ref int best_path, bool going_back = false)
        {
            amount = 0;
            Passengers item = GetItem(route, start, destination, going_back, ref best_path);
            if (item == null)
                return false;

            LoadPassengers(route, destination, company, item, max, out int i);
            amount = i;
            return true;
        }

        /// <summary>
        /// Boards min(load/10, max) people at ten budget units each. E.g. load 47 and max 3 board 3
        /// and leave 17; with max 10 it boards 4 and leaves 7.
        /// </summary>
        private void LoadPassengers(RouteInstance route, City next, Company company, Passengers item, int max, out int amount)
        {
            amount = load / 10;
            if (amount > max)
                amount = max;
            item.AddPassengers(amount);
            load -= amount * 10;
        }

        public long GetNextTripPrice(RouteInstance route)
        {
            return (long)(GetCountForTrip() * GetCost(route.Vehicle));
        }
        /// <summary>
        /// Books the next trip's fare as income, raised by the current city's country buff:
        /// Extra_profits always, Long_haul only when route distance is at least the buff's Other.
        /// E.g. fare 1000 with Percent 0.2 becomes 1200.
        /// </summary>
        public long PayForTheNextTrip(RouteInstance route, Company company, GameScene scene)
        {
            long cost = GetNextTripPrice(route);

            var country_buff = route.Current.City.GetCountry(scene).Buff;
            if (country_buff != null)
            {
                if (country_buff.Buff == CountryBuff.BuffType.Extra_profits) //Apply extra profits buff.
                    cost += (long)(cost * country_buff.Percent);
                else if (country_buff.Buff == CountryBuff.BuffType.Long_haul && route.Distance >= country_buff.Other) 
                    cost += (long)(cost * country_buff.Percent);
            }
            
            company.AddIncome(cost, route.Vehicle);
            return cost;
        }
        /// <summary>
        /// The refund is posted as a negative expense before the items are cleared; cleared first,
        /// the fare would be zero.
        /// </summary>
        public void RemoveAndRefund(RouteInstance route, Company company)
        {
            company.AddExpense(-GetNextTripPrice(route), route.Vehicle);
            RemovePassengers();
        }

        /// <summary>
        /// Takes the group's people out of this month's sample sum as it leaves.
        /// </summary>
        public void RemovePassengers(int id)
        {
            current_passengers -= Items[id].People;
            Items.RemoveAt(id);
        }
        /// <summary>
        /// Empties the vehicle, subtracting its head count from the sample sum and removing one
        /// sample.
        /// </summary>
        public void RemovePassengers()
        {
            current_passengers -= GetCount();
            samples--;
            Items.Clear();
        }

        /// <summary>
        /// Per-person fare: pay per km times route distance, e.g. 3 per km over 500 gives 1500.
        /// </summary>
        public long GetCost(VehicleBaseUser vehicle)
        {
            return vehicle.Entity_base.Passenger_pay_per_km * vehicle.Route.Distance;
        }

        /// <summary>
        /// Returns the aboard group matching start, destination and direction, or creates one with
        /// a two-city path when the route reaches destination. Its fare weight is the demand price
        /// from origin toward destination, cities swapped for returns. best_path changes only for
        /// new groups.
        /// </summary>
        private Passengers GetItem(RouteInstance route, City start, City destination, bool going_back, ref int best_path)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].Destination == destination && Items[i].Start == start && Items[i].going_back == going_back)
                {
                    return Items[i];
                }
            }
            decimal wage = 1;
            if (going_back)
                wage = destination.User.Destinations.GetDemandPrice(start.User);
            else
                wage = start.User.Destinations.GetDemandPrice(destination.User);

            // Non-cyclic routes check only stops ahead of the cycle position, until the walk comes
            // back to start.
            if (!route.Instructions.Cyclic)
            {
                RouteCycle c = route.Cycle;
                City next;
                do
                {
                    c.Move(route.Instructions);
                    next = route.Instructions.Cities[c.Current].City;
                    if (next == destination)
                    {
                        int d = GetDirectDistance(route, destination);
                        // A zero distance from the current city rejects the destination.
                        if (d == 0)
                            return null;
                        best_path = d;
                        Passengers m = new Passengers([start, destination], going_back, wage);
                        Items.Add(m);
                        return m;
                    }
                } while (next != start);
                return null;
            }
            else
            {
                for (int i = 0; i < route.Instructions.Cities.Length; i++)
                {
                    if (route.Instructions.Cities[i].City == destination)
                    {
                        int d = GetDirectDistance(route, destination);
                        if (d == 0)
                            return null;
                        best_path = d;
                        Passengers m = new Passengers([start, destination], going_back, wage);
                        Items.Add(m);
                        return m;
                    }
                }
            }
            return null;
        }
        private int GetDirectDistance(RouteInstance route, City destination)
        {
            return PathSearchNode.GetDistanceCost(route.Current.City, destination);
        }

        /// <summary>
        /// Boards new trips whose destination is off this route via a multi-stop path bounded by
        /// Best_path. A path no longer than that becomes a new group priced at Demand_price/100;
        /// the best path is offered for update and trust grows by the boarded count.
        /// </summary>
        private bool LoadIndirect(RouteInstance route, CityDestination destination, Company company, GameScene scene)
        {
            if (destination.People == 0)
                return false;

            // Destinations on the route are left to direct loading.
            for (int i = 0; i < route.Instructions.Cities.Length; i++)
            {
                if (route.Instructions.Cities[i] == destination.Destination.User)
                    return false; // City destination is on the route.
            }

            CityPath p = route.Vehicle.GetIndirect(destination.Destination, destination.Best_path, scene, -1);

            if (p.Path == null || p.Distance > destination.Best_path)
                return false;

            Passengers item = new Passengers(p.Path, false, (decimal)destination.Demand_price / 100);
            Items.Add(item);
            destination.TryUpdateBestPath(p.Distance, route.Vehicle);
            LoadPassengers(route, item.Next, company, item, destination.People, out int a);
            destination.TakePeople(a);
            route.Current.AddTrust(company.ID, a, scene);

            return load < 10 || !route.Vehicle.Can_search;
        }
        /// <summary>
        /// Same for returning travellers: the path home is bounded by the best path from this city,
        /// and the group is going_back, priced by the home's demand toward this city.
        /// </summary>
        private bool LoadIndirect(RouteInstance route, ReturnDestination returns, Company company, GameScene scene)
        {
            if (returns.Ready == 0)
                return false;

            int b = returns.GetBestPath(route.Current.City);
            CityPath p = route.Vehicle.GetIndirect(returns.Home, b, scene, -1);

            if (p.Path == null || p.Distance > b)
                return false;

            Passengers item = new Passengers(p.Path, true, returns.Home.User.Destinations.GetDemandPrice(route.Current));
            Items.Add(item);
            LoadPassengers(route, item.Next, company, item, returns.Ready, out int a);
            returns.RemoveReady(a);

            return load < 10 || !route.Vehicle.Can_search;
        }

        /// <summary>
        /// Writes load, current_passengers, samples, item count, then each item; SetData reads in
        /// the same order.
        /// </summary>
        public void GetData(SavingStream stream)
        {
            stream += load;
            stream += current_passengers;
            stream += samples;
            stream += Items.Count;
            for (int i = 0; i < Items.Count; i++)
                Items[i].GetData(stream);
        }
        public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            load = (int)stream;
            current_passengers = (int)stream;
            samples = (int)stream;
            int c = (int)stream;
            for (int i = 0; i < c; i++)
            {
                Items.Add(new Passengers(header, stream, scene));
            }
        }
    }
}
