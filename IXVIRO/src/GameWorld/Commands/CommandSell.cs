/*
 * Sells one vehicle of a given type by its index in the session's per-type list, as a queued,
 * saveable command. Apply checks the index against the list's Capacity, sells through the company
 * and then removes the vehicle from the company's lines. When the manager flag is set, the
 * vehicle's hub manager is passed to the sale. The flag is serialized only in saves from game
 * version 0.2.11 on.
 */
using IXVIRO.Data;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using System.Numerics;

namespace IXVIRO.GameWorld.Commands
{
	public class CommandSell : ICommand
	{
		
		public byte ID { get => 1; }

		public ushort Company { get; private set; }

		private UserTypes type;

		/// <summary>
		/// Index into the Planes, Trains, Road_vehicles or Ships list, chosen by type.
		/// </summary>
		private int vehicle;

		/// <summary>
		/// True when a hub manager issued the sale. At apply time the vehicle's own hub manager is
		/// passed to the sell call.
		/// </summary>
		private bool manager;

		/// <summary>
		/// For example, company 3 and vehicle 7 give 4000000 + 3 + 7000 = 4007003.
		/// </summary>
		public int Sort_id { get => 4000000 + Company + vehicle * 1000; }

		/// <summary>
		/// Manager stays false here. A vehicle of none of the four types leaves type at its default
		/// value.
		/// </summary>
		public CommandSell(VehicleBaseUser vehicle)
		{
			this.Company = vehicle.Company;
			this.vehicle = vehicle.ID;
			if (vehicle is PlaneUser)
			{
				this.type = UserTypes.Plane;
			}
			else if (vehicle is TrainUser)
			{
				this.type = UserTypes.Train;
			}
			else if (vehicle is RoadVehicleUser)
			{
				this.type = UserTypes.Road_vehicle;
			}
			else if (vehicle is ShipUser)
			{
				this.type = UserTypes.Ship;
			}
		}

		public CommandSell(ushort company, int vehicle, UserTypes type, HubManager manager = null)
		{
			this.Company = company;
			this.vehicle = vehicle;
			this.type = type;
			this.manager = manager != null;
		}

		public CommandSell(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			this.SetData(header, stream, scene);
		}
		
		public void Apply(GameScene scene)
		{
			if (type == UserTypes.Plane)
			{
				// An index outside the list's capacity is ignored. An empty slot below capacity is
				// skipped by the null check.
				if (vehicle >= scene.Session.Planes.Capacity || vehicle < 0)
				{
					return;
				}
				PlaneUser planeUser = scene.Session.Planes[vehicle];
				if (planeUser != null)
				{
					scene.Session.Companies[Company].SellPlane(planeUser, scene, manager ? planeUser.Hub.Manager : null);
					scene.Session.Companies[Company].Line_manager.RemoveVehicle(planeUser);
				}
			}
			else if (type == UserTypes.Road_vehicle)
			{
				if (vehicle >= scene.Session.Road_vehicles.Capacity || vehicle < 0)
				{
					return;
				}
				RoadVehicleUser roadVehicleUser = scene.Session.Road_vehicles[vehicle];
				if (roadVehicleUser != null)
				{
					scene.Session.Companies[Company].SellRoadVehicle(roadVehicleUser, scene, manager ? roadVehicleUser.Hub.Manager : null);
					scene.Session.Companies[Company].Line_manager.RemoveVehicle(roadVehicleUser);
				}
			}
			else if (type == UserTypes.Ship)
			{
				if (vehicle >= scene.Session.Ships.Capacity || vehicle < 0)
				{
					return;
				}
				ShipUser shipUser = scene.Session.Ships[vehicle];
				if (shipUser != null)
				{
					scene.Session.Companies[Company].SellShip(shipUser, scene, manager ? shipUser.Hub.Manager : null);
					scene.Session.Companies[Company].Line_manager.RemoveVehicle(shipUser);
				}
			}
			else if (type == UserTypes.Train)
			{
				if (vehicle >= scene.Session.Trains.Capacity || vehicle < 0)
				{
					return;
				}
				TrainUser trainUser = scene.Session.Trains[vehicle];
				if (trainUser != null)
				{
					scene.Session.Companies[Company].SellTrain(trainUser, scene, manager ? trainUser.Hub.Manager : null);
					scene.Session.Companies[Company].Line_manager.RemoveVehicle(trainUser);
				}
			}
			
			// Any sale by the player sets vehicles_changed, even one that found no vehicle.
			if (this.Company == scene.Session.Player)
			{
				scene.Session.Commands.vehicles_changed = true;
			}
		}

		public bool Same(ICommand command)
		{
			// The cast relies on CommandsQueue.Contains calling Same only after the IDs match;
			// Company is compared there as well.
			CommandSell commandSell = (CommandSell)command;
			return commandSell.vehicle == this.vehicle && commandSell.type == this.type;
		}

		public void GetData(SavingHeader header, SavingStream stream)
		{
			stream += ID;
			stream += Company;
			stream += vehicle;
			stream += (byte)type;

			stream += manager;
		}

		public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			Company = stream;
			vehicle = stream;
			type = (UserTypes)(byte)stream;

			// Older saves leave manager false.
			if (header.Version_game >= new PriraVio.Utility.Version(0, 2, 11))
			{
				manager = stream;
			}
		}
	}
}
