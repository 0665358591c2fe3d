/*
 * Describes one building type: Load copies its parameters from a definition block, GetIcon finds
 * its sprite, and GetData and SetData write and read the same twelve values to a saving section in
 * one fixed order. Levels defaults to 1 and every other number to 0. Cost and Upkeep are scaled by
 * 100 only when loaded from a definition, so values restored by SetData are already scaled.
 */
using JALVOTRO.Engine;
using IXVIRO.GameWorld;
using PriraVio.DefReader;
using JALVOTRO.Utility;
using JALVOTRO.Drawing;
using Microsoft.Xna.Framework;
using IXVIRO.GameWorld.Users;

namespace IXVIRO.Data.Entities
{
    public class BuildingEntity : ILoadData, INamedData
    {
        public int ID { get; set; }
        public string Name { get; private set; }
        public int Levels { get; private set; }
        public int Limit { get; private set; }
        public decimal Trust_city { get; private set; }
        public decimal Trust_country { get; private set; }
        public decimal Indirect_capacity { get; private set; }
        public decimal Vehicle_costs { get; private set; }
        public decimal Traffic_from { get; private set; }
        public decimal Tax_take { get; private set; }
        public int Vehicle_inventory { get; private set; }

        //

        public long Cost { get; private set; }
        public long Upkeep { get; private set; }

        //

        public string Saving_section => "Buildings";
        public string Type_name => "building";
        public string Translated_name => Localization.GetEntities(Name);
        public string Description => Localization.GetInfo(Name);

        //

        public BuildingEntity()
        {
        }

        public void Load(DefValueArray definition, GameEngineData data)
        {
            Name = definition.Name;
            Levels = definition.GetInt("levels", 1);
            Limit = definition.GetInt("limit", 0);
            Trust_city = definition.GetDecimal("trust_city", 0);
            Trust_country = definition.GetDecimal("trust_country", 0);
            Indirect_capacity = definition.GetDecimal("indirect_capacity", 0);
            Vehicle_costs = definition.GetDecimal("vehicle_costs", 0);
            Traffic_from = definition.GetDecimal("traffic_from", 0);
            Tax_take = definition.GetDecimal("tax_take", 0);
            Vehicle_inventory = definition.GetInt("vehicle_inventory", 0);
            // The definition gives whole units and the entity keeps them times 100, so a
            // definition cost of 250 is stored as 25000; Upkeep below is scaled the same way.
            Cost = definition.GetLong("cost", 0) * 100;
            Upkeep = definition.GetLong("upkeep", 0) * 100;
        }

        public void EndLoad(DefValueArray definition, GameEngineData data)
        {
        }

        public void Dispose()
        {
        }

        //

        public MultiResSprite GetIcon(int level, GameEngine engine)
        {
            // Prefers a per-level icon and falls back to one shared by all levels: for Name
            // "depot" and level 2 it tries "icon_depot_2", then "icon_depot", and returns null if
            // the engine data has neither sprite.
            if (engine.Data.GetSprite("icon_" + Name + "_" + level) is not null)
            {
                return new MultiResSprite("icon_" + Name + "_" + level, engine.Data);
            }
            if (engine.Data.GetSprite("icon_" + Name) is not null)
            {
                return new MultiResSprite("icon_" + Name, engine.Data);
            }
            return null;
        }

        public void GetData(DataSavingHeader header, DataSavingSection section)
        {
            SavingStream stream = section.S_Stream;
            // The write order here must match the read order in SetData exactly, because values
            // are taken back in sequence with no keys.
            stream += Name;
            stream += Levels;
            stream += Limit;
            stream += Trust_city;
            stream += Trust_country;
            stream += Indirect_capacity;
            stream += Vehicle_costs;
            stream += Traffic_from;
            stream += Tax_take;
            stream += Vehicle_inventory;
            stream += Cost;
            stream += Upkeep;
        }
        public void SetData(DataSavingHeader header, DataSavingSection section)
        {
            ReadingStream stream = section.R_Stream;
            // Each assignment takes the next value from the stream, so these lines mirror GetData
            // one for one; Cost and Upkeep come back already multiplied by 100 and are not scaled
            // again.
            Name = stream;
            Levels = stream;
            Limit = stream;
            Trust_city = stream;
            Trust_country = stream;
            Indirect_capacity = stream;
            Vehicle_costs = stream;
            Traffic_from = stream;
            Tax_take = stream;
            Vehicle_inventory = stream;
            Cost = stream;
            Upkeep = stream;
        }
    }
}
