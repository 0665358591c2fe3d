/*
 * Road vehicle variant of the vehicle base with vehicle flag 1. Besides the shared merge-or-load
 * handling, it allows purchase only for a hub inside the company's region and prices a vehicle
 * bought in a foreign country's city higher, scaling an import surcharge by the distance between
 * the two countries. Load speed, profit estimate and trips use bus station time from
 * MainData.Defaults. It adds no saved fields of its own.
 */
using System;
using PriraVio.DefReader;
using JALVOTRO.Engine;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using IXVIRO.Data.Entities;

namespace IXVIRO.Data.Entities
{
    public class RoadVehicleEntity : VehicleBaseEntity
    {
        #region Properties
        public override byte Vehicle_flag => 1;
        #endregion Properties

        public override string Saving_section => "RoadVehicles";
        public override string Type_name => "road_vehicle";
        public override long Cost_per_km => -Real_min_passengers * Passenger_pay_per_km;

        public RoadVehicleEntity() : base() 
        { 
        }

        public override void Load(DefValueArray definition, GameEngineData data)
        {
            // A repeated definition merges into the vehicle already loaded under that name, and
            // this instance is not loaded.
            var other = data.load_data.Get<RoadVehicleEntity>(d => ((INamedData)d).Name == definition.Name);
            if (other != null)
            {
                other.Merge(definition);
                return;
            }

            base.Load(definition, data);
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
            // && binds tighter than ||, so this refuses when the achievement is locked or when the
            // hub lies outside the company region.
            if (Achievement != null && !Achievement.Unlocked || !HubIsInRegion(company, longitude))
                return false;

            // Cheats skip the loyalty and base checks but not the refusals above.
            return company.Cheats || (company.Loyalty.Road_vehicles >= Spent_category && base.CanBuy(company, longitude));
        }
        public override long GetPrice(GameScene scene, Company company, CityUser city)
        {
            // With no city, or a city whose country has no capitals, the base price applies with
            // no buff and no import cost.
            if (city == null || city.City.GetCountry(scene).Capitals == 0)
                return base.GetPrice(scene, company, city);

            var g_cv = city.City.GetCountry(scene);
            // The home country comes from Company.Entity, not from the company parameter.
            var c_cv = Company.Entity.Country.Item;

            var cost = base.GetPrice(scene, company, city);

            var buff = g_cv.Buff;
            // A Road_vehicles buff on the city's country scales the cost by 1 plus its percent;
            // e.g. a Percent of 0.1 turns 1000 into 1100.
            if (buff != null && buff.Buff == CountryBuff.BuffType.Road_vehicles)
                cost = (long)(cost * (decimal.One + buff.Percent));

            // A city in the home country adds no import surcharge.
            if ((object)g_cv == c_cv)
                return cost;

            // Country distance over 100, truncated down to a multiple of 0.05, times the import
            // rate, doubled when the city's X lies outside the company region's X..Y; e.g. 1234
            // gives 12.34, then 12.30.
            decimal distMl = GetHorizontalDistance(g_cv.Location, c_cv.Location) / 100;
            if (city.Location.X < (decimal)Company.Entity.Region.X || city.Location.X > (decimal)Company.Entity.Region.Y)
                distMl = (decimal)(int)(distMl * 20) / 20 * MainData.Defaults.Vehicles_import * 2;
            else
                distMl = (decimal)(int)(distMl * 20) / 20 * MainData.Defaults.Vehicles_import;

            // The surcharge is list Price times that factor and the session price adjustment,
            // added to the possibly buffed cost.
            return (long)(cost + Price * distMl * scene.Session.GetPriceAdjust());
        }
        public override int GetLoadSpeed()
        {
            // Station time over 10, then capacity*2 over that plus 1 in integers, never below the
            // bus load speed default.
            var a = MainData.Defaults.Bus_station_time / 10;
            a = Capacity * 2 / a + 1;
            return Math.Max(a, MainData.Defaults.Bus_passenger_load_speed);
        }
        public override long GetEstimatedProfit()
        {
            const long dist = 100;

            // Here r keeps its fraction, so partial trips per day count toward the estimate.
            var r = 24.0f / ((float)(MainData.Defaults.Bus_station_time / 60.0f / 60.0f) + (float)dist / (float)Speed);
            return (long)(((Capacity - Real_min_passengers) * r * dist) * Passenger_pay_per_km) - (long)((r * MainData.Defaults.Servicing_bus_station));
        }
        public override int TripsPerYear(int distance)
        {
            return (int)(new decimal(24) / ((decimal)MainData.Defaults.Bus_station_time / new decimal(60) / new decimal(60) + (decimal)distance / Speed) * 12);
        }

        public override void GetData(DataSavingHeader header, DataSavingSection section)
        {
            base.GetData(header, section);

            // Only the streams are touched, so the saved record is the base record alone.
            _ = section.S_Stream;
        }
        public override void SetData(DataSavingHeader header, DataSavingSection section)
        {
            base.SetData(header, section);

            _ = section.R_Stream;
        }
    }
}
