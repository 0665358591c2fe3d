/*
 * Represents one building in a hub at some level, and applies or withdraws its effects on the
 * owning company: country trust scaled by level, and a vehicle inventory addition that does not
 * depend on level. Levels start at 1 and rise through Upgrade while below the entity's level
 * count.
 */
using IXVIRO.Data.Entities;
using JALVOTRO.Utility;

namespace IXVIRO.GameWorld
{
    public class CityBuilding
    {
        public int Level { get; private set; }

        public BuildingEntity Entity { get; private set; }
        public bool Can_upgrade => Level < Entity.Levels;

        public CityBuilding(BuildingEntity entity)
        {
            Entity = entity;
            Level = 1;
        }

        public CityBuilding(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            SetData(header, stream, scene);
        }

        public void Upgrade()
        {
            Level++;
        }

        public void ApplyBuffs(Hub hub, GameScene scene)
        {
            if (Entity.Trust_country != 0)
            {
                scene.Countries[scene.Cities[hub.City].Country_id]
                    .ChangeTrust(hub.Company, Entity.Trust_country * Level);
            }
            if (Entity.Vehicle_inventory != 0)
                scene.Session.Companies[hub.Company].RegisterVehiclesAddition(Entity.Vehicle_inventory);
        }
        /// <summary>
        /// Uses the current Level, so it cancels ApplyBuffs exactly only if no Upgrade happened in
        /// between: trust 3 applied at level 2 adds 6, but removed after upgrading to 3 takes 9.
        /// </summary>
        public void RemoveBuffs(Hub hub, GameScene scene)
        {
            if (Entity.Trust_country != 0)
                scene.Countries[scene.Cities[hub.City].Country_id]
                    .ChangeTrust(hub.Company, -Entity.Trust_country * Level);
            if (Entity.Vehicle_inventory != 0)
                scene.Session.Companies[hub.Company].RegisterVehiclesAddition(-Entity.Vehicle_inventory);
        }

        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += Level;
            header.SaveEntity(stream, Entity);
        }

        private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            Level = stream;
            // An entity the header cannot resolve falls back to the first building.
            Entity = header.LoadEntity<BuildingEntity>(stream) ?? Data.MainData.Buildings[0];
        }
    }
}
