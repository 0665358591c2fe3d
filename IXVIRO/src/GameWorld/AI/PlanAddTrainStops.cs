/*
 * Extends a new route's city list with extra stops before a vehicle is chosen, one step per
 * Update. The constructor fills in a vehicle type when none is set. The first tick works out a
 * spending budget from the company's finances and pays for the path between the first two cities.
 * Each later tick adds at most one nearby city, plus any cities its connecting road or rail passes
 * through, while the budget lasts. When finished, GetNext hands the settings to
 * PlanSearchForAVehicle, or restarts route search if no stop was added.
 */
using System;
using System.Linq;
using IXVIRO.Data.Entities;
using IXVIRO.Data;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Utility;
using Microsoft.Xna.Framework;
using IXVIRO.GameWorld.Commands;
using PriraVio.Utility;

namespace IXVIRO.GameWorld.AI
{
    public class PlanAddTrainStops : IAIPlan
    {
        /// <summary>
        /// Distance caps, in GameScene.GetDistance units, for a new leg and for its path search.
        /// </summary>
        public static int Max_distance_road { get { return 500; } }
        public static int Max_distance_rail { get { return 500; } }
        public static int Max_distance_sea { get { return 500; } }

        public bool Completed { get { return completed; } }

        /// <summary>
        /// city counts ticks and indexes the route stop being extended from; max_cities depends on
        /// the vehicle type and is recomputed after loading rather than saved.
        /// </summary>
        private int city, max_cities;
        /// <summary>
        /// Remaining budget; a negative value ends the plan.
        /// </summary>
        private long price;
        /// <summary>
        /// Flattened pairs of city IDs that must not be joined; entries 2k and 2k+1 form one pair,
        /// so the length is expected to be even.
        /// </summary>
        private ushort[] invalid;
        private NewRouteSettings settings;

        private bool completed;

        public PlanAddTrainStops(NewRouteSettings settings, ushort[] invalid, Company company)
        {
            this.invalid = invalid;
            this.settings = settings;
            // With no vehicle chosen yet, a company limited to one vehicle type takes the first
            // entity of that type.
            if (settings.GetVehicleEntity() == null)
            {
                CompanyGenerated comp = company.Info as CompanyGenerated;
                if (comp != null && comp.Company_type != CompanyGenerated.CompanyType.All)
                {
                    if (comp.Company_type == CompanyGenerated.CompanyType.Road_vehicles)
                        settings.SetVehicleEntity(MainData.Road_vehicles[0]);
                    else if (comp.Company_type == CompanyGenerated.CompanyType.Trains)
                        settings.SetVehicleEntity(MainData.Trains[0]);
                    else if (comp.Company_type == CompanyGenerated.CompanyType.Planes)
                        settings.SetVehicleEntity(MainData.Planes[0]);
                    else if (comp.Company_type == CompanyGenerated.CompanyType.Ships)
                        settings.SetVehicleEntity(MainData.Ships[0]);
                }
                //For all companies
                else
                {
                    //0 - Road vehicle
                    //1 - Train
                    //2 autochoose
                    int value = Session.GetDeterministicHashCode(company.ID.ToString()) % 3;
                    // The remainder keeps the sign of the hash, so a negative one is flipped: -2
                    // becomes 2.
                    if (value < 0)
                        value = -value % 3;
                    // A type is taken only when every city has the matching access. Road wins on 0
                    // or when neither rail nor sea fits, train wins on 1 or when sea does not fit,
                    // then ship, with planes as the fallback. For example, value 2 with road and
                    // rail but no sea picks train.
                    if (CanBeRoadVehicle(company) &&
                        (value == 0 || (!CanBeShip(company) && !CanBeTrain(company))))
                        settings.SetVehicleEntity(MainData.Road_vehicles[0]);
                    else if (CanBeTrain(company) &&
                        (value == 1 || !CanBeShip(company)))
                        settings.SetVehicleEntity(MainData.Trains[0]);
                    else if (CanBeShip(company))
                        settings.SetVehicleEntity(MainData.Ships[0]);
                    else
                        settings.SetVehicleEntity(MainData.Planes[0]);
                }
            }
            this.GetMaxCities();
            // More than five cities leaves nothing to add, so the plan ends at once and GetNext
            // starts a new route search.
            if (settings.Cities.Count > 5)
            {
                completed = true;
                this.settings = null;
            }
        }

        public PlanAddTrainStops(SavingHeader header, ReadingStream stream, GameScene scene, Company company)
        {
            this.SetData(header, stream, scene, company);
            this.GetMaxCities();
        }

        private bool CanBeShip(Company company)
        {
            for (int i = 0; i < settings.Cities.Count; i++)
            {
                if (settings.Cities[i].Sea == null)
                    return false;
            }
            return true;
        }

        private bool CanBeTrain(Company company)
        {
            for (int i = 0; i < settings.Cities.Count; i++)
            {
                if (settings.Cities[i].Rail == null)
                    return false;
            }
            return true;
        }

        private bool CanBeRoadVehicle(Company company)
        {
            for (int i = 0; i < settings.Cities.Count; i++)
            {
                if (settings.Cities[i].Road == null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Ships allow five stops, road vehicles three, and any other vehicle ten.
        /// </summary>
        private void GetMaxCities()
        {
            if (settings == null)
                return;
            max_cities = 10;
            VehicleBaseEntity entity = settings.GetVehicleEntity();
            if (entity is ShipEntity)
                max_cities = 5;
            else if (entity is RoadVehicleEntity)
                max_cities = 3;
        }

        public void Update(Company company, GameScene scene)
        {
            if (!completed)
                this.Tick(company, scene);
        }

        private void Tick(Company company, GameScene scene)
        {
            if (city == 0)
                this.GetStartingData(company, scene);
            else
                this.TryAddFurther(company, scene);
            city++;
            // A failed start, an overspent budget or more than five cities ends the plan, whatever
            // max_cities allows.
            if (price < 0 || settings.Cities.Count > 5)
            {
                completed = true;
                return;
            }
            // Past the last stop or over the vehicle's limit the plan ends. If only the original
            // pair remains, it is marked invalid and settings are dropped so GetNext searches for
            // a new route.
            if (city >= settings.Cities.Count || settings.Cities.Count > max_cities)
            {
                if (settings.Cities.Count == 2)
                {
                    company.AI.AddInvalid(settings);
                    settings = null;
                }
                completed = true;
            }

        }

        private void GetStartingData(Company company, GameScene scene)
        {
            // The budget is half of wealth plus a third of last month's balance, less the first
            // leg's track cost for road and rail. For example, 1000 and 300 give 500 + 100 = 600.
            price = company.Wealth / 2 + company.GetLastMonthBalance() / 3;
            VehicleBaseEntity entity = settings.GetVehicleEntity();
            if (entity is RoadVehicleEntity)
            {
                RoadRoute route = RoadPathSearch.GetRoute(settings.Cities[0], settings.Cities[1], false, 0);
                // No path between the first two cities: the pair is marked invalid, and a price of
                // -1 ends the plan at the end of this tick.
                if (route.Distance == 0)
                {
                    price = -1;
                    company.AI.AddInvalid(settings);
                    return;
                }
                price -= route.GetPrice(MainData.Defaults.Road_price, true, scene.Session);
            }
            else if (entity is TrainEntity)
            {
                RoadRoute route = RoadPathSearch.GetRails(settings.Cities[0], settings.Cities[1], false, 0);
                if (route.Distance == 0)
                {
                    price = -1;
                    company.AI.AddInvalid(settings);
                    return;
                }
                price -= route.GetPrice(MainData.Defaults.Rails_price, false, scene.Session);
            }
            // Each costly step charges 50 to the AI's think_steps.
            company.AI.think_steps -= 50;
        }

        /// <summary>
        /// Order-insensitive: either city may come first in the stored pair.
        /// </summary>
        private bool InvalidContains(CityUser a, CityUser b)
        {
            for (int i = 0; i < invalid.Length; i += 2)
            {
                if (invalid[i] == a.City.City_id && invalid[i + 1] == b.City.City_id ||
                    invalid[i] == b.City.City_id && invalid[i + 1] == a.City.City_id)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A candidate stop with its score scaled by ten and truncated to an int.
        /// </summary>
        private struct CityWeight
        {
            public CityUser city;
            public int weight;

            public CityWeight(CityUser city, int weight)
            {
                this.city = city;
                this.weight = weight;
            }
        }

        /// <summary>
        /// Scores the candidate cities and appends at most one stop per call; if none qualifies,
        /// the list is left unchanged.
        /// </summary>
        private void TryAddFurther(Company company, GameScene scene)
        {
            GrowArray<CityWeight> arr = new GrowArray<CityWeight>(8);
            // Candidates come from every stop up to the current one, from both its destinations
            // and its cities of interest. Cities already in the route, already scored, or invalid
            // with that stop are skipped.
            for (int i = 0; i <= city; i++)
            {
                CityUser c = settings.Cities[i];
                for (int j = 0; j < c.Destinations.Items.Count; j++)
                {
                    CityDestination cd = c.Destinations.Items[j];
                    if (!settings.Cities.Contains(cd.Destination.User) &&
                        !arr.Contains((a) => a.city == cd.Destination.User) &&
                        !InvalidContains(c, cd.Destination.User))
                    {
                        decimal value = c.Destinations.GetLevelWithPrice(cd.Destination);
                        value += cd.Destination.User.Destinations.GetLevelWithPrice(c.City) / 2;
                        for (int k = 0; k < city; k++)
                            value += settings.Cities[k].Destinations.GetLevelWithPrice(c.City) / 2;
                        value += settings.Cities[0].Destinations.GetLevelWithPrice(c.City);
                        // A summed level of 1.25 becomes weight 12.
                        arr.Add(new CityWeight(cd.Destination.User, (int)(value * 10)));
                    }
                }
                for (int j = 0; j < c.Cities_interest.Count; j++)
                {
                    CityUser cd = c.Cities_interest[j];
                    if (!settings.Cities.Contains(cd) &&
                        !arr.Contains((a) => a.city == cd) &&
                        !InvalidContains(c, cd))
                    {
                        decimal value = c.Destinations.GetLevelWithPrice(cd.City);
                        value += cd.Destinations.GetLevelWithPrice(c.City);
                        for (int k = 0; k < city; k++)
                            value += settings.Cities[k].Destinations.GetLevelWithPrice(c.City);
                        arr.Add(new CityWeight(cd, (int)(value * 10)));
                    }
                }
                company.AI.think_steps -= 50;
            }
            // Highest weight first.
            arr.Sort((a, b) => a.weight > b.weight);
            // cfrom and cto are the ends of the current leg. A candidate must be no farther from
            // cto than from cfrom, so the route keeps moving away rather than doubling back.
            CityUser cfrom = settings.Cities[city - 1], cto = settings.Cities[city];
            VehicleBaseEntity entity = settings.GetVehicleEntity();
            for (int i = 0; i < arr.Count; i++)
            {
                CityUser cuto = arr[i].city;
                RoadRoute route;
                int distancefrom = (int)GameScene.GetDistance(cfrom, cuto),
                    distanceto = (int)GameScene.GetDistance(cto, cuto);
                if (distanceto > distancefrom)
                    continue;
                company.AI.think_steps -= 50;
                // Train and road candidates need a path within the cap whose cost fits the
                // remaining budget. Cities the path passes through are appended before the
                // candidate, and each one advances city.
                if (entity is TrainEntity && distanceto < Max_distance_rail)
                {
                    route = RoadPathSearch.GetRails(cto, cuto, false, Max_distance_rail);
                    if (route.Distance == 0)
                        continue;
                    long price2 = route.GetPrice(MainData.Defaults.Rails_price, true, scene.Session);
                    if (price - price2 < 0)
                        continue;
                    for (int j = 0; j < route.Road.Length; j++)
                    {
                        if (route.Road[j].City != null)
                        {
                            CityUser c = route.Road[j].City.User;
                            // Skips passed-through cities that are invalid with the last stop,
                            // already in the route, or the candidate itself, which is appended
                            // after the branch.
                            if (!InvalidContains(settings.Cities.Last, c) && !settings.Cities.Contains(c) && cuto != c)
                            {
                                settings.Cities.Add(c);
                                city++;
                            }
                        }
                    }
                    price -= price2;
                }
                else if (entity is RoadVehicleEntity && distanceto < Max_distance_road)
                {
                    route = RoadPathSearch.GetRoute(cto, cuto, false, Max_distance_road);
                    if (route.Distance == 0)
                        continue;
                    long price2 = route.GetPrice(MainData.Defaults.Road_price, false, scene.Session);
                    if (price - price2 < 0)
                        continue;
                    for (int j = 0; j < route.Road.Length; j++)
                    {
                        if (route.Road[j].City != null)
                        {
                            CityUser c = route.Road[j].City.User;
                            if (!InvalidContains(settings.Cities.Last, c) && !settings.Cities.Contains(c) && cuto != c)
                            {
                                settings.Cities.Add(c);
                                city++;
                            }
                        }
                    }
                    price -= price2;
                }
                else if (entity is TrainEntity || entity is RoadVehicleEntity)
                    continue;
                else if (entity is ShipEntity && ((SeaPathSearch.GetRoute(cto, cuto, 0).Distance == 0) || distanceto >= Max_distance_road))
                    continue;
                settings.Cities.Add(cuto);
                return;
            }
        }

        /// <summary>
        /// No settings, or a pair that was never extended, restarts route search with the AI's
        /// invalid list.
        /// </summary>
        public IAIPlan GetNext(Company company, GameScene scene)
        {
            if (settings == null || settings.Cities.Count == 2)
                return new PlanSearchForARoute(company, scene, company.AI.invalid.ToArray());
            return new PlanSearchForAVehicle(settings, invalid, company);
        }

        /// <summary>
        /// Writes a plan-type tag, a settings-present flag, then the fields; SetData reads from the
        /// flag onward and does not consume the tag.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += (byte)IAIPlanType.AddStops;
            if (settings != null)
            {
                stream += true;
                settings.GetData(header, stream);
            }
            else
                stream += false;
            stream += price;
            stream += city;
            stream += completed;
            stream += invalid.Length;
            for (int i = 0; i < invalid.Length; i++)
                stream += invalid[i];
        }

        public void SetData(SavingHeader header, ReadingStream stream, GameScene scene, Company company)
        {
            // Headers older than 1.0.7 are read with no presence flag and always with settings.
            if (header.Version_game < new PriraVio.Utility.Version(1, 0, 7) || (bool)stream)
                settings = new NewRouteSettings(header, stream, scene);
            price = (long)stream;
            city = (int)stream;
            completed = (bool)stream;
            invalid = new ushort[(int)stream];
            for (int i = 0; i < invalid.Length; i++)
                invalid[i] = (ushort)stream;
        }
    }
}
