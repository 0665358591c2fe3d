/*
 * Builds or removes a building in one slot of a company's hub in a city. A null entity means
 * removal through Hub.SellBuilding. Otherwise the cost is raised by the country's infrastructure
 * buff, scaled by the session's price adjustment and paid through Hub.BuyBuilding. The entity is
 * saved first behind a presence flag, followed by company, city and slot.
 */
using JALVOTRO.Utility;
using IXVIRO.Data;
using IXVIRO.Data.Entities;

namespace IXVIRO.GameWorld.Commands
{
    public class CommandHubBuilding : ICommand
    {
        #region -- Parameters --
        public byte ID => 19;

        public ushort Company { get; private set; }     // one you apply this order as

        public ushort City { get; private set; }

        public byte Slot { get; private set; }

        public BuildingEntity Entity { get; private set; }    // building on slot (null means removing)

        public int Sort_id => Company * 1000000 + City + 20000000;
        #endregion

        #region -- Init --

        public CommandHubBuilding(ushort company, ushort city, byte slot, BuildingEntity entity)
        {
            Entity = entity;

            Company = company;
            City = city;
            Slot = slot;
        }

        public CommandHubBuilding(SavingHeader header, ReadingStream stream, GameScene scene) => SetData(header, stream, scene);
        #endregion

        #region -- Methods --

        public void Apply(GameScene scene)
        {
            Company company = scene.Session.Companies[Company];
            IXVIRO.GameWorld.Users.CityUser user = scene.Cities[City].User;

            Hub hub = user.GetHub(Company);

            // Valid slots run from 0 to Capacity - 1; a missing hub or an out-of-range slot ends
            // the order.
            if (hub == null || user.Capacity <= Slot) return;

            if (Entity == null) // removing
            {
                hub.SellBuilding(company, Slot, scene);

                return;
            }

            Country country = user.City.GetCountry(scene);

            // Only half the final cost has to be covered, and only by wealth, not frame balance: a
            // cost of 1000 needs wealth of at least 500.
            long cost = Entity.Cost;

            var country_buff = country.Buff;

            // An infrastructure buff with Percent 0.2 would turn a cost of 1000 into 1200 before
            // the price adjustment.
            if (country_buff != null && country_buff.Buff == CountryBuff.BuffType.Infrastructure)
                cost = (long)((decimal)cost * (1 + country_buff.Percent));

            // price adjust
            cost = (long)((decimal)cost * scene.Session.GetPriceAdjust());

            // buying

            if (company.Cheats || (cost / 2) <= company.Wealth) // if can afford, or cheating
                hub.BuyBuilding(company, Entity, Slot, cost, scene);
        }

        public bool Same(ICommand command)
        {
            CommandHubBuilding build = (CommandHubBuilding)command;

            // Duplicates share the city and the entity; the slot is not compared.
            return build.City == City && build.Entity == Entity;
        }

        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += ID;

            if (Entity != null)
            {
                stream += true;

                header.SaveEntity(stream, Entity);
            }
            else
                stream += false;

            stream += Company;
            stream += City;
            stream += Slot;
        }

        public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            // The presence flag from GetData decides whether an entity follows; when it is false,
            // Entity stays null and the order means removal.
            if ((bool)stream)
            {
                Entity = header.LoadEntity<BuildingEntity>(stream);
            }

            Company = stream;
            City = stream;
            Slot = stream;
        }
        #endregion
    }
}
