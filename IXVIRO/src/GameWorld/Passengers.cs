/*
 * Tracks a group of passengers moving along a fixed path of cities, with an index for the city
 * they have reached and a flag for the return trip. The copy methods build new groups with the
 * same progress but a changed path: new cities spliced in after the current one, the rest cut down
 * to the destination, or the index moved forward by one. New groups start with zero people, and
 * Valid rejects empty groups. GetData and SetData write and read the same field order.
 */
using IXVIRO.GameWorld.Users;
using JALVOTRO.Utility;
using PriraVio.Utility;

namespace IXVIRO.GameWorld
{
	public class Passengers
	{
		private City[] path;

		/// <summary>
		/// Index into path of the city reached so far.
		/// </summary>
		private int current;

		public bool going_back;

		public decimal demand_price { get; private set; }


		public int People { get; private set; }

		/// <summary>
		/// Clamped, so once the group stands at the last city, Next is the destination itself.
		/// </summary>
		public City Next => path[(current + 1 < path.Length) ? (current + 1) : (path.Length - 1)];

		public City Start => path[0];

		public City Destination => path[path.Length - 1];

		public Passengers(City[] path, bool going_back, decimal demand_price)
		{
			this.demand_price = demand_price;
			this.path = path;
			People = 0;
			current = 0;
			this.going_back = going_back;
		}

		/// <summary>
		/// Starts current at the first match of that city in the path, or at 0 when it is absent.
		/// going_back stays false.
		/// </summary>
		public Passengers(City[] path, City current, decimal demand_price)
		{
			this.demand_price = demand_price;
			this.path = path;
			People = 0;
			for (int i = 0; i < path.Length; i++)
			{
				if (path[i] == current)
				{
					this.current = i;
					break;
				}
			}
		}

		public Passengers(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			SetData(header, stream, scene);
		}

		public City[] GetPath()
		{
			return path;
		}

		public Passengers GetCopy()
		{
			return new Passengers(path, going_back, demand_price)
			{
				current = current
			};
		}

		/// <summary>
		/// Keeps path[0..current] and then append.Path from index 1 on, since append.Path[0] is
		/// taken to be the current city. Example: current 2 with an appended path of 4 gives 6
		/// cities, indices 0-2 kept and 3-5 from append[1..3].
		/// </summary>
		public Passengers GetCopyChangeNext(CityPath append)
		{
			City[] array = new City[current + append.Path.Length];
			for (int i = 0; i <= current; i++)
			{
				array[i] = path[i];
			}
			int j = current + 1;
			for (int k = 1; j < array.Length; j++, k++)
			{
				array[j] = append.Path[k];
			}
			return new Passengers(array, going_back, demand_price)
			{
				current = current
			};
		}

		/// <summary>
		/// Drops the planned cities after current and goes straight to the destination. Example:
		/// current 1 gives [path0, path1, Destination].
		/// </summary>
		public Passengers GetCopyClearNext()
		{
			City[] array = new City[current + 2];
			for (int i = 0; i <= current; i++)
			{
				array[i] = path[i];
			}
			array[array.Length - 1] = Destination;
			return new Passengers(array, going_back, demand_price)
			{
				current = current
			};
		}

		public Passengers GetCopyMoveForward()
		{
			return new Passengers(path, going_back, demand_price)
			{
				current = current + 1
			};
		}

		public void MoveForward()
		{
			current++;
		}

		/// <summary>
		/// True only for a non-empty group whose Next city is among this city's connections.
		/// </summary>
		public bool Valid(CityUser city)
		{
			if (People <= 0)
			{
				return false;
			}
			City next = Next;
			for (int i = 0; i < city.Connections.Count; i++)
			{
				if (city.Connections[i] == next)
				{
					return true;
				}
			}
			return false;
		}

		public void AddPassengers(int amount)
		{
			People += amount;
		}

		public void GetData(SavingStream stream)
		{
			stream += current;
			stream += People;
			stream += path.Length;
			stream += going_back;
			for (int i = 0; i < path.Length; i++)
			{
				// A null city is stored as -1, and GetCity turns -1 back into null.
				stream += ((path[i] != null) ? path[i].City_id : (-1));
			}
			stream += demand_price;
		}

		public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			current = (int)stream;
			People = (int)stream;
			path = new City[(int)stream];
			// going_back is absent before 0.1.2, and demand_price is absent before 0.2.1, when it
			// defaults to 1.
			if (header.Version_game >= new PriraVio.Utility.Version(0u, 1u, 2u))
			{
				going_back = stream;
			}
			for (int i = 0; i < path.Length; i++)
			{
				path[i] = GetCity((int)stream, scene);
			}
			if (header.Version_game >= new PriraVio.Utility.Version(0u, 2u, 1u))
			{
				demand_price = (decimal)stream;
			}
			else
			{
				demand_price = decimal.One;
			}
		}

		private City GetCity(int id, GameScene scene)
		{
			if (id >= 0)
			{
				return scene.Cities[id];
			}
			return null;
		}
	}
}
