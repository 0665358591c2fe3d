/*
 * Holds one candidate route for a generated company and drives it toward a CommandNewRoute over
 * repeated Apply calls. Each call does at most one step: selling the vehicle being replaced,
 * upgrading a full hub, buying one road or rail segment, or queuing the route. It returns false
 * when the plan should be kept and retried, and true when the plan is done or dropped. The road
 * field carries the segment being built between calls; it is not saved, so after loading the
 * search restarts from the first pair of cities. GetData and SetData must write and read fields in
 * the same order.
 */
using System;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.Commands;
using IXVIRO.UI;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Utility;
using IXVIRO.Data;
using Steamworks;

namespace IXVIRO.GameWorld.AI
{
    public class GeneratedPlan
    {
        /// <summary>
        /// Set to 0 on creation and to -1 once selling Current begins; saved and restored with the
        /// plan.
        /// </summary>
        public int age;
        public decimal Weight { get; private set; }
        public NewRouteSettings Settings { get; private set; }
        public VehicleBaseUser Current { get; private set; }
        public long Price { get; private set; }

        private RoadRoute road;

        /// <summary>
        /// Current, when given, is the vehicle sold before the new route is created.
        /// </summary>
        public GeneratedPlan(decimal weight, NewRouteSettings settings, long price, VehicleBaseUser current = null)
        {
            this.Weight = weight;
            this.Settings = settings;
            this.Current = current;
            this.age = 0;
        }

        public GeneratedPlan(SavingHeader header, JALVOTRO.Utility.ReadingStream stream, GameScene scene)
        {
            this.SetData(header, stream, scene);
        }

        public Country GetCountry(GameScene scene)
        {
            if (Settings.Cities.Count > 0)
                return Settings.Cities[0].City.GetCountry(scene);
            return null;
        }

        /// <summary>
        /// A manager, when given, supplies the hub and the budget in place of the first city's
        /// company hub and the company's wealth.
        /// </summary>
        public bool Apply(Company company, GameScene scene, HubManager manager = null)
        {
            if (Settings.vehicle == -1)
                return true;
            // An empty inventory for this vehicle in the country keeps the plan waiting. So does a
            // pending sale, because SellCurrent reports true only once Current is destroyed.
            if (company.GetInventory(Settings.GetVehicleEntity(), GetCountry(scene), scene) == 0 ||
                (Current != null && !this.SellCurrent(company, scene, manager)))
                return false;
            Current = null;
            // A route needs one to ten cities, and at least two for road or rail; any other count
            // drops the plan.
            if (Settings.Cities.Count == 0 || Settings.Cities.Count > 10 ||
                (Settings.Cities.Count < 2 && Settings.GetVehicleEntity() is TrainEntity or RoadVehicleEntity))
                return true;
            Price = 0;
            Hub hub = manager == null ? Settings.Cities[0].GetHub(company.ID) : manager.Hub;
            if (hub == null)
                return true;
            long wealth = manager == null ? company.Wealth : manager.Budget;
            // A full hub blocks the route. The next level is ordered when wealth exceeds cost ×
            // level × price adjust; at an adjust of 1, a level-2 hub needs more than twice the
            // default level cost. The plan waits either way.
            if (hub.Full())
            {
                if (wealth > MainData.Defaults.Hub_level_cost * hub.Level * scene.Session.GetPriceAdjust())
                    scene.Session.Commands.Add(new CommandUpgradeHub(company.ID, hub.City, (ushort)(hub.Level + 1), manager));
                return false;
            }
            VehicleBaseEntity entity = Settings.GetVehicleEntity();
            // Too poor for one vehicle: managed plans wait, while company plans are dropped only
            // if last month's balance was zero or negative.
            if (wealth < entity.GetPrice(scene, company, scene.Cities[hub.City].User))
            {
                if (manager != null)
                    return false;
                return company.GetLastMonthBalance() <= 0;
            }
            // Road and rail routes need their track first; the plan is dropped only when the path
            // search returned an empty road.
            if ((entity is TrainEntity && !InfrastructureIsReady(company, scene, false, manager)) ||
                (entity is RoadVehicleEntity && !InfrastructureIsReady(company, scene, true, manager)))
                return road != null && road.Road.Length == 0;
            scene.Session.Commands.Add(new CommandNewRoute(company.ID, Settings, false, manager));
            return true;
        }

        /// <summary>
        /// Starts the sale of Current and reports whether it is already gone. The command is queued
        /// at end of frame, so for a live vehicle this returns false and a later Apply sees
        /// Destroyed.
        /// </summary>
        private bool SellCurrent(Company company, GameScene scene, HubManager manager)
        {
            age = -1;
            if (Current.Destroyed)
                return true;
            scene.Session.AddEndOfFrameAction(() => this.SellCurrentEndOfFrame(company, scene, manager), false);
            return Current.Destroyed;
        }

        private void SellCurrentEndOfFrame(Company company, GameScene scene, HubManager manager)
        {
            // Settings keep the replaced vehicle's upgrade data before the sell command is queued.
            Settings.upgrade = new UpgradeSettings(Current, scene);
            scene.Session.Commands.Add(new CommandSell(company.ID, Current.ID, Current.Type, manager));
        }

        /// <summary>
        /// Buys at most one segment per call and returns false after queuing a purchase. The next
        /// call sees a price of 0 for the built segment and moves on through GetNextRoad, which
        /// returns true only when no segment remains.
        /// </summary>
        private bool InfrastructureIsReady(Company company, GameScene scene, bool is_road, HubManager manager)
        {
            // Lazy first search between the first two cities; its return value is not used here.
            if (road == null)
                this.GetNextRoad(company, scene, is_road);
            long price = road.GetPrice(is_road ? MainData.Defaults.Road_price : MainData.Defaults.Rails_price, is_road, scene.Session);
            if (road.Road.Length == 0)
                return false;
            else if (price == 0)
                return this.GetNextRoad(company, scene, is_road);
            if (manager != null)
            {
                if (price > manager.Budget)
                    return false;
                scene.Session.Commands.Add(new CommandBuyRoad(company.ID, road, is_road, manager));
                return false;
            }
            else if (price > company.Wealth)
                return false;
            scene.Session.Commands.Add(new CommandBuyRoad(company.ID, road, is_road, manager));
            return false;
        }

        /// <summary>
        /// Moves road to the next pair of cities and returns true once no further segment is
        /// needed. With two cities that is as soon as any segment exists; with more, it is when the
        /// current segment already ends at the last city.
        /// </summary>
        private bool GetNextRoad(Company company, GameScene scene, bool is_road)
        {
            if (road == null)
            {
                if (is_road)
                    road = RoadPathSearch.GetRoute(Settings.Cities[0], Settings.Cities[1], false, 0);
                else
                    road = RoadPathSearch.GetRails(Settings.Cities[0], Settings.Cities[1], false, 0);
            }
            else if (Settings.Cities.Count > 2)
            {
                if (road.Road[road.Road.Length - 1].City == Settings.Cities.Last.City)
                    return true;
                // Finds the city the current segment starts from and searches the leg from i+1 to
                // i+2; the bound keeps i+2 inside the list. With cities A, B, C, D and a segment
                // starting at B, the new segment runs from C to D.
                for (int i = 0; i < Settings.Cities.Count - 2; i++)
                {
                    if (road.Road[0].City == Settings.Cities[i].City)
                    {
                        if (is_road)
                            road = RoadPathSearch.GetRoute(Settings.Cities[i + 1], Settings.Cities[i + 2], false, 0);
                        else
                            road = RoadPathSearch.GetRails(Settings.Cities[i + 1], Settings.Cities[i + 2], false, 0);
                        break;
                    }
                }
            }
            else
                return true;
            return false;
        }

        /// <summary>
        /// True only when a is strictly heavier; equal weights give false.
        /// </summary>
        public static bool Smaller(GeneratedPlan a, GeneratedPlan b)
        {
            return a.Weight > b.Weight;
        }

        /// <summary>
        /// Current is written as a presence flag followed by its type byte and ID; road is not
        /// written.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += age;
            stream += Weight;
            stream += Price;
            if (Current != null)
            {
                stream += true;
                stream += (byte)Current.Type;
                stream += Current.ID;
            }
            else
                stream += false;
            Settings.GetData(header, stream);
        }

        /// <summary>
        /// Current is looked up by type and index in the session's vehicle lists. An index of -1 or
        /// any other type leaves it null.
        /// </summary>
        private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            age = (int)stream;
            Weight = (decimal)stream;
            Price = (long)stream;
            if ((bool)stream)
            {
                UserTypes t = (UserTypes)(byte)stream;
                int index = (int)stream;
                if (index > -1)
                {
                    if (t == UserTypes.Road_vehicle)
                        Current = scene.Session.Road_vehicles[index];
                    else if (t == UserTypes.Train)
                        Current = scene.Session.Trains[index];
                    else if (t == UserTypes.Plane)
                        Current = scene.Session.Planes[index];
                    else if (t == UserTypes.Ship)
                        Current = scene.Session.Ships[index];
                }
            }
            Settings = new NewRouteSettings(header, stream, scene);
        }
    }
}
