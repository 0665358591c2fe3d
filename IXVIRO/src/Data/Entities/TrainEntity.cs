/*
 * Train variant of the vehicle base with vehicle flag 2, adding a wagon limit and a per-wagon
 * cost. Capacity counts per wagon: Max_capacity multiplies it by Max_wagons and drives load speed,
 * the profit estimate and the minimum passenger adjustment. Load and Merge follow the same
 * merge-or-load pattern as the other vehicles and clamp the wagon fields. Purchase and pricing
 * resemble road vehicles, with the region check and import surcharge but no country buff. GetData
 * and SetData append Max_wagons then Cost_per_wagon after the base fields.
 */
using System;
using PriraVio.DefReader;
using JALVOTRO.Engine;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using IXVIRO.Data.Entities;

namespace IXVIRO.Data.Entities
{
    public class TrainEntity : VehicleBaseEntity
    {
        #region Properties
        public override byte Vehicle_flag => 2;

        public int Max_wagons { get; private set; }
        public int Cost_per_wagon { get; private set; }

        public override string Saving_section => "Trains";
        public override string Type_name => "train";

        /// <summary>
        /// E.g. capacity 50 with 8 wagons gives 400.
        /// </summary>
        public int Max_capacity => Capacity * Max_wagons;
        public override long Cost_per_km => -Real_min_passengers * Passenger_pay_per_km;
        #endregion Properties

        public TrainEntity() : base()
        {
        }

        public override void Load(DefValueArray definition, GameEngineData data)
        {
            var other = data.load_data.Get<TrainEntity>(d => ((INamedData)d).Name == definition.Name);
            if (other != null)
            {
                other.Merge(definition);
                return;
            }

            base.Load(definition, data);

            // At least one wagon, default 1; the per-wagon cost is zero or more, default 0.
            Max_wagons = Math.Clamp(definition.GetInt("max_wagons", 1), 1, int.MaxValue);
            Cost_per_wagon = Math.Clamp(definition.GetInt("cost_per_wagon", 0), 0, int.MaxValue);
        }
        public override void Merge(DefValueArray definition)
        {
            base.Merge(definition);

            // The existing values serve as defaults, so omitted keys keep them before the same
            // clamps apply.
            Max_wagons = Math.Clamp(definition.GetInt("max_wagons", Max_wagons), 1, int.MaxValue);
            Cost_per_wagon = Math.Clamp(definition.GetInt("cost_per_wagon", Cost_per_wagon), 0, int.MaxValue);
        }
        public override void EndLoad(DefValueArray definition, GameEngineData data)
        {
            base.EndLoad(definition, data);
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        public override bool CanBuy(Company company, long longitude)
        {
            // A locked achievement or a hub outside the company region refuses the purchase before
            // cheats are considered.
            if (Achievement != null && !Achievement.Unlocked || !HubIsInRegion(company, longitude))
                return false;

            return company.Cheats || (company.Loyalty.Road_vehicles >= Spent_category && base.CanBuy(company, longitude));
        }
        public override long GetPrice(GameScene scene, Company company, CityUser city)
        {
            // Without a city, or when the city's country has no capitals, the base price applies.
            if (city == null || city.City.GetCountry(scene).Capitals == 0)
                return base.GetPrice(scene, company, city);

            var g_cv = city.City.GetCountry(scene);
            var c_cv = Company.Entity.Country.Item;
            // A purchase in the home country takes the base price with no surcharge.
            if ((object)g_cv == c_cv)
                return base.GetPrice(scene, company, city);

            // Distance over 100, truncated down to 0.05 steps, times the import rate, doubled when
            // the city's X is outside the company region; e.g. 537 gives 5.37, then 5.35.
            decimal distMl = GetHorizontalDistance(g_cv.Location, c_cv.Location) / 100;
            if (city.Location.X < (decimal)Company.Entity.Region.X || city.Location.X > (decimal)Company.Entity.Region.Y)
                distMl = (decimal)(int)(distMl * 20) / 20 * MainData.Defaults.Vehicles_import * 2;
            else
                distMl = (decimal)(int)(distMl * 20) / 20 * MainData.Defaults.Vehicles_import;

            // The surcharge uses list Price times the factor and the session price adjustment,
            // added to the base price.
            return (long)(base.GetPrice(scene, company, city) + Price * distMl * scene.Session.GetPriceAdjust());
        }
        public override int GetLoadSpeed()
        {
            var a = MainData.Defaults.Train_station_time / 10;
            // Uses the whole train and a factor of 3; e.g. station time 900 gives 90, and
            // Max_capacity 400 gives 400*3/90+1 = 14.
            a = Max_capacity * 3 / a + 1;
            return Math.Max(a, MainData.Defaults.Train_passenger_load_speed);
        }
        public override long GetEstimatedProfit()
        {
            const long dist = 100;

            float r = (long)(24.0f / ((float)(MainData.Defaults.Train_station_time / 60.0f / 60.0f) + (float)dist / (float)Speed));
            // Revenue from the whole train's seats above the minimum over a 100-unit leg, minus
            // train station servicing per trip.
            return (long)(((Max_capacity - Real_min_passengers) * r * dist) * Passenger_pay_per_km) - (long)((r * MainData.Defaults.Servicing_train_station));
        }
        public override int TripsPerYear(int distance)
        {
            return (int)(new decimal(24) / ((decimal)MainData.Defaults.Train_station_time / new decimal(60) / new decimal(60) + (decimal)distance / Speed) * 12);
        }
        public override void AdjustMinPassengers(GameScene scene)
        {
            // The minimum passenger count is adjusted against the whole train's capacity, not a
            // single wagon.
            Real_min_passengers = scene.Settings.AdjustMinPassengersEconomy(Min_passengers, Max_capacity);
        }

        public override void GetData(DataSavingHeader header, DataSavingSection section)
        {
            base.GetData(header, section);

            var s = section.S_Stream;
            // Written after the base fields and read back in the same order by SetData.
            s += Max_wagons;
            s += Cost_per_wagon;
        }
        public override void SetData(DataSavingHeader header, DataSavingSection section)
        {
            base.SetData(header, section);

            var r = section.R_Stream;
            Max_wagons = (int)r;
            Cost_per_wagon = (int)r;
        }
    }
}
