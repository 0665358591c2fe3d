/*
 * Tracks passenger demand from one city toward a destination city. Update turns elapsed time into
 * new People, scaled by Level and by the Tourism bonus from GetTourism, and recomputes Percent
 * from the rolling average of people taken against Threshold. TakePeople drains People and feeds
 * that average. Percent drives monthly price changes in NextMonth, whether a shortest path is kept
 * for Best_user, and the Last snapshot. GetData and SetData share one field order, with version
 * checks for older saves.
 */
using JALVOTRO.Utility;
using PriraVio.Utility;
using Version = PriraVio.Utility.Version;

namespace IXVIRO.GameWorld
{
    public class CityDestination
    {
        private RollingAverage taken;
        private int progress;
        private decimal percent_calculated;
        private int best_path;

        private static int Max_level => Data.MainData.Defaults.Max_level_destination;

        public City Destination { get; private set; }
        public int People { get; private set; }
        public int Level { get; private set; }
        public int Tourism { get; private set; }
        public byte Demand_price { get; private set; }
        public decimal Last { get; private set; }
        public bool Vehicle_bought { get; private set; }

        // Calculated
        public decimal Threshold => (long)((Data.MainData.Defaults.City_destination_progress_cap * Level) * (0.7M + 0.2M * Level / Max_level));
        public decimal Percent => percent_calculated;
        public int Capacity => Level * Data.MainData.Defaults.City_destination_progress_cap;
        public bool Full_discover => People >= Capacity;
        public bool Can_grow => (decimal)taken.Average >= Threshold;

        public Users.VehicleBaseUser Best_user { get; private set; }
        /// <summary>
        /// best_path is stored multiplied by 100000; without a Best_user the getter reports
        /// int.MaxValue.
        /// </summary>
        public int Best_path
        {
            get
            {
                if (Best_user != null)
                    return best_path / 100000;

                return int.MaxValue;
            }
        }

        public CityDestination(City destination, byte demand_price, int level = 1)
        {
            Destination = destination;
            Level = level;
            Demand_price = demand_price;
            taken = new RollingAverage(5, (ushort)21600);
        }

        public CityDestination(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            SetData(header, stream, scene);
        }

        public int GetTaken(int months)
        {
            return taken.Get(months);
        }

        public void OverridePrice(byte price)
        {
            Demand_price = price;
        }

        /// <summary>
        /// Prices move only once some people were taken: a low Percent lowers Demand_price by a
        /// step down to the minimum, and a high one raises it up to the maximum.
        /// </summary>
        public void NextMonth()
        {
            if (taken.Average == 0)
                return;

            if (Percent <= Data.MainData.Defaults.Demand_price_low)
            {
                Demand_price -= (byte)Data.MainData.Defaults.Demand_price_decrease;
                if (Demand_price < Data.MainData.Defaults.Demand_price_min)
                    Demand_price = (byte)Data.MainData.Defaults.Demand_price_min;
            }
            else if (Percent >= Data.MainData.Defaults.Demand_price_high)
            {
                Demand_price += (byte)Data.MainData.Defaults.Demand_price_increase;
                if (Demand_price > Data.MainData.Defaults.Demand_price_max)
                    Demand_price = (byte)Data.MainData.Defaults.Demand_price_max;
            }
        }

        public void GetStartingPeople()
        {
            People = (Level * Data.MainData.Defaults.City_destination_progress_cap) / 2;
        }

        /// <summary>
        /// Only destinations at least half-saturated keep a path. The distance is scaled with
        /// integer division, so 30 with factor 15 gives 4,500,000; a result of zero or less is
        /// ignored, and otherwise it replaces the stored path unless a live user holds a strictly
        /// shorter one.
        /// </summary>
        public void TryUpdateBestPath(int distance, Users.VehicleBaseUser user)
        {
            if (Percent < 0.5M)
                return;

            distance = distance * Data.MainData.Defaults.Passenger_max_search_best_path / 10 * 100000;

            if (distance <= 0)
                return;

            if (best_path != 0 && Best_user != null && best_path < distance && !Best_user.Destroyed)
                return;

            Best_user = user;
            best_path = distance;
        }

        /// <summary>
        /// Clears the stored path when it belongs to this user or when the stored user is
        /// destroyed.
        /// </summary>
        public void InvalidateBestPath(Users.VehicleBaseUser user)
        {
            if (Best_user == user || (Best_user != null && Best_user.Destroyed))
                InvalidateBestPath();
        }
        public void InvalidateBestPath()
        {
            Best_user = null;
            best_path = 0;
        }

        /// <summary>
        /// Rebuilt from zero on each call. Outside Discover mode it adds events for the current
        /// month whose year matches or is 0 and whose city is empty or this destination. Each
        /// building in the given city's hubs then adds Traffic_from × Level × 100, so 0.05 at level
        /// 2 adds 10.
        /// </summary>
        public void GetTourism(City city, GameScene scene)
        {
            Tourism = 0;
            Country country = scene.Countries[Destination.Country_id];
            if (scene.Settings.Game_mode != GameMode.Discover)
            {
                for (int i = 0; i < country.Events.Length; i++)
                    if (country.Events[i].Month == scene.Session.Month)
                        if (country.Events[i].Year == scene.Session.Year || country.Events[i].Year == 0)
                            if (country.Events[i].City == "" || country.Events[i].City == Destination.Name.Original)
                                Tourism += country.Events[i].Tourism;
            }

            for (int i = 0; i < city.User.Hubs.Count; i++)
            {
                Hub hub = city.User.Hubs[i];
                for (int j = 0; j < hub.Buildings.Length; j++)
                    if (hub.Buildings[j] != null)
                        Tourism += ((int)(hub.Buildings[j].Entity.Traffic_from * hub.Buildings[j].Level * 100));
            }
        }

        public void Mark()
        {
            Vehicle_bought = true;
        }

        public void TakePeople(int amount)
        {
            People -= amount;
            taken.Add(amount);
        }

        /// <summary>
        /// Last takes Percent even if the increase is refused; a step past Max_level is skipped
        /// whole, as DecreaseLevel skips one below 1.
        /// </summary>
        public void IncreaseLevel(int amount)
        {
            Last = Percent;
            if (Level + amount <= Max_level)
                Level += amount;
        }
        public void DecreaseLevel(int amount)
        {
            if (Level - amount >= 1)
                Level -= amount;
        }

        public void ResetProgress(bool full)
        {
            Vehicle_bought = false;
            if (full)
                Last = Percent;
        }

        public void Update(int delta, bool limit, bool month_end)
        {
            taken.Update(delta, month_end ? (int)(Threshold + 1) : 0);

            progress += delta * Level;

            percent_calculated = Can_grow ? 1 : (decimal)taken.Average / Threshold;

            // At or below 0.1 the path cost becomes int.MaxValue; above it a held path grows by
            // People × (1 − Percent) × delta × 50, and a value that wraps negative resets to
            // int.MaxValue.
            if (Percent <= new decimal(1, 0, 0, false, 1))
            {
                best_path = int.MaxValue;
            }
            else if (best_path < int.MaxValue)
            {
                best_path += (int)(People * (1 - Percent) * delta * 50);
            }

            if (best_path < 0)
                best_path = int.MaxValue;

            // Progress is boosted by Tourism percent, whole people are taken off and the remainder
            // is scaled back: progress 1000, Tourism 0 and 300 per person add 3 and keep 100; with
            // Tourism 50 the boosted 1500 adds 5 and keeps 0.
            int progress_cleared = progress * (Tourism + 100) / 100;
            int people_add = progress_cleared / Data.MainData.Defaults.City_destination_progress;
            if (people_add < 0)
                return;

            progress_cleared -= (people_add * Data.MainData.Defaults.City_destination_progress);
            progress = progress_cleared * 100 / (Tourism + 100);

            // With limit set and no demand now or at the last snapshot, growth stops at a third of
            // capacity.
            if (limit && Percent == 0 && Last == 0 && People >= (Level * Data.MainData.Defaults.City_destination_progress_cap) / 3)
                people_add = 0;

            People += people_add;
            if (People > Capacity * 2)
                People = Capacity * 2;
        }

        public override string ToString()
        {
            return "To " + Destination.User.Name;
        }

        /// <summary>
        /// Tourism and Percent are not saved; GetTourism and the next Update rebuild them. The best
        /// user is written as a type tag with its ID only while it exists and is not destroyed.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += Destination.City_id;
            stream += People;
            stream += Level;
            stream += progress;
            taken.GetData(stream);
            stream += Last;
            stream += Vehicle_bought;

            if (Best_user != null && !Best_user.Destroyed)
            {
                stream += true;
                if (Best_user is Users.RoadVehicleUser)
                    stream += (byte)0;
                else if (Best_user is Users.TrainUser)
                    stream += (byte)1;
                else if (Best_user is Users.PlaneUser)
                    stream += (byte)2;
                else if (Best_user is Users.ShipUser)
                    stream += (byte)3;
                stream += Best_user.ID;
                stream += best_path;
            }
            else
                stream += false;

            stream += Demand_price;
        }

        private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            // An index past the end of scene.Cities falls back to the first city.
            ushort city = stream;
            if (city < scene.Cities.Count)
                Destination = scene.Cities[city];
            else
                Destination = scene.Cities[0];

            People = stream;
            Level = stream;
            progress = stream;
            // Saves before 0.2.10 hold a single number, which fills a fresh average.
            if (header.Version_game >= new Version(0, 2, 10))
                taken = new RollingAverage(stream);
            else
            {
                taken = new RollingAverage(5, (ushort)21600);
                taken.Fill((int)stream);
            }
            Last = stream;
            Vehicle_bought = stream;

            // Because of &&, the flag is read only from saves of 0.1.1 or later; paths from saves
            // before 1.1.6 were unscaled and get the ×100000 factor below.
            if (header.Version_game >= new Version(0, 1, 1) && stream)
            {
                switch ((byte)stream)
                {
                    case 0:
                        Best_user = scene.Session.Road_vehicles[stream];
                        break;
                    case 1:
                        Best_user = scene.Session.Trains[stream];
                        break;
                    case 2:
                        Best_user = scene.Session.Planes[stream];
                        break;
                    case 3:
                        Best_user = scene.Session.Ships[stream];
                        break;
                }
                best_path = stream;
                if (best_path < 0)
                    best_path = int.MaxValue;
                if (header.Version_game < new Version(1, 1, 6))
                    best_path *= 100000;
            }

            // Older saves default to price 100.
            if (header.Version_game >= new Version(0, 2, 1))
                Demand_price = stream;
            else
                Demand_price = 100;
        }
    }
}
