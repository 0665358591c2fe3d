/*
 * Buys a road or rail route for a company, paid either by a hub manager's budget or by the
 * company's own wealth. Apply prices the whole route and checks that the payer can afford it. It
 * then records player statistics and charges the payer. Last, it marks each segment as bought and
 * owned, and adds the new segments' value to the company's infrastructure. GetData and SetData use
 * the same field order, and the manager city is appended only in newer saves.
 */
using JALVOTRO.Utility;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using PriraVio.Utility;
using System;

namespace IXVIRO.GameWorld.Commands
{
    public class CommandBuyRoad : ICommand
    {
        public byte ID => 5;

        #region -- Parameters --

        public ushort Company { get; private set; }

        public RoadRoute Route { get; private set; }

        public bool Road { get; private set; }

        /// <summary>
        /// City id of the hub whose manager pays, or ushort.MaxValue when the company pays itself.
        /// </summary>
        private ushort manager;

        /// <summary>
        /// Key in the 3,000,000 range, built from the company and the first segment ID, plus
        /// 100,000 for rails: company 1 with segment 40 gives 3,000,041 for a road and 3,100,041
        /// for rails.
        /// </summary>
        public int Sort_id { get => 3_000_000 + Company + Route.Road[0].ID + (Road ? 0 : 100000); }

        #endregion

        #region -- Init --

        public CommandBuyRoad(ushort company, RoadRoute route, bool road, HubManager manager = null)
        {
            Company = company;
            Route = route;
            Road = road;
            this.manager = manager == null ? ushort.MaxValue : manager.Hub.City;
        }

        public CommandBuyRoad(SavingHeader header, ReadingStream stream, GameScene scene) => SetData(header, stream, scene);
        #endregion

        #region -- Methods --

        public void Apply(GameScene scene)
        {
            Company company = scene.Session.Companies[Company];

            long price = Route.GetPrice(Road ? MainData.Defaults.Road_price : MainData.Defaults.Rails_price, Road, scene.Session);

            // The manager hub is looked up when the order is applied; if the hub or its manager no
            // longer exists, payment falls back to the company.
            Hub manager_hub = this.manager == ushort.MaxValue ? null : scene.Cities[this.manager].User.GetHub(Company);

            long balance = (manager_hub == null || manager_hub.Manager == null) ? company.Wealth : manager_hub.Manager.Budget;

            // check if company can afford that
            if (price > balance && !company.Cheats && company.AI == null) return;

            #region == Update statistics == 

            if (Company == scene.Session.Player && !company.Cheats)
            {
                // Measured before the loop below marks segments as bought, so the statistics count
                // only the newly acquired length.
                long dist = Route.GetUnboughtDistance(scene);

                if (Road)
                {
                    scene.Statistics.ChangeLongCounter("roads", dist);
                    Main.Statistics.ChangeLongCounter("roads", dist);
                }
                else
                {
                    scene.Statistics.ChangeLongCounter("rails", dist);
                    Main.Statistics.ChangeLongCounter("rails", dist);
                }
            }

            #endregion

            long bridges_price = 0, new_value;

            var distances_price = Route.GetPriceBridges(Road ? MainData.Defaults.Road_price : MainData.Defaults.Rails_price, scene.Session);

            //pay

            if (manager_hub == null || manager_hub.Manager == null) company.AddExpenseInfrastructure(-price);
            else manager_hub.Manager.AddIncome(-price);

            // buy 
            for (int i = 0; i < Route.Road.Length; i++) 
            {
                // Segments this company already owns are skipped; segments bought by another
                // company are reassigned to this one.
                if (Route.Road[i].bought && Route.Road[i].owner == Company) continue;

                Route.Road[i].bought = true;
                Route.Road[i].owner = Company;

                new_value = Route.Road[i].GetValue();

                bridges_price += new_value;
            }

            CommandsQueue.command_road = true;

            // Adds the summed value of the newly acquired segments, which is not the price that
            // was paid.
            company.ChangeInfrastructureValue(bridges_price);

            if (Company == scene.Session.Player)
                scene.Session.Metrics.spent_on_bridges  += distances_price;
        }

        public bool Same(ICommand command)
        {
            CommandBuyRoad road = (CommandBuyRoad)command;

            // Orders are duplicates when they share the road or rail type, the segment count and
            // the same first and last segment objects; command must be a CommandBuyRoad for the
            // cast to succeed.
            return road.Road == Road && road.Route.Road.Length == Route.Road.Length &&
                     road.Route.Road[0] == Route.Road[0] &&
                     road.Route.Road[Route.Road.Length - 1] == Route.Road[Route.Road.Length - 1];
        }

        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += ID;
            stream += Company;
            stream += Road;

            Route.GetData(header, stream);

            stream += manager;
        }

        public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            // Starts after the ID byte that GetData writes first; Road is read before the route
            // because the RoadRoute constructor needs it.
            Company = stream;
            Road = stream;

            Route = new RoadRoute(header, stream, scene, Road);

            // Saves older than 0.2.11 have no manager field, so the company pays.
            if (header.Version_game >= new PriraVio.Utility.Version(0, 2, 11))
                manager = stream;

            else
                manager = ushort.MaxValue;
        }
        #endregion
    }
}
