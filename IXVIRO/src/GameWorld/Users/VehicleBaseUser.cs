/*
 * Shared state and game logic for a vehicle owned by a company: its position, home hub, active
 * route, passengers and three monthly metrics (balance, efficiency, throughput). A vehicle is
 * built either from purchase settings or by the parameterless constructor followed by SetData from
 * a save stream. Subclasses supply drawing, movement and pathfinding. Update advances the route,
 * rewrites this month's efficiency and moves the vehicle between map chunks, while NextMonth
 * closes the monthly metrics. GetData/SetData and GetUpgradeData/SetUpgradeData must write and
 * read fields in matching order. SetData skips fields absent from older save versions.
 */
using Microsoft.Xna.Framework;
using JALVOTRO.Engine;
using JALVOTRO.Utility;
using PriraVio.Utility;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.Commands;
using IXVIRO.UI;
using IXVIRO.UI.Floating;
using System;
using System.Collections.Generic;
using System.Linq;
using Version = PriraVio.Utility.Version;

namespace IXVIRO.GameWorld.Users
{
    public abstract class VehicleBaseUser : IVehicle, IUser, IStaticUser
    {
        public int ID { get; protected set; }
        public Hub Hub { get; private set; }
        public ushort Company { get; private set; }
        public DVector Location { get; protected set; }
        public YearlyMetrics Balance { get; private set; }
        public YearlyMetrics Efficiency { get; private set; }
        public YearlyMetrics Throughput { get; private set; }
        public RouteInstance Route { get; private set; }
        public VehiclePassengers Passengers { get; private set; }

        /// <summary>
        /// Entity of the this.
        /// </summary>
        protected VehicleBaseEntity entity;
        /// <summary>
        /// How many kilometres this can cover in one month.
        /// </summary>
        public int Speed { get; protected set; }
        /// <summary>
        /// Shared by all vehicles; both constructors raise it to at least 0.1.
        /// </summary>
        public static float scale;
        /// <summary>
        /// Custom name shown on the map.
        /// </summary>
        public string name;
        /// <summary>
        /// The month in when this was last evaluated for destruction.
        /// </summary>
        public long evaluated_on;
        /// <summary>
        /// The count of stops done so far.
        /// </summary>
        public long stops;
        /// <summary>
        /// Count of cities checked for pathfinding since last move.
        /// </summary>
        protected int searches;
        public abstract UserTypes Type { get; }
        public abstract int Type_id { get; }
        /// <summary>
        /// Entity of the this.
        /// </summary>
        public VehicleBaseEntity Entity_base { get { return entity; } }
        IVehicleEntity IVehicle.Entity { get { return entity; } }
        /// <summary>
        /// One less than the months recorded in Balance, the same value GetAge returns.
        /// </summary>
        public int Age { get { return Balance.Months - 1; } }
        public virtual bool Can_move { get { return true; } }
        public abstract bool Destroyed { get; }
        /// <summary>
        /// Allows searches 0 through 10. Update resets the count whenever the route was not moving
        /// before the tick.
        /// </summary>
        public bool Can_search { get { return searches <= 10; } }
        public abstract void Draw(int offset, ThreadDrawLayer layers, GameEngine engine);
        public abstract void Select(GameScene scene);
        public abstract void ClearCityData();
        public abstract void ClearCityDataOnlyInvalid();
        public abstract CityPath GetIndirect(City city, int best_path, GameScene scene, int limit = -1);
        public abstract int GetNextRoute(GameScene scene);
        public abstract void Move(decimal amount);
        public abstract DVector GetLocation();

        /// <summary>
        /// Creates a new instance of this.
        /// </summary>
        protected VehicleBaseUser()
        {
            // Prevent div zero.
            if (VehicleBaseUser.scale <= 0.1f)
                VehicleBaseUser.scale = 0.1f;
        }
        /// <summary>
        /// Creates a new instance of this.
        /// </summary>
        protected VehicleBaseUser(ushort company, BuyVehicleSettings settings)
        {
            // Prevent div zero.
            if (VehicleBaseUser.scale <= 0.1f)
                VehicleBaseUser.scale = 0.1f;

            // Set data
            entity = settings.Entity;
            // Speed is copied from the entity and recomputed from it again on load.
            Speed = settings.Entity.Speed_move;
            Company = company;
            // A new vehicle starts at the first city of its route.
            Location = settings.Route.Cities[0].Location;

            Balance = new YearlyMetrics();
            Efficiency = new YearlyMetrics();
            Throughput = new YearlyMetrics();

            Hub = settings.Hub;
            Route = new RouteInstance(settings.Route, this, settings.Scene);

            // Trains size the passenger store by Max_capacity; other entities use Capacity.
            Passengers = new VehiclePassengers(entity is TrainEntity trn ? trn.Max_capacity : entity.Capacity, entity.GetLoadSpeed());
        }

        // Generic methods.
        public static Vector2 Looped(Vector2 a, Vector2 b)
        {
            // Width of the horizontally wrapping map. b is shifted by one width so it lies within
            // half a width of a, and Y is unchanged. Example: a.X = 10, b.X = 390 gives a
            // difference of -380, below -200.375, so b becomes X = -10.75.
            const float map_x = 400.75f;

            if (a.X - b.X < -map_x / 2)
                return new Vector2(b.X - map_x, b.Y);
            else if (a.X - b.X > map_x / 2)
                return new Vector2(b.X + map_x, b.Y);
            return new Vector2(b.X, b.Y);
        }

        // Drawing and sounds.
        /// <summary>
        /// Plays the vehicle sounds.
        /// </summary>
        protected void PlaySounds(Vector2 offset, ThreadDrawLayer layers, GameEngine engine)
        {
            // Sounds play only when zoomed in to 8 or closer, when the route is not loading and
            // when the session is not paused.
            if (layers.Scene.Camera.Zoom <= 8f && !Route.Loading && layers.Scene.Session.Speed != Session.PlaySpeed.Pause)
            {
                float volume = 1;
                // Volume drops in a straight line from 1 at Zoom_min to 0 at zoom 8; halfway
                // between them gives 0.5, before the cruise setting scales it.
                volume -= (layers.Scene.Camera.Zoom - CameraControls.Zoom_min) / (8f - CameraControls.Zoom_min);
                volume *= Main.Settings.cruise;

                if (volume <= 0)
                    return;

                // The tracked vehicle plays its track sound at full zoom volume, with no distance
                // falloff.
                if (layers.Scene.tracking == this)
                {
                    engine.Sound_system.Ambience.SetSoundThreadVolume(Entity_base.Sound_track, volume);
                    return;
                }

                // Other vehicles fade with planar distance from the camera's X/Z position,
                // reaching 0 at distance 8; non-positive volumes are skipped.
                volume *= (8f - Vector2.Distance(offset, new Vector2(layers.Camera.Position.X, layers.Camera.Position.Z))) / 8f;
                if (Entity_base.Sound_ambience != null && volume > 0)
                    engine.Sound_system.Ambience.SetSoundThreadVolume(Entity_base.Sound_ambience, volume);
            }
        }

        // Game methods.
        public void MarkLine(Route instructions)
        {
            Route.MarkLine(instructions);
        }
        /// <summary>
        /// Order matters. Passengers are refunded, or just removed while loading. Import cost is
        /// charged, and the old route is destroyed before the new one is built. The vehicle then
        /// moves to the new hub's vehicle list.
        /// </summary>
        public void ChangeRoute(NewRouteSettings settings, Hub hub, GameScene scene)
        {
            var player = GetCompany(scene);

            if (!Route.Loading)
                Passengers.RemoveAndRefund(Route, player);
            else
                Passengers.RemovePassengers();

            // The cost runs from the current Hub's city to the new hub's city, since Hub is
            // reassigned only afterwards.
            long cost = GetImportCost(scene.Cities[hub.City].User, scene);
            if (cost > 0)
                player.AddExpense(cost, this);

            Route.Destroy();

            Route = new RouteInstance(new Route(settings), this, scene);

            if (Hub != hub)
            {
                Hub.Vehicles.Remove(this);
                Hub = hub;
                Hub.Vehicles.Add(this);
            }
        }
        public virtual void Update(GameScene scene)
        {
            // Read before Route.Update. A vehicle that was standing still has its search count
            // reset and keeps its location and chunk for this tick.
            bool moved_before = Route.Moving;

            Route.Update(scene);
            WriteEfficiency();

            if (!moved_before)
            {
                this.searches = 0;
                return;
            }

            var loc = Route.GetLocation();

            // The chunk index is told about the move first, then Location is updated.
            scene.Chunks.MoveUser(this, loc);
            this.Location = loc;
        }
        /// <summary>
        /// Both loading methods resolve the owning company from the scene on each call.
        /// </summary>
        public void Load(GameScene scene, decimal capacity_mod)
        {
            Passengers.Load(Route, GetCompany(scene), scene, capacity_mod);
        }
        public void LoadIndirect(GameScene scene)
        {
            Passengers.LoadIndirect(Route, GetCompany(scene), scene);
        }
        public void ChangeCompany(Company company)
        {
            Company = company.ID;
        }
        /// <summary>
        /// Company holds an ID that indexes Session.Companies.
        /// </summary>
        public Company GetCompany(GameScene scene)
        {
            return scene.Session.Companies[Company];
        }

        // Draw methods.
        protected Color GetCustomColor(int view)
        {
            // View 2 shades by this month's balance, reaching full colour at ±100000. For example,
            // -50000 is halfway to the negative colour.
            if (view == 2)
            {
                long money = Balance.GetCurrentMonth();

                if (money < 0)
                    return Color.Lerp(Color.White, LabelPresets.Color_negative, (float)Math.Min(-money / 100000f, 1f));
                else
                    return Color.Lerp(Color.White, LabelPresets.Color_positive, (float)Math.Min(money / 100000f, 1f));
            }
            else if (view == 3)
            {
                // Current_passengers is used directly as the blend amount, the same fraction
                // WriteEfficiency stores as a percentage.
                return Color.Lerp(Color.White, LabelPresets.Color_positive, (float)Passengers.Current_passengers);
            }
            else if (view == 4)
            {
                // Efficiency is stored as a percentage, so 100 gives the full positive colour;
                // views other than 2–4 are gray.
                return Color.Lerp(Color.White, LabelPresets.Color_positive, Efficiency.GetCurrentMonth() / 100f);
            }

            return Color.Gray;
        }

        /// <summary>
        /// Detaches the vehicle from its route, the selection UI, the chunk index and its hub's
        /// vehicle list.
        /// </summary>
        public virtual void Destroy(GameScene scene)
        {
            Route.Destroy();

            scene.Selection.RemoveUI((IUser)this);
            scene.Chunks.RemoveUser(this);

            Hub.Vehicles.Remove(this);
        }
        protected bool Hover(GameScene scene)
        {
            // Counts as hovered only while no scene action is active or while copying a route.
            return scene.Selection.Hover == this && (scene.Action == null || scene.Action is CopyRouteAction);
        }
        /// <summary>
        /// The negated current value is written first, so the month ends up holding the new load
        /// percentage and not a sum. Example: stored 40 with load 0.65 writes -40 then 65, leaving
        /// 65.
        /// </summary>
        private void WriteEfficiency()
        {
            Efficiency.Write(-Efficiency.GetCurrentMonth());
            Efficiency.Write((int)(Passengers.Current_passengers * 100));
        }
        /// <summary>
        /// Efficiency is refreshed before the month closes, so the closed month keeps the latest
        /// load.
        /// </summary>
        public virtual void NextMonth()
        {
            WriteEfficiency();
            Efficiency.NextMonth();
            Balance.NextMonth();
            Passengers.NextMonth();
            Throughput.NextMonth();
        }

        // Inventory
        public int GetAge()
        {
            // A vehicle with one recorded month is age 0.
            return Balance.Months - 1;
        }
        /// <summary>
        /// Months of value left out of 120, never below 60. Age 30 gives 90, and age 80 gives 40,
        /// raised to 60.
        /// </summary>
        public int GetValueAge()
        {
            int value_age = 120 - GetAge();
            if (value_age < 60)
                value_age = 60;
            return value_age;
        }
        /// <summary>
        /// Resale value is price × value_age / 120 with integer division. At price 1200 and age 30
        /// that is 1200 × 90 / 120 = 900; from age 60 on it stays at half price.
        /// </summary>
        public long GetValue()
        {
            long full_price = entity.Price;
            int value_age = GetValueAge();

            return full_price * value_age / 120;
        }

        /// <summary>
        /// Updates the best paths of the cities.
        /// </summary>
        public void InvalidateBestPaths()
        {
            // Each city on the route drops the best paths it holds that involve this vehicle.
            for (int i = 0; i < Route.Instructions.Cities.Length; i++)
            {
                Route.Instructions.Cities[i].InvalidateBestPaths(this);
            }
        }
        public int GetDistance(City from, City to, GameScene scene)
        {
            // int.MaxValue lets the search run without a distance limit.
            var path = PathSearch.Get(from, to, Route, int.MaxValue, scene);

            return path.Distance;
        }
        /// <summary>
        /// Alpha for drawing: 0 while loading, otherwise ramping from 0 to 1 over the first and
        /// last 20 units of the route distance. With distance 100 and progress 0.95, travelled is
        /// 95, the edge is 5 and the fade is 0.25.
        /// </summary>
        protected float GetFade()
        {
            if (Route.Loading)
                return 0f;

            decimal travelled = (decimal)Route.Distance * Route.Progress;
            decimal edge = Math.Min(travelled, (decimal)Route.Distance - travelled);

            if (edge > 20)
                return 1f;
            return (float)(edge / 20);
        }

        /// <summary>
        /// Shows an out-of-stock dialog whose confirm callback does nothing; extra is appended to
        /// the title.
        /// </summary>
        public static void GetDuplicateError(GameScene scene, string extra = "")
        {
            string message = Localization.GetInfo("vehicle_inventory");
            message += " " + Localization.GetInfo("vehicle_inventory_increase");

            ConfirmUI.Get(Localization.GetVehicle("out_of_stock") + extra, message, null, () =>
            {

            }, scene.Engine);
        }
        /// <summary>
        /// Buys a copy on the same route and hub. Without cheats, the player needs stock in the hub
        /// country and enough wealth for the price plus a hub upgrade when the hub is full.
        /// Commands are queued, the upgrade before the new route.
        /// </summary>
        public void Duplicate(GameScene scene)
        {
            Company player = scene.Session.GetPlayer();

            if (!player.Cheats && player.GetInventory(Entity_base, scene.Cities[Hub.City].GetCountry(scene), scene) == 0)
            {
                GetDuplicateError(scene);
                MainData.Sound_error.Play();
                return;
            }

            long cost = Entity_base.GetPrice(scene, player, scene.Cities[Hub.City].User);

            if (Hub.Full())
                cost += Hub.GetNextLevelPrice(scene.Session);

            if (!player.Cheats && player.Wealth < cost)
            {
                ConfirmUI.Get(Localization.GetInfrastructure("no_money"), null, null, () =>
                {

                }, scene.Engine, null, null, cost);

                MainData.Sound_error.Play();
                return;
            }

            if (Hub.Full())
            {
                scene.Session.Commands.Add(new CommandUpgradeHub(player.ID, Hub.City, true));
            }

            // The new route settings are copied from this vehicle.
            NewRouteSettings instruction = new NewRouteSettings(this);
            CommandNewRoute command = new CommandNewRoute(scene.Session.GetPlayer().ID, instruction, true);

            scene.Session.Commands.Add(command);

            MainData.Sound_buy.Play();
        }

        /// <summary>
        /// Cheats animation.
        /// </summary>
        protected void AnimCheats(GameScene scene)
        {
            
        }

        public string GetName()
        {
            return name == null ? entity.GetNameWithIcons() : name;
        }
        /// <summary>
        /// Whitespace-only input clears the custom name so GetName falls back to the entity name.
        /// Other input is stored untrimmed, and name must not be null.
        /// </summary>
        public void SetName(string name)
        {
            if (name.Trim() == "")
                this.name = null;
            else
                this.name = name;
        }
        /// <summary>
        /// Free when the city's X lies within the company's region, from Region.X to Region.Y.
        /// Otherwise it costs price × (horizontal distance from the hub city / 100) × price
        /// adjustment, so price 10000, distance 50 and adjustment 1 give 5000.
        /// </summary>
        public long GetImportCost(CityUser next, GameScene scene)
        {
            if (next.Location.X >= (decimal)entity.Company.Entity.Region.X && next.Location.X <= (decimal)entity.Company.Entity.Region.Y)
                return 0;

            decimal dist_reg_a = VehicleBaseEntity.GetHorizontalDistance(scene.Cities[Hub.City].Location, next.Location) / 100;

            return (long)(entity.Price * dist_reg_a * scene.Session.GetPriceAdjust());
        }
        /// <summary>
        /// Walks backwards so removing an item does not shift the indices still to visit.
        /// </summary>
        public void ValidatePassengers()
        {
            for (int i = Passengers.Items.Count - 1; i >= 0; i--)
            {
                if (!Route.Instructions.Contains(Passengers.Items[i].Next.User))
                {
                    Passengers.RemovePassengers(i);
                }
            }
        }

        /// <summary>
        /// A null name is written as an empty string and SetData turns it back into null.
        /// </summary>
        protected void GetData(SavingHeader header, SavingStream stream)
        {
            stream += Company;
            stream += Location;
            stream += Hub.City;

            if (name == null)
                stream += "";
            else
                stream += name;

            Passengers.GetData(stream);
            Route.GetData(stream);
            Balance.GetData(header, stream);
            Efficiency.GetData(header, stream);
            Throughput.GetData(header, stream);

            stream += evaluated_on;
            stream += stops;
        }
        /// <summary>
        /// The upgrade layout leaves out company, hub, name and the two counters, and must match
        /// SetUpgradeData.
        /// </summary>
        public virtual void GetUpgradeData(SavingHeader header, SavingStream stream)
        {
            stream += Location;
            Passengers.GetData(stream);
            Route.GetData(stream);
            Balance.GetData(header, stream);
            Efficiency.GetData(header, stream);
            Throughput.GetData(header, stream);
        }
        /// <summary>
        /// The subclass must set entity before calling this, because the passenger store is sized
        /// from it.
        /// </summary>
        protected void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            Company = (ushort)stream;
            Location = (DVector)stream;

            // The hub is found by city ID for this company, and the vehicle re-registers itself in
            // that hub.
            Hub = scene.Cities[(ushort)stream].User.GetHub(Company);
            Hub.Vehicles.Add(this);

            // Names exist only from save version 0.2.0; older saves keep name null.
            if (header.Version_game >= new Version(0, 2, 0))
            {
                name = (string)stream;
                if (name == "")
                    name = null;
            }

            Passengers = new VehiclePassengers(entity is TrainEntity trn ? trn.Max_capacity : entity.Capacity, entity.GetLoadSpeed(), header, stream, scene);
            Route = new RouteInstance(header, stream, this, scene);
            Balance = new YearlyMetrics(header, stream, scene);
            Efficiency = new YearlyMetrics(header, stream, scene);
            Throughput = new YearlyMetrics(header, stream, scene);
            // Speed is not saved; it is taken from the entity again.
            Speed = entity.Speed_move;

            // Counters added in 1.0.17 and 1.0.18 are read only from saves that contain them and
            // stay 0 otherwise.
            if (header.Version_game >= new Version(1, 0, 17))
                evaluated_on = (long)stream;

            if (header.Version_game >= new Version(1, 0, 18))
                stops = (long)stream;

            // Remove invalid savings.
            if (Company != scene.Session.Player && Route.Instructions.Cities.Length > 50 && scene.Session.Companies[Company].AI != null && header.Version_game <= new Version(1, 1, 8))
                scene.Session.Commands.Add(new CommandSell(this));

            // Fixes bug that caused passengers to wait when they shouldn't.
            ValidatePassengers();
        }
        /// <summary>
        /// Location is swapped while the vehicle is out of the chunk index, and the route is
        /// replaced while the vehicle is off its company's line, so both indexes are rebuilt with
        /// the new data.
        /// </summary>
        public virtual void SetUpgradeData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            scene.Chunks.RemoveUser(this);
            Location = (DVector)stream;
            scene.Chunks.AddUser(this);

            Company company = scene.Session.Companies[Company];
            company.Line_manager.RemoveVehicle(this);
            Route.Destroy();

            Passengers = new VehiclePassengers(entity is TrainEntity trn ? trn.Max_capacity : entity.Capacity, entity.GetLoadSpeed(), header, stream, scene);
            Route = new RouteInstance(header, stream, this, scene);
            company.Line_manager.AddVehicleToLine(this, scene);

            Balance = new YearlyMetrics(header, stream, scene);
            Efficiency = new YearlyMetrics(header, stream, scene);
            Throughput = new YearlyMetrics(header, stream, scene);
        }
    }
}
