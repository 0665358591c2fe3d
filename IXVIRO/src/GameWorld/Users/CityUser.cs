/*
 * Models one city in the game world: its level, passenger demand, passengers changing vehicles
 * here, visitors waiting to go home, vehicles at the stop, company trust, hubs and route
 * connections. The constructor registers the city with the scene's chunks. Initialize and then
 * FirstLevelUp or DiscoverLevelUp set things up, and the level-up methods are what create
 * Destinations. After that, StartUpdate and Update run each tick and NextMonth decides growth or
 * shrinkage. GetData and SetData must read and write fields in the same order. Destinations stays
 * null until it is created, and most demand methods dereference it without a check.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.UI;
using IXVIRO.UI.Floating;
using JALVOTRO.Utility;
using System;
using System.Collections.Generic;
using PriraVio.Utility;
using System.Runtime.CompilerServices;

namespace IXVIRO.GameWorld.Users
{
    /// <summary>
    /// Implements both user interfaces by forwarding identity, location and type to the wrapped
    /// City. Destroyed is always false.
    /// </summary>
    public class CityUser : IUser, IStaticUser
    {
        public City City { get; private set; }
        public string Name { get; private set; }
        public int Level { get; private set; }
        /// <summary>
        /// Holds the count of destination items at the last time the player opened the city UI or
        /// the highlight was turned off. Highlight stays true while more destinations exist than
        /// this.
        /// </summary>
        private int last_dest;
        public bool Ai_marked { get; private set; }
        /// <summary>
        /// Lower bound for LevelDown. NextMonth sets it to the current level in a second month, and
        /// loading older saves sets it to 2.
        /// </summary>
        private byte min_level;
        public bool Important { get; private set; }
        /// <summary>
        /// Used in Discover mode only: it accumulates Session.Delta while some destination is full
        /// and drops back to 0 as soon as none is.
        /// </summary>
        public int Timer { get; private set; }
        public CityDestinationCollection Destinations { get; private set; }
        public GrowArray<Passengers> Indirect { get; private set; }
        public GrowArray<ReturnDestination> Returns { get; private set; }
        public GrowArray<VehicleBaseUser> Vehicles { get; private set; }
        public CompanyTrust Trust { get; private set; }
        public GrowArray<CityUser> Cities_interest { get; private set; }
        public GrowArray<Hub> Hubs { get; private set; }
        public CityReachList Reach { get; private set; }
        /// <summary>
        /// Ratio of indirect passengers to indirect capacity, times IndirectFactor, clamped to
        /// 0..255 by StartUpdate.
        /// </summary>
        public byte Accepts_indirect { get; private set; }
        public RoadUser Road { get; private set; }
        public RoadUser Rail { get; private set; }
        public SeaNodeUser Sea { get; private set; }
        public GrowArray<RouteInstance> Routes { get; private set; }
        public GrowArray<City> Connections { get; private set; }
        /// <summary>
        /// Mirrors Connections for constant-time lookups. GetConnections and ClearConnections
        /// always change both together.
        /// </summary>
        public HashSet<City> Connections_hash { get; private set; }
        /// <summary>
        /// These are structs, so GetNextCanLeave works on a copy and every caller must assign the
        /// result back to the field.
        /// </summary>
        private NextCanLeave<RoadVehicleUser> Next_can_leave_road_vehicle;
        private NextCanLeave<TrainUser> Next_can_leave_train;
        private NextCanLeave<PlaneUser> Next_can_leave_plane;
        private NextCanLeave<ShipUser> Next_can_leave_ship;
        //properties
        public int Last_destination
        {
            get { return last_dest; }
        }
        public bool Highlight
        {
            // True once destinations have been added since last_dest was recorded, for example 5
            // items against a last_dest of 3.
            get { return Last_destination < this.Destinations.Items.Count; }
        }
        public UserTypes Type { get { return UserTypes.City; } }
        public int Type_id { get { return City.City_id; } }
        public DVector Location { get { return City.Location; } }
        public bool Destroyed { get { return false; } }
        /// <summary>
        /// A capital takes the big size even when it is also Important. Important alone, whether
        /// from Big or from the seeded roll in Initialize, gives the normal size, and anything else
        /// gives small.
        /// </summary>
        public int Capacity { get { return City.Capital ? MainData.Defaults.City_buildings_big : Important ? MainData.Defaults.City_buildings_normal : MainData.Defaults.City_buildings_small; } }
        //constructors    
        public CityUser(City city, GameScene scene)
        {
            // City must be assigned before GetName, which reads City.Name.
            this.City = city;
            GetName();
            Trust = new CompanyTrust();
            Vehicles = new GrowArray<VehicleBaseUser>(8);
            Indirect = new GrowArray<Passengers>(8);
            Returns = new GrowArray<ReturnDestination>(8);
            Cities_interest = new GrowArray<CityUser>(4);
            Hubs = new GrowArray<Hub>(1);
            Important = city.Capital || city.Big;
            Routes = new GrowArray<RouteInstance>(8);
            Connections = new GrowArray<City>(2);
            Connections_hash = new HashSet<City>();
            // Destinations is not created here; the city joins the chunks with it still null.
            scene.Chunks.AddUser(this);
        }
        //methods
        public void Destroy(GameScene scene)
        {
            // Only the road and rail links are cleared; the sea node is left as it is.
            scene.Chunks.RemoveUser(this);
            if (Road != null)
                Road.ClearCityLinks();
            if (Rail != null)
                Rail.ClearCityLinks();
        }
        public void Initialize(GameScene scene)
        {
            // In Discover mode Level is left unchanged here.
            if (scene.Settings.Game_mode != GameMode.Discover)
                Level = 1;
            if (!Important)
            {
                // Cities that are neither capital nor big can still become Important through a
                // seeded value keyed by the city id. The second argument is 5 under the "HUBS"
                // seed and 13 otherwise, and only a result of 0 promotes the city.
                if (scene.Session.GetSeed(City.City_id.ToString(), (scene.Settings.Seed == "HUBS" ? 5 : 13)) == 0)
                    Important = true;
            }
            // Every call replaces Reach with a new list, dropping any earlier one.
            NewReach(scene);
        }
        public void SetLevelTo1()
        {
            Level = 1;
        }
        public void DiscoverLevelUp(GameScene scene)
        {
            // Builds demand directly and fills tourism and starting people in one step, without
            // calling LevelUp, so Level stays where it was.
            Destinations = new CityDestinationCollection(this, scene);
            Destinations.GetTourism(City, scene);
            Destinations.GetStartingPeople();
            DisableHighlight();
            // Counts this city as available, the same counter SetData raises for levelled cities
            // on load.
            scene.available_cities++;
        }
        public void FirstLevelUp(GameScene scene)
        {
            // Destinations must exist before the LevelUp calls below, which pass it into
            // Destinations.LevelUp. Tourism and starting people come later, from
            // FinishFirstLevelUp.
            Destinations = new CityDestinationCollection(this, scene);
            // Under the "STAR" seed every city gets two unthreaded level-ups. Otherwise, a passed
            // seeded roll gives important cities two unthreaded level-ups and other cities one
            // threaded one. When there is no roll, only important cities get one threaded
            // level-up, so a plain city stays at the Level set by Initialize.
            if (scene.Settings.Seed == "STAR")
            {
                LevelUp(scene, false);
                LevelUp(scene, false);
            }
            else if (scene.Settings.Random_city_levelup && scene.Session.GetSeed(City.City_id.ToString(), 15) == 0)
            {
                if (Important)
                {
                    LevelUp(scene, false);
                    LevelUp(scene, false);
                }
                else
                    LevelUp(scene, true);
            }
            else if(Important)
                LevelUp(scene, true);
            // The counter goes up even when no level-up happened.
            scene.available_cities++;
        }
        public void FinishFirstLevelUp(GameScene scene)
        {
            // Must follow FirstLevelUp; it completes the setup that DiscoverLevelUp does in one
            // step, and then clears the highlight so the first destinations are not flagged as
            // new.
            Destinations.GetTourism(City, scene);
            Destinations.GetStartingPeople();
            DisableHighlight();
        }
        public void Mark()
        {
            Ai_marked = true;
        }
        public Hub GetHub(ushort company)
        {
            // Linear search that returns the first hub owned by the company, or null.
            for (int i = 0; i < Hubs.Count; i++)
                if (Hubs[i].Company == company)
                    return Hubs[i];
            return null;
        }
        public void GetName()
        {
            Name = City.Name.GetTranslation(IXVIRO.Data.Localization.Language);
        }
        public void Draw(int offset, ThreadDrawLayer layers, JALVOTRO.Engine.GameEngine engine)
        {
            // Cities at level 0 are drawn only while the world editor action is active.
            if(Level>0 || layers.Scene.Action is WorldEditAction)
            CityWorldGraphics.Draw(this, offset, layers, engine);
        }
        public long GetPassengers(CityUser destination)
        {

            // Adds three sums: the direct demand to the destination, indirect passengers whose
            // final stop or next stop is that city, and visitors ready to return there.
            long people = 0;
            for (int i = 0; i < Destinations.Items.Count; i++)
            {
                if (Destinations.Items[i].Destination.User == destination)
                {
                    people += Destinations.Items[i].People;
                    break;
                }
            }
            // An indirect group counts once even if both its Destination and its Next match.
            for (int i = 0; i < Indirect.Count; i++)
            {
                if (Indirect[i].Destination == destination.City || Indirect[i].Next == destination.City)
                    people += Indirect[i].People;
            }
            for (int i = 0; i < Returns.Count; i++)
            {
                if (Returns[i].Home == destination.City)
                    people += Returns[i].Ready;
            }
            return people;
        }
        public float GetFullfilment()
        {
            // A city with no level reports full fulfilment, so it never drags averages down.
            if (Level == 0)
                return 1;
            float percent = 0;
            for (int i = 0; i < Destinations.Items.Count; i++)
                percent += (float)Destinations.Items[i].Percent;
            // Plain mean of each destination's Percent, with every destination weighted equally.
            return percent / Destinations.Items.Count;
        }
        public float GetFullfilmentLastMonth()
        {
            if (Level == 0)
                return 1;
            float percent = 0;
            for (int i = 0; i < Destinations.Items.Count; i++)
                percent += (float)Destinations.Items[i].Last;
            return percent / Destinations.Items.Count;
        }
        public int GetTotalIndirect()
        {
            int total = 0;
            for (int i = 0; i < Indirect.Count; i++)
                total += Indirect[i].People;
            return total;
        }
        public void StartUpdate(GameScene scene)
        {
            if (Level == 0)
                return;
            // Runs before Update; it refreshes Accepts_indirect from the current Indirect list.
            int indirect = GetTotalIndirect();
            // Math.Max keeps the divisor at least 1. Because GetIndirectCapacity starts at 1, a
            // city with no hubs divides by Destinations capacity alone.
            decimal div = Math.Max(GetIndirectCapacity() * Destinations.GetCapacity(), 1);
            // Example: 300 indirect passengers, no hubs and a destination capacity of 100 give
            // 300*10/100 = 30. That exceeds 20 and sets the overflow achievement flag.
            this.Accepts_indirect = (byte)Math.Min((indirect * IndirectFactor()) / div, 255);
            if (Accepts_indirect > 20)
                Main.Achievements.overflow = true;
        }
        public int GetMaxIndirect()
        {
            // Returns the indirect count at which Accepts_indirect reaches 20. Example: capacity
            // 100 gives 100/10*20 = 200, and StartUpdate then yields 200*10/100 = 20. Integer
            // division happens first, so a capacity of 105 also gives 200.
            return (int)(GetIndirectCapacity() * Destinations.GetCapacity()) / IndirectFactor() * 20;
        }
        public int IndirectFactor()
        {
            // Both StartUpdate and GetMaxIndirect use this factor, so changing it keeps them
            // consistent.
            return 10;
        }
        public decimal GetExtraTax()
        {
            // Sums Tax_take times building level over every non-null building slot in every hub.
            decimal tax = 0;
            for (int i = 0; i < Hubs.Count; i++)
            {
                for (int j = 0; j < Hubs[i].Buildings.Length; j++)
                {
                    if (Hubs[i].Buildings[j] != null)
                        tax += Hubs[i].Buildings[j].Entity.Tax_take * Hubs[i].Buildings[j].Level;
                }
            }
            return tax;
        }
        private decimal GetIndirectCapacity()
        {
            // Starts at 1 rather than 0, so a city without hubs still has a base capacity
            // multiplier.
            decimal capacity = 1;
            for (int i = 0; i < Hubs.Count; i++)
            {
                for (int j = 0; j < Hubs[i].Buildings.Length; j++)
                {
                    if (Hubs[i].Buildings[j] != null)
                        capacity += Hubs[i].Buildings[j].Entity.Indirect_capacity * Hubs[i].Buildings[j].Level;
                }
            }
            return capacity;
        }
        public int CaluclateRequiredPassengersQuota()
        {
            int total = 0;
            // Each Threshold is truncated to int before it is added.
            for (int i = 0; i < Destinations.Items.Count; i++)
                total += (int)Destinations.Items[i].Threshold;
            return total;
        }
        public int CaluclatePassengersQuota(Session session)
        {
            int total = 0;
            // q starts at 1 and rises by one every 21600 of Session.Second. For example, Second
            // 50000 gives 50000/21600 + 1 = 3.
            int q = session.Second / 21600 + 1;
            for (int i = 0; i < Destinations.Items.Count; i++)
                total += Destinations.Items[i].GetTaken(q);
            return total;
        }
        public int CalculateConnections()
        {
            int count = 0;
            for (int i = 0; i < Destinations.Items.Count; i++)
            {
                // An outgoing destination counts if it has any progress or if a route already
                // links to it.
                if (Destinations.Items[i].Percent > 0 || Connections_hash.Contains(Destinations.Items[i].Destination))
                    count++;
            }
            for (int i = 0; i < Cities_interest.Count; i++)
            {
                // Also counts cities that list this city as a destination, checked from their
                // side: either they have progress toward it or they have a route connection to it.
                if (Cities_interest[i].Destinations.GetProgress(this) > 0 || Cities_interest[i].Connections_hash.Contains(City))
                    count++;
            }
            return count;
        }
        public void CleanTrust(GameScene scene)
        {
            // The divisor scales with the number of destinations; see GetTrustDivide.
            Trust.CleanTrust(scene, GetTrustDivide());
        }
        public void Update(GameScene scene)
        {
            if (Level == 0)
                return;
            // The second flag is true outside Discover mode, and the third marks the end of a
            // month.
            Destinations.Update(scene.Session.Delta, (scene.Settings.Game_mode != GameMode.Discover), scene.Session.MonthEnd());
            if (scene.Settings.Game_mode == GameMode.Discover)
                UpdateDiscover(scene);
            else
            {
                // Outside Discover mode, trust is cleaned only when the session's command flag
                // asks for it.
                if (scene.Session.Commands.clean_trust)
                    Trust.CleanTrust(scene, GetTrustDivide());
            }
            // Return timers advance even when no vehicles are present.
            for (int i = 0; i < Returns.Count; i++)
                Returns[i].Update(scene.Session.Delta);
            // With no vehicles at the city, the rest of the tick is skipped. That includes
            // indirect cleanup, departure slots and the trust total along with its notifications.
            if (Vehicles.Count == 0)
                return;

            decimal multiplier = 1;
            // A country Train_capacity buff raises the loading multiplier, and the multiplier is
            // passed to every vehicle here regardless of its type.
            CountryBuff buff = scene.Countries[City.Country_id].Buff;
            if (buff != null && buff.Buff == CountryBuff.BuffType.Train_capacity)
                multiplier += buff.Percent;
            // Vehicles are ordered by GetWeight before loading, so that weight decides the loading
            // order.
            if (Vehicles.Count > 1)
                Vehicles.Sort(SortVehicles);
            // All direct loading finishes before any indirect loading starts, so direct demand
            // gets the first share of each vehicle.
            for (int i = 0; i < Vehicles.Count; i++)
                Vehicles[i].Load(scene, multiplier);
            for (int i = 0; i < Vehicles.Count; i++)
                Vehicles[i].LoadIndirect(scene);
            // The loop runs backwards so RemoveAt does not skip the next element.
            for (int i = Indirect.Count - 1; i >= 0; i--)
            {
                // Invalid groups are dropped. Groups whose next stop is this city advance to their
                // following leg.
                if (!Indirect[i].Valid(this))
                    Indirect.RemoveAt(i);
                else if (Indirect[i].Next == City)
                    Indirect[i].MoveForward();
            }
            for (int i = Returns.Count - 1; i >= 0; i--)
            {
                // A return entry with nothing waiting and nothing ready is discarded; AddVisitors
                // recreates it when needed.
                if (Returns[i].Waiting + Returns[i].Ready == 0)
                    Returns.RemoveAt(i);
            }
            // Each vehicle type has its own slot, so one train and one plane can both be cleared
            // to leave at the same time.
            Next_can_leave_road_vehicle = GetNextCanLeave(Next_can_leave_road_vehicle, scene);
            Next_can_leave_train = GetNextCanLeave(Next_can_leave_train, scene);
            Next_can_leave_plane = GetNextCanLeave(Next_can_leave_plane, scene);
            Next_can_leave_ship = GetNextCanLeave(Next_can_leave_ship, scene);

            // The trust code is captured before Trust.GetTotal recomputes totals, so a flip
            // between 0 and 1 caused by this tick can be detected.
            byte old_code = GetTrustCode(scene);
            Trust.GetTotal(scene, GetTrustDivide());
            // Notifications are sent only when more than one company holds trust here. A change
            // away from 0 reports trust gained, and a change away from 1 reports trust lost.
            if (old_code != GetTrustCode(scene) && Trust.Items.Count > 1)
            {
                if (old_code == 0)
                    NotificationPresets.AddTrustGained(this, scene);
                else if (old_code == 1)
                    NotificationPresets.AddTrustLost(this, scene);
            }
        }
        private void UpdateDiscover(GameScene scene)
        {
            // The lose timer runs only when losing is enabled and at least one destination is
            // full. Otherwise it resets.
            if (!scene.Settings.Can_lose || !CityIsFull())
            {
                Timer = 0;
                return;
            }
            // On the first tick of a full period, a city timer task is registered once. Later
            // ticks only add to Timer.
            if (Timer == 0)
            {
                Timer += scene.Session.Delta;
                scene.Session.Tasks.AddCityTimerTask(this, scene.Session);
            }
            else
                Timer += scene.Session.Delta;
            // Sets the lose reason but does not stop the update.
            if(DiscoverLost())
                scene.lose_reason = GameScene.LoseReason.DiscoverCity;
        }
        public bool DiscoverLost()
        {
            // Strictly greater than the default plus 60, so reaching exactly that value does not
            // yet lose.
            return Timer > MainData.Defaults.Discover_timer_city + 60;
        }
        private bool CityIsFull()
        {
            // Stops at the first full destination.
            for (int i = 0; i < Destinations.Items.Count; i++)
            if (Destinations.Items[i].Full_discover)
                return true;
            return false;
        }
        private int GetTrustDivide()
        {
            // Each destination adds 500; for example, 4 destinations give 2000. An empty
            // collection gives 0, and a null Destinations gives 1.
            if (Destinations != null)
                return 500 * Destinations.Items.Count;
            return 1;
        }
        public bool DestinationIndirrectProblem(CityDestination destination, out int amount)
        {
            amount = 0;
            // Only destinations that a route already reaches can report a problem.
            if (!Connections.Contains(destination.Destination))
                return false;
            for (int i = 0; i < Indirect.Count; i++)
            {
                if (Indirect[i].Destination == destination.Destination)
                    amount += Indirect[i].People;
            }
            for (int i = 0; i < Returns.Count; i++)
            {
                if (Returns[i].Home == destination.Destination)
                    amount += Returns[i].Ready;
            }
            // Both the stranded amount and the demand must exceed 10 before a problem is reported.
            if (amount <= 10 || destination.People <= 10)
                return false;
            // Uses integer division. With People 200, an amount of 25 is above 20 and reports
            // true, while 15 reports false.
            return (amount > destination.People / 10);
        }
        private byte GetTrustCode(GameScene scene)
        {
            // Returns only 0 or 1. Every share test compares against Buyout_trust plus a 0.02
            // margin, and only the first hub in the list is examined.
            if (Trust.Dominated == scene.Session.Player)
            {
                if (Hubs.Count > 0)
                {
                    if (Hubs[0].Company == scene.Session.Player)
                    {
                        // If the player dominates and owns the hub, the result is 0 when their
                        // share clears the margin and 1 otherwise.
                        if ((float)Trust.GetTrust(Trust.Dominated) / Trust.Total >= (float)MainData.Defaults.Buyout_trust + 0.02f)
                            return 0;
                        return 1;
                    }
                    else
                    {
                        // If the player dominates but another company holds the hub, the result is
                        // 1 when the player's share clears the margin.
                        if ((float)Trust.GetTrust(scene.Session.Player) / Trust.Total >= (float)MainData.Defaults.Buyout_trust + 0.02f)
                            return 1;
                        return 0;
                    }
                }
                // If the player dominates and there is no hub, the result is 1.
                return 1;
            }
            else if (Hubs.Count > 0 && Hubs[0].Company == scene.Session.Player)
            {
                // If the player owns the hub without dominating, the result is 0 when the
                // dominating company's share clears the margin.
                if ((float)Trust.GetTrust(Trust.Dominated) / Trust.Total >= (float)MainData.Defaults.Buyout_trust + 0.02f)
                    return 0;
                return 1;
            }
            return 0;
        }
        private bool SortVehicles(VehicleBaseUser vehicle_a, VehicleBaseUser vehicle_b)
        {
            // Reports whether a outweighs b under GetWeight.
            return GetWeight(vehicle_a) > GetWeight(vehicle_b);
        }
        private int GetWeight(VehicleBaseUser vehicle)
        {
            // Route progress, vehicle tier and trust are combined. Example: progress 1.0, tier 2
            // and trust 500 give 10000 + 20000 + 500 = 30500, so the tier outweighs a full route's
            // progress.
            return (int)(vehicle.Route.Progress * 10000) + (vehicle.Entity_base.Tier * 10000) + Trust.GetTrust(vehicle.Company);
        }
        private NextCanLeave<T> GetNextCanLeave<T>(NextCanLeave<T> current, GameScene scene) where T : VehicleBaseUser
        {
            // While a vehicle holds the slot, frames grow by Delta times its speed, so faster
            // vehicles release the slot sooner.
            if (current.vehicle != null)
            {
                // Once frames reach the leave timer, the vehicle is released and the excess is
                // kept. For example, a timer of 100 and 110 frames leave 10 for the next vehicle.
                if (current.frames >= MainData.Defaults.City_vehicle_leave_timer)
                {
                    current.vehicle = null;
                    current.frames -= MainData.Defaults.City_vehicle_leave_timer;
                }
                else
                {
                    // The held vehicle keeps the slot for this tick.
                    current.frames += scene.Session.Delta * current.vehicle.Entity_base.Speed;
                    return current;
                }
            }
            for (int i = 0; i < Vehicles.Count; i++)
            {
                // Picks the first vehicle of exactly type T, not a subclass, whose route progress
                // is at least 1.
                if (Vehicles[i].Route.Progress >= 1 && Vehicles[i].GetType() == typeof(T))
                {
                    current.vehicle = Vehicles[i] as T;
                    return current;
                }
            }
            // If no candidate is found, default clears both the vehicle and any leftover frames.
            return default;
        }
        public void AddVisitors(Passengers item, int amount)
        {
            // Visitors are grouped by home city, so each start city has at most one return entry.
            for (int i = 0; i < Returns.Count; i++)
            {
                if (Returns[i].Home == item.Start)
                {
                    Returns[i].AddWaiting(amount);
                    return;
                }
            }
            // A new entry starts from the visitor group's start city, and the waiting count is
            // added after construction.
            ReturnDestination newItem = new ReturnDestination(item.Start);
            newItem.AddWaiting(amount);
            Returns.Add(newItem);
        }
        public void AddIndirect(Passengers item, int amount)
        {
            // Indirect groups are merged only when destination, start and direction all match.
            for (int i = 0; i < Indirect.Count; i++)
            {
                if (Indirect[i].Destination == item.Destination && Indirect[i].Start == item.Start && Indirect[i].going_back == item.going_back)
                {
                    Indirect[i].AddPassengers(amount);
                    return;
                }
            }
            // New groups are stored as a copy already advanced to its next leg, and the amount is
            // added to that copy rather than to item.
            Indirect.Add(item.GetCopyMoveForward());
            Indirect.Last.AddPassengers(amount);
        }
      
        public bool Hover(GameScene scene)
        {
            // Hover counts only when nothing is active or one of the route, road or world edit
            // actions is active.
            if (scene.Selection.Hover != this)
                return false;
            if (scene.Action == null)
                return true;
            if (scene.Action is CreateNewRouteAction || scene.Action is CreateNewRoadAction || scene.Action is WorldEditAction)
                return true;
            return false;
        }
        public void Select(GameScene scene, bool track)
        {
            Select(scene);
            if (track)
                scene.tracking = this;
        }
        public void Select(GameScene scene)
        {
            // In world edit mode the city is either removed or opened in the edit UI, and the
            // highlight is left untouched.
            WorldEditAction action = scene.Action as WorldEditAction;
            if (action != null)
            {
                if (action.Action == "remove")
                    action.RemoveCity(this);
                else if (!scene.Selection.IsSelected(this))
                    scene.Selection.AddUI(new EditCityUI(this, action, scene));
                // Returning here skips the last_dest update below.
                return;
            }
            if (!scene.Selection.IsSelected(this))
                scene.Selection.AddUI(new CityUI(this, scene));
            // Opening the city UI marks every current destination as seen, which turns Highlight
            // off.
            last_dest = Destinations.Items.Count;
        }
        public void LevelDown(GameScene scene)
        {
            // Two floors block shrinking: the global shrink level and the per-city min_level.
            if (Level <= MainData.Defaults.City_shrink_level || Level <= min_level)
                return;
            Level--;
            Destinations.LevelDown(this, scene);
            // Only cities served by a player route produce a level-down notification. The list is
            // locked while this city is added.
            if (PlayerCity(scene))
            {
                lock (NotificationPresets.Level_down)
                {
                    NotificationPresets.Level_down.Add(this);
                }
            }
            // The achievement metric counts only when the player owns this city's first hub.
            if (Hubs.Count > 0 && Hubs[0].Company == scene.Session.Player)
            {
                lock (Main.Achievements)
                {
                    Main.Achievements.metric_level_down++;
                }
            }
        }
        public byte GetLowestDemandPrice(GameScene scene)
        {
            CountryBuff buff = scene.Countries[City.Country_id].Buff;
            // A Demand_price buff is returned as a whole percent; for example, 0.15 becomes 15.
            // Without the buff the result is 0.
            if (buff != null && buff.Buff == CountryBuff.BuffType.Demand_price)
                return (byte)(buff.Percent * 100);
            return 0;
        }
        public void LevelUp(GameScene scene, bool threaded)
        {
            // Level never goes above the scene's city maximum, and at the cap nothing else
            // happens.
            if (Level >= scene.Max_level_city)
                return;
            Level++;
            Destinations.LevelUp(this, scene, threaded);
            // Player cities notify and record the max-level statistic outside Sandbox. Other
            // cities have their highlight cleared, so new destinations are not flagged.
            if (PlayerCity(scene))
            {
                if (scene.Settings.Game_mode != GameMode.Sandbox)
                {
                    lock (NotificationPresets.Level_up)
                    {
                        NotificationPresets.Level_up.Add(this);
                    }
                    scene.Statistics.MaxCounter("citym", Level);
                    Main.Statistics.MaxCounter("citym", Level);
                }
            }
            else
                DisableHighlight();
        }
        public void DisableHighlight()
        {
            // Marks every current destination as seen.
            last_dest = Destinations.Items.Count;
        }
        public void AddRoute(RouteInstance route)
        {
            // Duplicate routes are ignored, which keeps Routes free of repeats.
            if (Routes.Contains(route))
                return;
            Routes.Add(route);
            GetConnections();
        }
        public void RemoveRoute(RouteInstance route)
        {
            // Removes only the first match. The connection rebuild happens only when a route was
            // actually removed.
            for (int i = 0; i < Routes.Count; i++)
            {
                if (Routes[i] == route)
                {
                    Routes.RemoveAt(i);
                    GetConnections();
                    return;
                }
            }
        }
        public void ClearConnections()
        {
            // Empties both collections without rebuilding them from Routes.
            Connections.Clear();
            Connections_hash.Clear();
        }
        public void GetConnections()
        {
            // Rebuilds from scratch so removed routes leave nothing behind.
            Connections.Clear();
            Connections_hash.Clear();
            for (int i = 0; i < Routes.Count; i++)
            {
                for (int j = 0; j < Routes[i].Instructions.Cities.Length; j++)
                {
                    // Skips this city. HashSet.Add returns false for a repeat, so each city enters
                    // Connections once, in first-seen order.
                    if (Routes[i].Instructions.Cities[j] != this && Connections_hash.Add(Routes[i].Instructions.Cities[j].City))
                        Connections.Add(Routes[i].Instructions.Cities[j].City);
                }
            }
        }
        public void NextMonth(GameScene scene)
        {
            // Cities at level 0 take no part in monthly growth.
            if (Level == 0)
                return;
            // From the second month on, the city cannot shrink below its current level.
            if (scene.Session.SecondMonth())
                min_level = (byte)Level;
            Destinations.NextMonth();
            // After growth, progress is reset with false. Without growth it is reset with true,
            // and the city may shrink, except in Discover mode.
            if (Destinations.CanGrow())
            {
                LevelUp(scene, true);
                SpawnFireworks(scene);
                Destinations.ResetProgress(false);
            }
            else
            {
                Destinations.ResetProgress(true);
                if (Destinations.CanShrink(this) && scene.Settings.Game_mode != GameMode.Discover)
                    LevelDown(scene);
                else
                {
                    // Outside second months, only cities whose id matches the month modulo 6
                    // refresh their last destination. For example, id 14 and month 8 both give 2,
                    // so that city refreshes that month.
                    if (!scene.Session.SecondMonth() && City.City_id % 6 == scene.Session.Month % 6)
                        Destinations.UpdateLastDestination(this, scene, false);
                }
            }
            // Tourism is recomputed every month whatever the outcome above.
            Destinations.GetTourism(City, scene);
        }
        public void SpawnFireworks(GameScene scene)
        {
            // No fireworks are created when the setting is 0 or less.
            if(Main.Settings.fireworks>0)
            new FireworksUser(this, Location, City.GetCountry(scene).colors, scene);
        }
        public bool PlayerCity(GameScene scene)
        {
            // True if any route's vehicle belongs to the player's company.
            Company company = scene.Session.GetPlayer();
            for (int i = 0; i < Routes.Count; i++)
            {
                if (Routes[i].Vehicle.GetCompany(scene) == company)
                    return true;
            }
            return false;
        }
        public void TrySetRoad(RoadUser road)
        {
            // The Try variants ignore null and also point the target back at this city. The Set
            // variants only assign the field and accept null.
            if (road == null)
                return;
            Road = road;
            Road.OverrideCity(City);
        }
        public void SetRoad(RoadUser road)
        {
            Road = road;
        }
        public void TrySetRail(RoadUser rail)
        {
            if (rail == null)
                return;
            Rail = rail;
            Rail.OverrideCity(City);
        }
        public void SetRail(RoadUser rail)
        {
            Rail = rail;
        }
        public void TrySetSea(SeaNodeUser sea)
        {
            if (sea == null)
                return;
            Sea = sea;
            Sea.OverrideCity(City);
        }
        public void SetSea(SeaNodeUser sea)
        {
            Sea = sea;
        }
        public void InvalidateBestPaths(VehicleBaseUser vehicle)
        {
            for (int i = 0; i < Destinations.Items.Count; i++)
                Destinations.Items[i].InvalidateBestPath(vehicle);
        }
        public string GetWaitingOutOf<T>(T vehicle) where T : VehicleBaseUser
        {
            int count = 0;
            // Position is counted from 1 among vehicles of exactly type T, and it stays 0 if the
            // vehicle is absent. Example: three trains with the vehicle second give OutOf(2, 3).
            int index = 0;
            for (int i = 0; i < Vehicles.Count; i++)
            {
                if (Vehicles[i].GetType() == typeof(T))
                {
                    count++;
                    if (Vehicles[i] == vehicle)
                        index = count;
                }
            }
            return StrConversions.OutOf(index, count);
        }
        public void GetTourism(GameScene scene)
        {
            Destinations.GetTourism(City, scene);
        }
        public bool CanLeave(VehicleBaseUser vehicle)
        {
            // With more than 10 vehicles present, every vehicle may leave. Otherwise only the
            // vehicle held in one of the four slots may.
            if (Vehicles.Count > 10)
                return true;
            return Next_can_leave_road_vehicle.vehicle == vehicle || Next_can_leave_train.vehicle == vehicle || Next_can_leave_plane.vehicle == vehicle || Next_can_leave_ship.vehicle == vehicle;
        }
        public string GetNameWithIcon(GameScene scene)
        {
            // Prefixes the name with an icon tag built from the country's ISO 3166-1 code.
            return "<!cicon_" + (City.GetCountry(scene)).ISO3166_1 + ":28> " + Name;
        }
        public bool WantsToTravel(CityUser city)
        {
            // True if any destination entry's city user is the given city.
            for (int i = 0; i < Destinations.Items.Count; i++)
            {
                if (Destinations.Items[i].Destination.User == city)
                    return true;
            }
            return false;
        }
        public bool CanBuildHub(Company company)
        {
            // Once a hub exists, the company must dominate and exceed the Buyout_trust share.
            // Before that, a city dominated by nobody (ushort.MaxValue) or by the company itself
            // is enough.
            if (Hubs.Count > 0)
                return Trust.Dominated == company.ID && Trust.GetPercent(company.ID) > MainData.Defaults.Buyout_trust;
            return Trust.Dominated == ushort.MaxValue || Trust.Dominated == company.ID;
        }
        public void AddTrust(ushort company, int amount, GameScene scene)
        {
            // The base multiplier is 10, plus Country_trust_bonus when the company dominates the
            // country.
            int multiplier = 10;
            if (City.GetCountry(scene).Dominated == company)
                multiplier += MainData.Defaults.Country_trust_bonus;
            Hub hub = GetHub(company);
            if (hub != null)
            {
                // Building bonuses add to the country trust factor. Example: a factor of 1.0 and
                // one level-2 building with Trust_city 0.5 give 2.0, so the multiplier becomes 20
                // and an amount of 3 adds 60.
                decimal mul = scene.Countries[City.Country_id].GetTrust(company);
                for (int i = 0; i < hub.Buildings.Length; i++)
                {
                    if (hub.Buildings[i] != null)
                        mul += hub.Buildings[i].Entity.Trust_city * hub.Buildings[i].Level;
                }
                // The product is truncated to int before it is applied.
                multiplier = (int)(multiplier * mul);
            }
            else
            {
                multiplier = (int)(multiplier * scene.Countries[City.Country_id].GetTrust(company));
            }
            Trust.AddTrust(company, amount * multiplier);
        }
        public override string ToString()
        {
            return Name;
        }
        //reach
        public void NewReach(GameScene scene)
        {
            Reach = new CityReachList(scene);
        }
        public void GetData(SavingHeader header, SavingStream stream)
        {
            // Write order is fixed and must match SetData field for field.
            stream += this.Level;
            stream += min_level;
            stream += Ai_marked;
            // A presence flag comes before Destinations so a null collection can be saved.
            stream += Destinations != null;
            if(Destinations!=null)
                Destinations.GetData(header, stream);
            stream += Timer;
            stream += last_dest;
            stream += Indirect.Count;
            for (int i = 0; i < Indirect.Count; i++)
                Indirect[i].GetData(stream);
            stream += Returns.Count;
            for (int i = 0; i < Returns.Count; i++)
                Returns[i].GetData(stream);
            // Departure slots save only their frames and whether a vehicle was held, not which
            // one.
            Next_can_leave_road_vehicle.GetData(stream);
            Next_can_leave_train.GetData(stream);
            Next_can_leave_plane.GetData(stream);
            Next_can_leave_ship.GetData(stream);
            Trust.GetData(header, stream);
            stream += Important;
        }
        public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            // Each version check below decides whether a field exists in the save, so these reads
            // have to stay in this order.
            Level = (int)stream;
            if (header.Version_game >= new PriraVio.Utility.Version(0, 2, 9))
            {
                min_level = (byte)stream;
            }
            else
                min_level = 2;
            Ai_marked = (bool)stream;
            // Saves up to 0.2.18 have no presence flag. Short-circuit evaluation skips reading the
            // bool for them and always builds Destinations.
            if (header.Version_game <= new PriraVio.Utility.Version(0, 2, 18) || (bool)stream)
            {
                Destinations = new CityDestinationCollection(this, header, stream, scene);
                Destinations.GetTourism(City, scene);
            }
            else
                Destinations = null;
            if (header.Version_game >= new PriraVio.Utility.Version(0, 2, 19))
            {
                Timer = (int)stream;
            }
            // Saves before 0.1.11 record every destination as seen, so nothing is highlighted
            // after loading.
            if (header.Version_game >= new PriraVio.Utility.Version(0, 1, 11))
                last_dest = (int)stream;
            else if (Destinations != null)
                last_dest = Destinations.Items.Count;
            // The list is cleared before reading so that loading into a used instance does not
            // duplicate entries.
            Indirect.Clear();
            int count = (int)stream;
            for (int i = 0; i < count; i++)
                Indirect.Add(new Passengers(header, stream, scene));
            Returns.Clear();
            count = (int)stream;
            for (int i = 0; i < count; i++)
                Returns.Add(new ReturnDestination(header, stream, scene));
            if (header.Version_game >= new PriraVio.Utility.Version(0, 1, 5))
            {
                // SetData clears the vehicle and reports whether one was held. The pick that
                // follows then chooses a departure-ready vehicle, keeping the loaded frames only
                // if it finds one.
                if (Next_can_leave_road_vehicle.SetData(stream))
                    Next_can_leave_road_vehicle = GetNextCanLeave(Next_can_leave_road_vehicle, scene);
                if (Next_can_leave_train.SetData(stream))
                    Next_can_leave_train = GetNextCanLeave(Next_can_leave_train, scene);
                if (Next_can_leave_plane.SetData(stream))
                    Next_can_leave_plane = GetNextCanLeave(Next_can_leave_plane, scene);
                if (Next_can_leave_ship.SetData(stream))
                    Next_can_leave_ship = GetNextCanLeave(Next_can_leave_ship, scene);
            }
            else if (header.Version_game >= new PriraVio.Utility.Version(0, 1, 3))
            {
                // Saves from 0.1.3 up to 0.1.5 stored a single flag, which resets all four slots
                // and picks again.
                if ((bool)stream)
                {
                    Next_can_leave_road_vehicle = default;
                    Next_can_leave_train = default;
                    Next_can_leave_plane = default;
                    Next_can_leave_ship = default;
                    Next_can_leave_road_vehicle = GetNextCanLeave(Next_can_leave_road_vehicle, scene);
                    Next_can_leave_train = GetNextCanLeave(Next_can_leave_train, scene);
                    Next_can_leave_plane = GetNextCanLeave(Next_can_leave_plane, scene);
                    Next_can_leave_ship = GetNextCanLeave(Next_can_leave_ship, scene);
                }
            }

            // Saves older than 0.2.0 start with empty trust.
            if (header.Version_game >= new PriraVio.Utility.Version(0, 2, 0))
                Trust.SetData(header, stream, scene, GetTrustDivide());
            else
                Trust = new CompanyTrust();

            // For saves before 0.2.9, importance comes only from Capital or Big, and the seeded
            // promotion from Initialize is not applied.
            if(header.Version_game >= new PriraVio.Utility.Version(0, 2, 9))
                Important = (bool)stream;
            else
                Important = City.Capital || City.Big;
            // Matches the available_cities increments the level-up methods make for new games.
            if (Level > 0)
                scene.available_cities++;
        }
        /// <summary>
        /// A value type, so it is changed through copies and then stored back into the owning
        /// field.
        /// </summary>
        private struct NextCanLeave<T> where T : VehicleBaseUser
        {
            public int frames;
            public T vehicle;
            //save
            public void GetData(JALVOTRO.Utility.SavingStream stream)
            {
                stream += frames;
                // Only whether a vehicle was held is written. Loading finds a vehicle again
                // through GetNextCanLeave.
                stream += vehicle != null;
            }
            //load
            public bool SetData(ReadingStream stream)
            {
                // The vehicle is always cleared, whatever the flag. The return value tells the
                // caller whether to pick a new one.
                vehicle = default;
                frames = (int)stream;
                if (!(bool)stream)
                    return false;
                return true;
            }
        }
    }
}
