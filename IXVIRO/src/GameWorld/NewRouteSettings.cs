/*
 * Holds the settings for a vehicle route being planned or edited: the vehicle kind and model
 * packed into one int, an ordered list of cities, a cyclic flag, a name and optional upgrade
 * settings. From these it works out the longest leg, the total distance, the stop time and the
 * journey time. Leg distances come from the rail, sea or road path searches, or from the straight
 * map distance for planes, and are cached per consecutive city pair. GetData and SetData write and
 * read the same field order, and SetData skips fields that older save versions lack.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.Utility;
using PriraVio.Utility;

namespace IXVIRO.GameWorld
{
	public class NewRouteSettings
	{
		/// <summary>
		/// One cached leg between consecutive route cities; lookups match it in either direction.
		/// </summary>
		private struct CityDistance
		{
			public CityUser from;
			public CityUser to;
			public double distance;

			public CityDistance(CityUser from, CityUser to, double distance)
			{
				this.from = from;
				this.to = to;
				this.distance = distance;
			}
		}

		/// <summary>
		/// Rebuilt on every GetDistance call. Null means nothing cached yet.
		/// </summary>
		private CityDistance[] distances = null;

		public bool cyclic;
		public string Name { get; private set; }
		/// <summary>
		/// Packed id: plane ID as is, road vehicles +1000000, ships +2000000, trains +3000000, or
		/// -1 for none.
		/// </summary>
		public int vehicle;
		public GrowArray<CityUser> Cities { get; private set; }
		public UpgradeSettings upgrade;

		public NewRouteSettings(int vehicle)
		{
			Cities = new GrowArray<CityUser>(8);
			this.vehicle = vehicle;
			cyclic = false;
		}

		public NewRouteSettings(IVehicleEntity entity)
			: this(0)
		{
			SetVehicleEntity(entity);
		}

		/// <summary>
		/// The chained constructor sets vehicle from the user's entity. Cyclic, cities and name are
		/// then taken from the vehicle's current route.
		/// </summary>
		public NewRouteSettings(VehicleBaseUser user)
			: this((IVehicleEntity)user.Entity_base)
		{
			cyclic = user.Route.Instructions.Cyclic;
			Cities = new GrowArray<CityUser>(8);
			Cities.Add(user.Route.Instructions.Cities);
			Name = user.name;
		}

		public NewRouteSettings(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			SetData(header, stream, scene);
		}

		/// <summary>
		/// Copies vehicle, name, cyclic and cities. The upgrade is not copied, and the copy's
		/// distance cache starts empty.
		/// </summary>
		public NewRouteSettings Copy()
		{
			return new NewRouteSettings(vehicle)
			{
				Name = Name,
				cyclic = cyclic,
				Cities = new GrowArray<CityUser>(Cities.ToArray())
			};
		}

		/// <summary>
		/// Example: a road vehicle with ID 7 becomes 1000007. The decoding below only works while
		/// entity IDs stay under 1000000.
		/// </summary>
		public void SetVehicleEntity(IVehicleEntity entity)
		{
			if (entity is PlaneEntity)
			{
				vehicle = entity.ID;
			}
			else if (entity is RoadVehicleEntity)
			{
				vehicle = entity.ID + 1000000;
			}
			else if (entity is ShipEntity)
			{
				vehicle = entity.ID + 2000000;
			}
			else if (entity is TrainEntity)
			{
				vehicle = entity.ID + 3000000;
			}
			else
			{
				vehicle = -1;
			}
		}

		public VehicleBaseEntity GetVehicleEntity()
		{
			return GetVehicleEntity(vehicle);
		}

		/// <summary>
		/// Checks the bands from the highest down, so 1000007 fails the train and ship tests and
		/// reads Road_vehicles[7].
		/// </summary>
		public static VehicleBaseEntity GetVehicleEntity(int id)
		{
			if (id == -1)
			{
				return null;
			}
			if (id >= 3000000)
			{
				return MainData.Trains[id - 3000000];
			}
			if (id >= 2000000)
			{
				return MainData.Ships[id - 2000000];
			}
			if (id >= 1000000)
			{
				return MainData.Road_vehicles[id - 1000000];
			}
			return MainData.Planes[id];
		}

		public double GetLongestDistance()
		{
			if (Cities.Count < 2)
			{
				return 0.0;
			}
			double num = 0.0;
			for (int i = 1; i < Cities.Count; i++)
			{
				double distance = GetDistance(Cities[i - 1], Cities[i]);
				if (distance > num)
				{
					num = distance;
				}
			}
			// A cyclic route also has the closing leg from the last city back to the first.
			if (cyclic)
			{
				double distance2 = GetDistance(Cities[Cities.Count - 1], Cities[0]);
				if (distance2 > num)
				{
					num = distance2;
				}
			}
			return num;
		}

		/// <summary>
		/// Total distance travelled. A cyclic route adds its closing leg. A non-cyclic route is run
		/// out and back, so its leg sum is doubled: legs of 10 and 20 give 60.
		/// </summary>
		public double GetDistance()
		{
			if (Cities.Count < 2)
			{
				return 0.0;
			}
			double num = 0.0;
			for (int i = 1; i < Cities.Count; i++)
			{
				num += GetDistance(Cities[i - 1], Cities[i]);
			}
			if (cyclic)
			{
				return num + GetDistance(Cities[Cities.Count - 1], Cities[0]);
			}
			return num * 2.0;
		}

		/// <summary>
		/// Refreshes the pair cache first, so lookups reflect the current Cities list.
		/// </summary>
		public double GetDistance(CityUser a, CityUser b)
		{
			ValidateDistances();
			return GetDistanceNoValidation(a, b);
		}

		/// <summary>
		/// Uses the cached pair when there is one. Otherwise it runs the path search that fits the
		/// vehicle band, giving 0 when either city lacks the needed rail, sea or road node. Planes
		/// and unset vehicles (-1) fall to the straight map distance.
		/// </summary>
		private double GetDistanceNoValidation(CityUser a, CityUser b)
		{
			for (int i = 0; i < distances.Length; i++)
			{
				if ((distances[i].from == a && distances[i].to == b) || (distances[i].from == b && distances[i].to == a))
				{
					return distances[i].distance;
				}
			}
			if (vehicle >= 3000000)
			{
				if (a.Rail != null && b.Rail != null)
				{
					return RoadPathSearch.GetRails(a, b, bought: false, 0).Distance;
				}
				return 0.0;
			}
			if (vehicle >= 2000000)
			{
				if (a.Sea != null && b.Sea != null)
				{
					return SeaPathSearch.GetRoute(a, b, 0).Distance;
				}
				return 0.0;
			}
			if (vehicle >= 1000000)
			{
				if (a.Road != null && b.Road != null)
				{
					return RoadPathSearch.GetRoute(a, b, bought: false, 0).Distance;
				}
				return 0.0;
			}
			return GameScene.GetDistance(a, b);
		}

		/// <summary>
		/// Counts passengers waiting between the first and last cities in both directions. It needs
		/// at least one city.
		/// </summary>
		public long GetWaiting()
		{
			return Cities[0].GetPassengers(Cities[Cities.Count - 1]) + Cities[Cities.Count - 1].GetPassengers(Cities[0]);
		}

		public int GetWaitTime()
		{
			if (vehicle >= 3000000)
			{
				return MainData.Defaults.Train_station_time;
			}
			if (vehicle >= 2000000)
			{
				return MainData.Defaults.Ship_port_time;
			}
			if (vehicle >= 1000000)
			{
				return MainData.Defaults.Bus_station_time;
			}
			return MainData.Defaults.Plane_airport_time;
		}

		/// <summary>
		/// Returns 0 when no vehicle is set, because GetVehicleEntity would return null.
		/// </summary>
		public int GetJourneyTime(CityUser a, CityUser b)
		{
			if (vehicle < 0)
			{
				return 0;
			}
			return (int)(GetDistance(a, b) / GetVehicleEntity().Speed * 60.0 * 60.0);
		}

		public int GetJourneyTime()
		{
			if (vehicle < 0 || Cities.Count < 2)
			{
				return 0;
			}
			// Counts stops: a cyclic route stops once per city. A non-cyclic route visits each
			// city out and back but the two ends once, so 3 cities give 3+3-2 = 4 waits. The
			// travel time is distance over Speed times 60*60.
			return ((!cyclic) ? ((Cities.Count + Cities.Count - 2) * GetWaitTime()) : (Cities.Count * GetWaitTime())) + (int)(GetDistance() / GetVehicleEntity().Speed * 60.0 * 60.0);
		}

		public void InvalidateDistances()
		{
			distances = null;
		}

		/// <summary>
		/// Builds one entry per city for the pair (i, i+1), wrapping the last city to the first.
		/// While the table is built, GetDistanceNoValidation still searches the old table, so pairs
		/// already known are reused and only new pairs run a path search. On the first build the
		/// empty table matches nothing.
		/// </summary>
		private void ValidateDistances()
		{
			if (distances == null)
			{
				distances = new CityDistance[Cities.Count];
				if (Cities.Count > 1)
				{
					for (int i = 0; i < distances.Length; i++)
					{
						distances[i] = new CityDistance(Cities[i], Cities[(i + 1) % Cities.Count], GetDistanceNoValidation(Cities[i], Cities[(i + 1) % Cities.Count]));
					}
				}
				return;
			}
			CityDistance[] array = new CityDistance[Cities.Count];
			if (Cities.Count > 1)
			{
				for (int j = 0; j < array.Length; j++)
				{
					array[j] = new CityDistance(Cities[j], Cities[(j + 1) % Cities.Count], GetDistanceNoValidation(Cities[j], Cities[(j + 1) % Cities.Count]));
				}
			}
			distances = array;
		}

		/// <summary>
		/// Order: cyclic, name ("" for null), a vehicle flag plus the entity, the city count, the
		/// city ids, then an upgrade flag plus the upgrade. SetData must read the same order.
		/// </summary>
		public void GetData(SavingHeader header, SavingStream stream)
		{
			stream += cyclic;
			stream += ((Name == null) ? "" : Name);
			if (vehicle < 0)
			{
				stream += false;
			}
			else
			{
				stream += true;
				header.SaveEntity(stream, GetVehicleEntity(vehicle));
			}
			stream += Cities.Count;
			for (int i = 0; i < Cities.Count; i++)
			{
				stream += Cities[i].City.City_id;
			}
			stream += upgrade != null;
			if (upgrade != null)
			{
				upgrade.GetData(header, stream);
			}
		}

		public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			cyclic = stream;
			// Saves older than 0.2.0 have no name field, so Name stays null.
			if (header.Version_game >= new PriraVio.Utility.Version(0u, 2u, 0u))
			{
				Name = stream;
				if (Name == "")
				{
					Name = null;
				}
			}
			if (stream)
			{
				IVehicleEntity entity = header.LoadEntity<IVehicleEntity>(stream);
				SetVehicleEntity(entity);
			}
			else
			{
				vehicle = -1;
			}
			Cities = new GrowArray<CityUser>(8);
			int num = stream;
			for (int i = 0; i < num; i++)
			{
				// City ids are read back as ushort and index scene.Cities.
				Cities.Add(scene.Cities[(int)(ushort)stream].User);
			}
			if (header.Version_game >= new PriraVio.Utility.Version(0u, 2u, 25u) && (bool)stream)
			{
				upgrade = new UpgradeSettings(header, stream);
				upgrade = null;
			}
		}
	}
}
