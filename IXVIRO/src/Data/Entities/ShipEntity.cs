/*
 * Ship variant of the vehicle base with vehicle flag 8 and no fields of its own. Load merges a
 * repeated definition into the ship already loaded under that name, otherwise it loads through the
 * base. Purchase needs an unlocked achievement if one is set and enough ship loyalty. Load speed,
 * profit estimate and trips use port time and port servicing from MainData.Defaults, and the save
 * layout is the base layout alone.
 */
using System;
using PriraVio.DefReader;
using JALVOTRO.Engine;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using IXVIRO.Data.Entities;

namespace IXVIRO.Data.Entities
{
    public class ShipEntity : VehicleBaseEntity
    {
        #region Properties
        public override byte Vehicle_flag => 8;
        #endregion Properties

        public override string Saving_section => "Ships";
        public override string Type_name => "ship";
        public override long Cost_per_km => -Real_min_passengers * Passenger_pay_per_km;

        public ShipEntity() : base()
        {
        }

        public override void Load(DefValueArray definition, GameEngineData data)
        {
            var other = data.load_data.Get<ShipEntity>(d => ((INamedData)d).Name == definition.Name);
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
            // No hub region check is made here, unlike road vehicles and trains.
            if (Achievement != null && !Achievement.Unlocked)
                return false;

            return company.Cheats || (company.Loyalty.Ships >= Spent_category && base.CanBuy(company, longitude));
        }
        public override int GetLoadSpeed()
        {
            // E.g. port time 1200 gives 120, and capacity 300 gives 300*2/120+1 = 6, raised to the
            // ship load speed default if that is higher.
            var a = MainData.Defaults.Ship_port_time / 10;
            a = Capacity * 2 / a + 1;
            return Math.Max(a, MainData.Defaults.Ship_passenger_load_speed);
        }
        public override long GetEstimatedProfit()
        {
            const long dist = 500;

            // Daily trips over a fixed 500-unit leg, truncated to whole trips by the long cast
            // before being stored as a float.
            float r = (long)(24.0f / ((float)(MainData.Defaults.Ship_port_time / 60.0f / 60.0f) + (float)dist / (float)Speed));
            // Revenue from passengers above the minimum, minus one port servicing charge per trip.
            return (long)(((Capacity - Real_min_passengers) * r * dist) * Passenger_pay_per_km) - (long)((r * MainData.Defaults.Servicing_port));
        }
        public override int TripsPerYear(int distance)
        {
            // Daily trips for the given distance times 12, truncated by the int cast; e.g. port
            // time 3600, distance 100 and speed 50 give 24/(1+2)*12 = 96.
            return (int)(new decimal(24) / ((decimal)MainData.Defaults.Ship_port_time / new decimal(60) / new decimal(60) + (decimal)distance / Speed) * 12);
        }

        public override void GetData(DataSavingHeader header, DataSavingSection section)
        {
            base.GetData(header, section);

            // Nothing extra is written; the base data is the whole record.
            _ = section.S_Stream;
        }
        public override void SetData(DataSavingHeader header, DataSavingSection section)
        {
            base.SetData(header, section);

            _ = section.R_Stream;
        }
    }
}
