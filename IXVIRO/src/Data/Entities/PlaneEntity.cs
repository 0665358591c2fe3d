/*
 * Plane variant of the vehicle base: it adds a minimum range, fixes the vehicle flag to 4, and
 * computes load speed, estimated profit and trips from airport turnaround time in
 * MainData.Defaults. Load either merges a repeated definition into the plane already registered
 * under that name or loads a new one. Merge keeps the current values for keys the definition
 * omits. GetData and SetData append Range after the base fields, so both sides must stay in step
 * with the base order.
 */
using System;
using PriraVio.DefReader;
using JALVOTRO.Engine;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using IXVIRO.Data.Entities;

namespace IXVIRO.Data.Entities
{
    public class PlaneEntity : VehicleBaseEntity
    {
        #region Properties
        public int Range { get; private set; }

        public override byte Vehicle_flag => 4;
        #endregion Properties

        public override string Saving_section => "Planes";
        public override string Type_name => "plane";
        public override long Cost_per_km => -Real_min_passengers * Passenger_pay_per_km;

        public PlaneEntity() : base()
        {
        }

        public override void Load(DefValueArray definition, GameEngineData data)
        {
            // A second definition with an already loaded name updates that earlier plane, and this
            // instance is not loaded at all.
            var other = data.load_data.Get<PlaneEntity>(d => ((INamedData)d).Name == definition.Name);
            if (other != null)
            {
                other.Merge(definition);
                return;
            }

            base.Load(definition, data);

            // Range defaults to 1000 and is clamped to at least 1.
            Range = Math.Clamp(definition.GetInt("range", 1000), 1, int.MaxValue);
        }
        public override void Merge(DefValueArray definition)
        {
            base.Merge(definition);

            // The current Range is the default, so a merge without "range" keeps it.
            Range = Math.Clamp(definition.GetInt("range", Range), 1, int.MaxValue);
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
            if (Achievement != null && !Achievement.Unlocked)
                return false;

            // Cheats skip the loyalty and base checks but not the locked-achievement refusal
            // above.
            return company.Cheats || (company.Loyalty.Planes >= Spent_category && base.CanBuy(company, longitude));
        }
        public override int GetLoadSpeed()
        {            
            // The airport time is divided by 10 in integers; e.g. 600 gives 60, so capacity 150
            // yields 150*2/60+1 = 6, raised to the plane load speed default if that is higher.
            var a = MainData.Defaults.Plane_airport_time / 10;
            a = Capacity * 2 / a + 1;
            return Math.Max(a, MainData.Defaults.Plane_passenger_load_speed);
        }
        public override long GetEstimatedProfit()
        {
            const long dist = 500;

            // Trips per day on a fixed 500-unit leg: 24 hours over airport time converted from
            // seconds to hours plus travel time, truncated to whole trips by the long cast; e.g.
            // 3600 s and speed 500 give 24/(1+1) = 12.
            float r = (long)(24.0f / ((float)(MainData.Defaults.Plane_airport_time / 60.0f / 60.0f) + (float)dist / (float)Speed));
            // Only passengers above Real_min_passengers earn, times trips, distance and pay per
            // km, minus one airport servicing charge per trip.
            return (long)(((Capacity - Real_min_passengers) * r * dist) * Passenger_pay_per_km) - (long)((r * MainData.Defaults.Servicing_airport));
        }
        public override int TripsPerYear(int distance)
        {
            // The same daily trip formula for the given distance, done in decimal, times 12 and
            // truncated by the int cast.
            return (int)(new decimal(24) / ((decimal)MainData.Defaults.Plane_airport_time / new decimal(60) / new decimal(60) + (decimal)distance / Speed) * 12);
        }

        public override void GetData(DataSavingHeader header, DataSavingSection section)
        {
            base.GetData(header, section);

            var s = section.S_Stream;
            // Written after the base fields; SetData reads it back at the same point.
            s += Range;
        }
        public override void SetData(DataSavingHeader header, DataSavingSection section)
        {
            base.SetData(header, section);

            var r = section.R_Stream;
            Range = (int)r;
        }
    }
}
