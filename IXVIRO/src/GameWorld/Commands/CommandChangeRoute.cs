/*
 * Moves a vehicle onto a new route served from a given hub city. Apply takes the vehicle off its
 * line. It changes the route only if the vehicle still exists, belongs to the company and the
 * company has a hub in that city. Then it adds the vehicle back to a line. Settings, vehicle
 * reference and hub city id are written and read in that order.
 */
using IXVIRO.GameWorld.Users;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;

namespace IXVIRO.GameWorld.Commands
{
    public class CommandChangeRoute : ICommand
    {
        #region -- Parameters --
        public byte ID => 8;


        public ushort Company { get; private set; }

        private NewRouteSettings settings;
        public VehicleBaseUser Vehicle { get; private set; }

        public CityUser Hub_city { get; private set; }

        /// <summary>
        /// Key in the 5,000,000 range: the company plus 1000 times the first route city's id, so
        /// company 3 with city 12 gives 5,012,003.
        /// </summary>
        public int Sort_id => Company + settings.Cities[0].City.City_id * 1000 + 5_000_000;

        #endregion

        #region -- Init --

        public CommandChangeRoute(ushort company, NewRouteSettings settings, VehicleBaseUser vehicle, CityUser hub_city)
        {
            Company = company;
            this.settings = settings;
            Vehicle = vehicle;
            this.Hub_city = hub_city;
        }

        public CommandChangeRoute(SavingHeader header, ReadingStream stream, GameScene scene) => SetData(header, stream, scene);

        #endregion

        #region -- Methods --

        public void Apply(GameScene scene)
        {
            if (Hub_city == null) return;

            var hub = Hub_city.GetHub(Company);
            var company = scene.Session.Companies[Company];

            // The vehicle is added back below whether or not its route changed.
            company.Line_manager.RemoveVehicle(Vehicle);

            if (Vehicle != null && hub != null && !Vehicle.Destroyed && Vehicle.Company == Company)
                Vehicle.ChangeRoute(settings, hub, scene);

            company.Line_manager.AddVehicleToLine(Vehicle, scene);

            if (Company == scene.Session.Player)
                scene.Session.Commands.vehicles_changed = true;
        }

        /// <summary>
        /// Never treated as a duplicate, so every route change is applied.
        /// </summary>
        public bool Same(ICommand command) => false;

        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += ID;

            stream += Company;

            settings.GetData(header, stream);

            UserTypesHandle.GetData(Vehicle, stream);

            // A missing hub city is written as id 0.
            if (this.Hub_city != null)
                stream += this.Hub_city.City.City_id;
            else
                stream += ((ushort)0);
        }

        public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            Company = stream;

            settings = new NewRouteSettings(header, stream, scene);

            Vehicle = UserTypesHandle.SetData(stream, scene) as VehicleBaseUser;

            if(header.Version_game >= new PriraVio.Utility.Version(0, 1, 13))
                Hub_city = scene.Cities[(ushort)stream].User;
            else
            {
                // Saves before 0.1.13 have no hub city, so the vehicle's own hub city is used;
                // with no vehicle, Hub_city stays null and Apply does nothing.
                if (Vehicle != null)
                    Hub_city = scene.Cities[Vehicle.Hub.City].User;
            }
        }
        #endregion
    }
}
