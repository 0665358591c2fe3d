/*
 * Drives one vehicle around a Route as a two-state machine: Loading at a city for a station time,
 * then Moving for a trip length, both counted in `progress` against `distance`. Update advances
 * `progress` each frame; once it reaches `distance`, CanMoveToNext checks departure and MoveToNext
 * switches state. On departure, GetNextPath is deferred to the end of the frame, where it sets the
 * trip length and books fuel, fares and tax. On arrival, the RouteCycle is advanced, station time
 * and servicing costs are set, and the vehicle joins the city's vehicle list. The constructors
 * register the instance with every city of the route, and Destroy undoes that.
 */
namespace IXVIRO.GameWorld
{
    using Microsoft.Xna.Framework;
    using JALVOTRO.Engine;
    using JALVOTRO.Utility;
    using IXVIRO.Data;
    using IXVIRO.Data.Entities;
    using IXVIRO.GameWorld.Users;

    using System;
    using PriraVio.Utility;
    using IXVIRO.GameWorld.Commands;
    using System.Collections.Generic;

    public class RouteInstance
    {
        /// <summary>
        /// Stored as a single byte in saves.
        /// </summary>
        private enum State : byte
        {
            Moving = 0,
            Loading = 1
        }

        /// <summary>
        /// Supplies the current and last city indices along the route.
        /// </summary>
        private RouteCycle cycle;
        /// <summary>
        /// While loading it accumulates Session.Delta; while moving it accumulates Speed × Delta /
        /// 3600.
        /// </summary>
        private decimal progress;
        /// <summary>
        /// Station time while loading and trip length while moving; the two states share this
        /// field.
        /// </summary>
        private int distance;

        /// <summary>
        /// Sum of Delta over one pass of the cycle, passed to the line manager when the cycle
        /// returns to city 0.
        /// </summary>
        private int cycle_time;
        private State state;
        /// <summary>
        /// Money amount gathered for the current leg; GetNextPath passes it to GenerateTax and then
        /// resets it.
        /// </summary>
        public long roling_balance;

        public VehicleBaseUser Vehicle
        {
            get; private set;
        }
        public Route Instructions
        {
            get; private set;
        }
        public bool Moving
        {
            get { return this.state == State.Moving; }
        }
        public bool Loading
        {
            get { return this.state == State.Loading; }
        }

        public decimal Progress
        {
            get
            {
                // A zero distance counts as complete.
                if (this.distance != 0)
                    return this.progress / (decimal)this.distance;
                else return 1;
            }
        }
        public int Distance
        {
            get { return this.distance; }
        }
        private int current
        {
            get { return cycle.Current; }
        }
        private int last
        {
            get { return cycle.Last; }
        }

        public CityUser Current
        {
            get { return this.Instructions.Cities[this.current]; }
        }
        public CityUser Last
        {
            get { return this.Instructions.Cities[this.last]; }
        }
        public CityUser Destination
        {
            // The next city as chosen by the RouteCycle for these instructions.
            get { return this.Instructions.Cities[this.GetNext()]; }
        }
        public RouteCycle Cycle
        {
            get { return cycle; }
        }

        /// <summary>
        /// A new instance starts Loading with the default station time and immediately joins its
        /// current city's vehicle list.
        /// </summary>
        public RouteInstance(Route instructions, VehicleBaseUser vehicle, GameScene scene)
        {
            this.Vehicle = vehicle;

            this.state = State.Loading;

            this.Instructions = instructions;
            this.GetStationTime();
            this.AddToCity();

            for (int i = 0; i < instructions.Cities.Length; i++)
                instructions.Cities[i].AddRoute(this);
        }
        /// <summary>
        /// Only a vehicle saved while Loading is re-added to a city, because departure removes it
        /// from the list.
        /// </summary>
        public RouteInstance(SavingHeader header, ReadingStream stream, VehicleBaseUser vehicle, GameScene scene)
        {
            this.Vehicle = vehicle;

            this.SetData(header, stream, scene);
            if (this.Loading)
                this.AddToCity();
            for (int i = 0; i < Instructions.Cities.Length; i++)
                this.Instructions.Cities[i].AddRoute(this);
        }

        /// <summary>
        /// Counts only passengers between the first and last cities, in both directions;
        /// intermediate stops are ignored.
        /// </summary>
        public long GetWaiting()
        {
            return Instructions.Cities[0].GetPassengers(this.Instructions.Cities[this.Instructions.Cities.Length - 1]) +
                      Instructions.Cities[Instructions.Cities.Length - 1].GetPassengers(this.Instructions.Cities[0]);
        }
        public void Update(GameScene scene)
        {
            // A vehicle that cannot move holds at zero progress; the trip length is only
            // recomputed while CommandsQueue.command_road is set.
            if (!this.Loading && !this.Vehicle.Can_move)
            {
                this.progress = 0;
                if (CommandsQueue.command_road)
                    this.GetNextDistance(scene);
                return;
            }
            var last = this.progress;
            // Example: speed 90 with Delta 40 moves 90 × 40 / 3600 = 1 unit.
            decimal move = this.Loading ? scene.Session.Delta : (decimal)(this.Vehicle.Speed * scene.Session.Delta) / (decimal)3600;
            this.progress += move;
            this.cycle_time += scene.Session.Delta;
            if (!this.Loading)
                this.Vehicle.Move(move);
            else
            {
                // Station time is capped at 12 × 60 × 60 = 43200.
                if (this.distance > 12 * 60 * 60)
                    this.distance = 12 * 60 * 60;
                //Clear invalid city data (only while there are no passengers)
                if (Vehicle.Passengers.Items.Count == 0 && last / (distance / 3) != this.progress / (distance / 3))
                    Vehicle.ClearCityDataOnlyInvalid();
            }

            if (this.CanMoveToNext())
                this.MoveToNext(scene);
        }
        /// <summary>
        /// Clamps any overshoot so it is not carried into the next state. While loading, the city
        /// must also allow departure; otherwise `progress` stays pinned at `distance` and the check
        /// repeats on the next Update.
        /// </summary>
        private bool CanMoveToNext()
        {
            if (this.progress < distance)
                return false;
            //Set maximum time
            this.progress = this.distance;

            if (this.Loading)
            {
                if (!this.Current.CanLeave(this.Vehicle))
                    return false;
            }

            return true;
        }
        /// <summary>
        /// The trip length is set first because CalculateFuelCosts reads it. Fares are then added
        /// to the balance, and tax is generated on the combined amount before the balance resets.
        /// </summary>
        private void GetNextPath(GameScene scene)
        {
            this.GetNextDistance(scene);
            this.CalculateFuelCosts(scene);
            this.roling_balance += Vehicle.Passengers.PayForTheNextTrip(this, Vehicle.GetCompany(scene), scene);
            Vehicle.Passengers.SamplePassengersAmount();
            Vehicle.GetCompany(scene).GenerateTax(this.roling_balance, this.Vehicle, scene);
            this.roling_balance = 0;
            this.Vehicle.stops++;
        }
        private void MoveToNext(GameScene scene)
        {
            if (this.Loading)
            {
                // Until the deferred GetNextPath runs, `distance` still holds the station time.
                this.RemoveFromCity();
                this.state = State.Moving;
                this.progress = 0;
                scene.Session.AddEndOfFrameAction(() => { this.GetNextPath(scene); }, true);
            }
            else
            {
                this.state = State.Loading;
                this.progress = 0;

                // Advancing the cycle before the cost steps makes Current the arrival city in
                // CalculateServicingCosts and AddToCity.
                this.cycle.Move(this.Instructions);

                this.GetStationTime();
                CalculateServicingCosts(scene);
                this.AddToCity();

                if(cycle.Current == 0)
                {
                    //Measure the cycle duration - adjust distances
                    int change = scene.Session.Companies[this.Vehicle.Company].Line_manager.GetLine(Vehicle).MarkCycle(cycle_time);
                    // Keeps the new station time between 90% of its old value and 6 hours.
                    // Example: 600 with change +120 gives 720, while 600 with change -200 gives
                    // 400, which is raised to 540. cycle_time restarts at -change so the
                    // adjustment is not counted toward the next measured cycle.
                    this.distance = System.Math.Clamp(this.distance + change, this.distance * 9 / 10, 6 * 60 * 60);
                    this.cycle_time = -change;

                    this.Vehicle.ValidatePassengers();
                }
            }
        }
        private void GetStationTime()
        {
            this.distance = RouteInstance.GetStationTime(Vehicle.Entity_base);
        }
        /// <summary>
        /// Any entity that is not a road vehicle, plane or ship gets the train station time.
        /// </summary>
        public static int GetStationTime(VehicleBaseEntity entity)
        {
            if (entity is RoadVehicleEntity)
                return IXVIRO.Data.MainData.Defaults.Bus_station_time;
            if (entity is PlaneEntity)
                return IXVIRO.Data.MainData.Defaults.Plane_airport_time;
            if (entity is ShipEntity)
                return IXVIRO.Data.MainData.Defaults.Ship_port_time;
            return IXVIRO.Data.MainData.Defaults.Train_station_time;
            
        }

        /// <summary>
        /// Starts from distance × Cost_per_km; trains add Cost_per_wagon per wagon, where wagons =
        /// passengers / capacity + 1 (250 passengers at capacity 100 gives 3). A company hub at the
        /// current city multiplies the cost by 1 + Σ(Vehicle_costs × Level) over its non-null
        /// buildings. A Family buff shared by both cities' countries scales it by 1 + Percent.
        /// </summary>
        private void CalculateFuelCosts(GameScene scene)
        {
            long costs = this.distance * Vehicle.Entity_base.Cost_per_km;
            if (this.Vehicle is TrainUser train)
            {
                int train_passengers = this.Vehicle.Passengers.GetCount() / train.Entity.Capacity + 1;
                costs += train.Entity.Cost_per_wagon * train_passengers;
            }

            var hub = this.Current.GetHub(Vehicle.Company);
            if(hub != null)
            {
                decimal costs_adjust = 1;
                for (int i = 0; i < hub.Buildings.Length; i++)
                    if(hub.Buildings[i] != null)
                    {
                        costs_adjust += hub.Buildings[i].Entity.Vehicle_costs * hub.Buildings[i].Level;
                    }
                costs = (long)(costs * costs_adjust);
            }
            //+Country buff.
            var current = this.Current.City.GetCountry(scene);
            var destination = this.Destination.City.GetCountry(scene);
            var buff = current.Buff;
            if (buff != null && buff.Buff == CountryBuff.BuffType.Family && buff == destination.Buff)
                costs = (long)(costs * (1m + buff.Percent));

            this.roling_balance += costs;
            this.Vehicle.GetCompany(scene).AddExpense(costs, this.Vehicle);
        }
        /// <summary>
        /// Picks a flat servicing fee by vehicle type, with trains as the fallback, and applies the
        /// same Family buff rule as fuel.
        /// </summary>
        private void CalculateServicingCosts(GameScene scene)
        {
            long servicing = 0;
            if (this.Vehicle is RoadVehicleUser)
                servicing = IXVIRO.Data.MainData.Defaults.Servicing_bus_station;
            else if (this.Vehicle is PlaneUser)
                servicing = IXVIRO.Data.MainData.Defaults.Servicing_airport;
            else if (this.Vehicle is ShipUser)
                servicing = IXVIRO.Data.MainData.Defaults.Servicing_port;
            else
                servicing = IXVIRO.Data.MainData.Defaults.Servicing_train_station;

            //+Country buff.
            var current = this.Current.City.GetCountry(scene);
            var destination = this.Destination.City.GetCountry(scene);
            var buff = current.Buff;
            if (buff != null && buff.Buff == CountryBuff.BuffType.Family && buff == destination.Buff)
                servicing = (long)(servicing * (1m + buff.Percent));

            this.roling_balance += servicing;
            this.Vehicle.GetCompany(scene).AddExpenseServicing(servicing, Vehicle);
        }

        public void RemoveFromCity()
        {
            // The city's vehicle list is locked because it may be touched elsewhere; the vehicle's
            // city data is cleared after it leaves.
            lock(Current.Vehicles)
                this.Current.Vehicles.Remove(this.Vehicle);
            this.Vehicle.ClearCityData();
        }
        public void AddToCity()
        {
            lock(Current.Vehicles)
                this.Current.Vehicles.Add(this.Vehicle);
        }

        public DVector GetLocation()
        {
            // While loading, the station city's location is used rather than the vehicle's own.
            if (this.state == State.Loading)
                return this.Instructions.Cities[this.current].Location;
            else return this.Vehicle.GetLocation();
        }

        private void GetNextDistance(GameScene scene)
        {
            this.distance = Vehicle.GetNextRoute(scene);
        }
        private int GetNext()
        {
            return this.cycle.GetNext(this.Instructions);
        }

        public void Destroy()
        {
            for (int i = 0; i < this.Instructions.Cities.Length; i++)
                this.Instructions.Cities[i].RemoveRoute(this);

            this.RemoveFromCity();
        }
        public void MarkLine(Route instructions)
        {
            this.Instructions = instructions;
        }
        /// <summary>
        /// Replaces the whole cycle, so the position along the route is reset to the given indices.
        /// </summary>
        public void SetCurrent(int current, int last)
        {
            this.cycle = new RouteCycle(current, last);
        }
        /// <summary>
        /// Write order must match SetData; the route's own data follows last.
        /// </summary>
        public void GetData(SavingStream stream)
        {
            this.cycle.GetData(stream);

            stream += this.progress;
            stream += this.distance;
            stream += (byte)this.state;
            stream += cycle_time;
            stream += roling_balance;
            this.Instructions.GetData(stream);
        }
        private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            this.cycle = new RouteCycle(header, stream);
            this.progress = (decimal)stream;
            this.distance = (int)stream;
            this.state = (State)(byte)stream;
            // Older saves lack some fields: cycle_time exists from game version 0.2.3, and
            // roling_balance is an int from 0.2.5 and a long from 0.2.24. Missing fields keep
            // their default of zero.
            if (header.Version_game >= new PriraVio.Utility.Version(0, 2, 3))
                this.cycle_time = (int)stream;
            if(header.Version_game >= new PriraVio.Utility.Version(0, 2, 24))
                roling_balance = (long)stream;
            else if (header.Version_game >= new PriraVio.Utility.Version(0, 2, 5))
                roling_balance = (int)stream;

            this.Instructions = new Route(stream, scene);
        }
    }
}
