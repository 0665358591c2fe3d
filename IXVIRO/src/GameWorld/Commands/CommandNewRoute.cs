/*
 * Buys one vehicle of the settings' type for a company and puts it on a new route through the
 * settings' cities, as a queued command that can be saved and replayed. Apply picks a hub and
 * forces a hub upgrade if that hub is full. It then checks funds and sea access, marks the cities
 * as each other's destinations, buys the plane, road vehicle, ship or train, and runs the player
 * statistics and achievement checks. GetData writes the ID byte first and SetData starts after it,
 * because CommandsQueue.Load reads that byte to choose this type.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using System.Linq;
using System.Numerics;

namespace IXVIRO.GameWorld.Commands
{
	public class CommandNewRoute : ICommand
	{

		/// <summary>
		/// Route description: the ordered city list, the vehicle kind, an optional name and an
		/// optional upgrade. Sort_id reads Cities[0], so the list must not be empty.
		/// </summary>
		private NewRouteSettings settings;

		/// <summary>
		/// When true, and the buyer is the local player without a hub manager, the new vehicle is
		/// selected after purchase.
		/// </summary>
		private bool open;

		public byte ID { get => 2; }

		public ushort Company { get; private set; }

		/// <summary>
		/// City index of the hub whose manager issued the command, or ushort.MaxValue when the
		/// company buys directly. This value decides how the hub is found, which money is read and
		/// whether player statistics are recorded.
		/// </summary>
		private ushort manager;

		/// <summary>
		/// Commands in a frame run in ascending order of this value. For example, company 3 with
		/// first city id 12 gives 5000000 + 3 + 12000 = 5012003.
		/// </summary>
		public int Sort_id { get => 5000000 + Company + settings.Cities[0].City.City_id * 1000; }

		/// <summary>
		/// For single vehicle
		/// </summary>
		public CommandNewRoute(ushort company, NewRouteSettings settings, bool open = false, HubManager manager = null)
		{
			this.Company = company;
			this.settings = settings;
			this.open = open;
			// Only the manager's hub city is kept, so it serializes as a ushort and is looked up
			// again through scene.Cities in Apply.
			this.manager = manager == null ? ushort.MaxValue : manager.Hub.City;
		}

		public CommandNewRoute(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			// Called by CommandsQueue.Load after it has consumed the ID byte.
			this.SetData(header, stream, scene);
		}

		public void Apply(GameScene scene)
		{

			Hub hub = null;
			// With a manager, the hub is the company's hub in the manager's city. Otherwise it is
			// the first route city whose company hub still has a free vehicle slot, so a full hub
			// is passed over in favour of a later one.
			if (manager < ushort.MaxValue)
			{
				hub = scene.Cities[manager].User.GetHub(Company);

			}
			else
			{
				for (int i = 0; i < settings.Cities.Count; i++)
				{
					Hub hub2 = settings.Cities[i].GetHub(Company);
					if (hub2 != null && hub2.Vehicles.Count < hub2.Max_vehicles)
					{

						hub = hub2;
						break;
					}
				}
			}
			// With no usable hub, for example when every route city's hub is missing or full, the
			// command is dropped without effect.
			if (hub == null)
			{
				return;
			}
			// Only a manager-chosen hub can be full here. A forced upgrade is tried, and the
			// purchase goes on only if the upgrade raised Max_vehicles above the current vehicle
			// count.
			if (hub.Vehicles.Count >= hub.Max_vehicles)
			{
				CommandUpgradeHub command = new CommandUpgradeHub(hub.Company, hub.City, true);
				command.force = true;
				command.Apply(scene);
				if (hub.Vehicles.Count >= hub.Max_vehicles)
				{
					return;
				}
			}
			Company company = scene.Session.Companies[Company];
			VehicleBaseEntity entity = NewRouteSettings.GetVehicleEntity(settings.vehicle);
			// A company purchase reads wealth plus this frame's balance, and a managed hub reads
			// its manager's budget. Only the company case is tested below.
			long money = manager == ushort.MaxValue || hub.Manager == null ? company.Wealth + company.Frame_balance : hub.Manager.Budget;
			// For example, a price of 1000 stops the purchase only when money is below -1000.
			if (manager == ushort.MaxValue && money < -entity.Price)
			{
				return;
			}
			// A ship route needs every city to have a sea; see CanBeShip.
			if (entity is ShipEntity && !CanBeShip())
			{
				return;
			}
			// Marks both directions between the first city and each later one, and between each
			// consecutive pair. For cities A, B, C this gives A-B, A-C and B-C, with A-B reached
			// by both pairs of calls.
			for (int i2 = 1; i2 < settings.Cities.Count; i2++)
			{
				settings.Cities[0].Destinations.Mark(settings.Cities[i2]);
				settings.Cities[i2].Destinations.Mark(settings.Cities[0]);

				settings.Cities[i2 - 1].Destinations.Mark(settings.Cities[i2]);
				settings.Cities[i2].Destinations.Mark(settings.Cities[i2 - 1]);
			}
			// The four branches differ only in the vehicle type, the buy method and the
			// max-counter name. Each one buys with the hub manager (or null for a company
			// purchase), sets the name, adds the vehicle to the company's line and applies the
			// optional upgrade. It then registers the vehicle with the player's tasks and, for the
			// player's own purchase, selects it if open and updates local, global and remote
			// counters.
			if (entity is PlaneEntity)
			{
				PlaneUser item = company.BuyPlane(new BuyVehicleSettings((PlaneEntity)entity, new Route(settings), scene, hub), manager == ushort.MaxValue || hub.Manager == null ? null : hub.Manager);
				if (settings.Name != null)
				{
					item.SetName(settings.Name);
				}
				company.Line_manager.AddVehicleToLine(item, scene);
				if (settings.upgrade != null)
				{
					settings.upgrade.Apply(item, scene);
				}
				if (item.Company == scene.Session.Player)
				{
					scene.Session.Tasks.AddUpgraded(item);
				}
				// Statistics count only the local player's own purchases: none for manager-bought
				// vehicles and none while the company has an AI.
				if (item.Company == scene.Session.Player && manager == ushort.MaxValue && company.AI == null)
				{
					if (open)
					{
						item.Select(scene);
					}

					scene.Statistics.ChangeCounter("veh_" + entity.Name, 1);                    
					Main.Statistics.ChangeCounter("veh_" + entity.Name, 1);
					Main.Connection.SendCounter("veh_" + entity.Name, 1, true, false);

					scene.Statistics.MaxCounter("planes_max", company.Planes);
					Main.Statistics.MaxCounter("planes_max", company.Planes);
					Main.Connection.SendCounter("planes_max", company.Planes, true, true);					
				}
			}
			else if (entity is RoadVehicleEntity)
			{
				RoadVehicleUser roadVehicleUser = company.BuyRoadVehicle(new BuyVehicleSettings((RoadVehicleEntity)entity, new Route(settings), scene, hub), manager == ushort.MaxValue || hub.Manager == null ? null : hub.Manager);
				if (settings.Name != null)
				{
					roadVehicleUser.SetName(settings.Name);
				}
				company.Line_manager.AddVehicleToLine(roadVehicleUser, scene);
				if (settings.upgrade != null)
				{
					settings.upgrade.Apply(roadVehicleUser, scene);
				}
				if (roadVehicleUser.Company == scene.Session.Player)
				{
					scene.Session.Tasks.AddUpgraded(roadVehicleUser);
				}
				if (roadVehicleUser.Company == scene.Session.Player && manager == ushort.MaxValue && company.AI == null)
				{
					if (open)
					{
						roadVehicleUser.Select(scene);
					}

					scene.Statistics.ChangeCounter("veh_" + entity.Name, 1);
					Main.Statistics.ChangeCounter("veh_" + entity.Name, 1);
					Main.Connection.SendCounter("veh_" + entity.Name, 1, true, false);

					scene.Statistics.MaxCounter("road_v_max", company.Road_vehicles);
					Main.Statistics.MaxCounter("road_v_max", company.Road_vehicles);
					Main.Connection.SendCounter("road_v_max", company.Road_vehicles, true, true);

					// Road achievements are checked only after road purchases; trains check their
					// own set below.
					CheckForRoadAchievements(scene);
				}
			}
			else if (entity is ShipEntity)
			{
				ShipUser shipUser = company.BuyShip(new BuyVehicleSettings((ShipEntity)entity, new Route(settings), scene, hub), manager == ushort.MaxValue || hub.Manager == null ? null : hub.Manager);
				if (settings.Name != null)
				{
					shipUser.SetName(settings.Name);
				}
				company.Line_manager.AddVehicleToLine(shipUser, scene);
				if (settings.upgrade != null)
				{
					settings.upgrade.Apply(shipUser, scene);
				}
				if (shipUser.Company == scene.Session.Player)
				{
					scene.Session.Tasks.AddUpgraded(shipUser);
				}
				if (shipUser.Company == scene.Session.Player && manager == ushort.MaxValue && company.AI == null)
				{
					if (open)
					{
						shipUser.Select(scene);
					}

					scene.Statistics.ChangeCounter("veh_" + entity.Name, 1);
                    Main.Statistics.ChangeCounter("veh_" + entity.Name, 1);
                    Main.Connection.SendCounter("veh_" + entity.Name, 1, true, false);
					
					scene.Statistics.MaxCounter("ships_max", company.Ships);
					Main.Statistics.MaxCounter("ships_max", company.Ships);
					Main.Connection.SendCounter("ships_max", company.Ships, true, true);
				}
			}
			else
			{
				// An entity of none of the four types buys nothing.
				TrainEntity trainEntity = entity as TrainEntity;
				if (trainEntity != null)
				{
					TrainUser trainUser = company.BuyTrain(new BuyVehicleSettings(trainEntity, new Route(settings), scene, hub), manager == ushort.MaxValue || hub.Manager == null ? null : hub.Manager);
					if (settings.Name != null)
					{
						trainUser.SetName(settings.Name);
					}
					company.Line_manager.AddVehicleToLine(trainUser, scene);
					if (settings.upgrade != null)
					{
						settings.upgrade.Apply(trainUser, scene);
					}
					if (trainUser.Company == scene.Session.Player)
					{
						scene.Session.Tasks.AddUpgraded(trainUser);
					}
					if (trainUser.Company == scene.Session.Player && manager == ushort.MaxValue && company.AI == null)
					{
						if (open)
						{
							trainUser.Select(scene);
						}
						
						scene.Statistics.ChangeCounter("veh_" + entity.Name, 1);
						Main.Statistics.ChangeCounter("veh_" + entity.Name, 1);
						Main.Connection.SendCounter("veh_" + entity.Name, 1, true, false);

						scene.Statistics.MaxCounter("trains_max", company.Trains);
						Main.Statistics.MaxCounter("trains_max", company.Trains);
						Main.Connection.SendCounter("trains_max", company.Trains, true, true);

						CheckForTrainAchievements(scene);
					}
				}
			}
			// Runs for every purchase from a player-owned hub, manager purchases included. It sets
			// vehicles_changed, which CommandsQueue.Apply resets at the start of each frame.
			if (hub.Company == scene.Session.Player)
			{
				scene.Statistics.MaxCounter("vehicles_max", company.Vehicles);
				Main.Statistics.MaxCounter("vehicles_max", company.Vehicles);
				Main.Connection.SendCounter("vehicles_max", company.Vehicles, true, true);

				scene.Session.Commands.vehicles_changed = true;
			}
		}

		private void CheckForRoadAchievements(GameScene scene)
		{
			// True when the route has a GB city with Location.X at or above -5.5 and also any IE
			// city.
			if (this.ContainsCountry("GB", -5.5m, scene) && this.ContainsCountry("IE", scene))
			{
				scene.Session.Metrics.uk_road = true;
			}
		}

		private void CheckForTrainAchievements(GameScene scene)
		{
			if (this.ContainsCountry("CZ", scene) && this.ContainsCountry("SK", scene))
			{
				Main.Achievements.cz_sk_rails = true;
			}
			// Names are matched against Name.Original together with the country code, so both
			// named cities must be on the route.
			if (this.ContainsCity("RU", "Москва", scene) && this.ContainsCity("RU", "Владивосток", scene))
			{
				Main.Achievements.siberian = true;
			}
			if (this.ContainsCity("GB", "London", scene) && this.ContainsCity("GB", "Poole", scene))
			{
				Main.Achievements.london_pole_rails = true;
			}
			if (this.ContainsCountry("GB", -5.5m, scene) && this.ContainsCountry("IE", scene))
			{
				scene.Session.Metrics.uk_rails = true;
			}
		}

		/// <summary>
		/// True when any route city's country has the given ISO 3166-1 code. An empty city list
		/// gives false.
		/// </summary>
		private bool ContainsCountry(string iso, GameScene scene)
		{
			for (int i = 0; i < settings.Cities.Count; i++)
			{
				if (scene.Countries[settings.Cities[i].City.Country_id].ISO3166_1 == iso)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The same test, except that one city must both match the code and have Location.X &gt;=
		/// longitude.
		/// </summary>
		private bool ContainsCountry(string iso, decimal longitude, GameScene scene)
		{
			for (int i = 0; i < settings.Cities.Count; i++)
			{
				if (scene.Countries[settings.Cities[i].City.Country_id].ISO3166_1 == iso && settings.Cities[i].Location.X >= longitude)
				{
					return true;
				}
			}
			return false;
		}

		private bool ContainsCity(string iso, string city, GameScene scene)
		{
			for (int i = 0; i < settings.Cities.Count; i++)
			{
				if (city == settings.Cities[i].City.Name.Original && scene.Countries[settings.Cities[i].City.Country_id].ISO3166_1 == iso)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Always false, so the queue never treats two route purchases as duplicates and queues
		/// each one.
		/// </summary>
		public bool Same(ICommand command)
		{
			return false;
		}

		/// <summary>
		/// Any city without a sea rules out a ship route. An empty list returns true.
		/// </summary>
		private bool CanBeShip()
		{
			for (int i = 0; i < settings.Cities.Count; i++)
			{
				if (settings.Cities[i].Sea == null)
				{
					return false;
				}
			}
			return true;
		}

		public void GetData(SavingHeader header, SavingStream stream)
		{
			stream += ID;
			stream += Company;

			settings.GetData(header, stream);

			// Written after the settings, the same order in which SetData reads it.
			stream += manager;
		}

		public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			Company = stream;

			settings = new NewRouteSettings(header, stream, scene);

			// Saves older than game version 0.2.11 have no manager field, so they load as company
			// purchases.
			if (header.Version_game >= new PriraVio.Utility.Version(0, 2, 11))
			{
				manager = stream;
			}
			else
			{
				manager = ushort.MaxValue;
			}
		}
	}
}
