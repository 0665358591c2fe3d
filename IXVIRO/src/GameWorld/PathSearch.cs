/*
 * Finds passenger paths through the connected city network with a best-first search over pooled
 * PathSearchData buffers. Buffers are taken with GetData, which also prepares their reach data for
 * the city pair, and each search path shown here returns its buffer with PutBack before returning
 * a result, except the early exit on reach. The route overload first walks the vehicle's own route
 * cycle: if the destination lies on that route, it returns a direct CityPath with no path array,
 * and otherwise it seeds the open list with the cities passed. The main search expands nodes under
 * cost, step and connection limits, and the private overload rebuilds the city array from the
 * closed list's parent indexes.
 */
using IXVIRO.Data;
using PriraVio.Utility;

namespace IXVIRO.GameWorld
{
	public static class PathSearch
	{
		private static GrowArray<PathSearchData> items;

		/// <summary>
		/// Must run before GetData or PutBack, since locking a null items field throws.
		/// </summary>
		public static void Initialize()
		{
			items = new GrowArray<PathSearchData>(8);
		}

		public static PathSearchData GetData(City from, City to, GameScene scene)
		{
			PathSearchData pathSearchData = null;
			// The pool is shared between threads, so taking and returning buffers are locked.
			lock (items)
			{
				if (items.Count > 0)
				{
					pathSearchData = items.Last;
					items.Count--;
				}
			}
			pathSearchData = pathSearchData ?? new PathSearchData(scene);
			pathSearchData.Reach.Generate(from, to, scene);
			return pathSearchData;
		}

		public static void PutBack(PathSearchData data)
		{
			data.Clear();
			lock (items)
			{
				items.Add(data);
			}
		}

		public static CityPath Get(City current, City destination, RouteInstance route, int best_path, GameScene scene, int limit = -1)
		{
			PathSearchData data = GetData(current, destination, scene);
			RouteCycle cycle = route.Cycle;
			// Advances the route cycle until it comes back to current. Each city passed seeds the
			// open list at step 1 with its cost from current.
			while (true)
			{
				cycle.Move(route.Instructions);
				City city = route.Instructions.Cities[cycle.Current].City;
				if (city == destination)
				{
					PutBack(data);
					return new CityPath(destination, null);
				}
				if (city == current)
				{
					break;
				}
				data.Open.Add(data.GetNode(city, PathSearchNode.GetDistanceCost(current, city), PathSearchNode.GetDistanceCost(current, city), PathSearchNode.GetDistanceCost(city, destination), 1));
			}
			for (int i = 0; i < route.Instructions.Cities.Length; i++)
			{
				if (route.Instructions.Cities[i].City == destination)
				{
					PutBack(data);
					return new CityPath(destination, null);
				}
			}
			return Get(current, destination, data, best_path, scene, 1, limit);
		}

		public static CityPath Get(City current, City destination, PathSearchData data, int best_path, GameScene scene, int overcrowd_factor = 1, int limit = -1)
		{
			// A limit of zero or less falls back to the default connection limit.
			int max_connections = ((limit <= 0) ? MainData.Defaults.Passenger_max_search_connections : limit);
			// The cost bound is the direct cost times the configured factor, lowered to best_path
			// when that is smaller.
			int cost_limit = PathSearchNode.GetDistanceCost(current, destination) * MainData.Defaults.Passenger_max_search_distance;
			if (best_path < cost_limit)
			{
				cost_limit = best_path;
			}
			// Gives up at once when the destination's reach from current needs more connections
			// than allowed.
			if (destination.User.Reach.GetReach(current) > max_connections)
			{
				return new CityPath(destination, null);
			}
			int steps_left = MainData.Defaults.Max_path_search_steps;
			PathSearchNode best = null;
			while (data.Open.Count > 0 && data.Closed.Count < 512 && steps_left > 0)
			{
				PathSearchNode node = data.Open.PopLast();
				// The node's ID is its index in Closed, which later nodes store as Parent for path
				// rebuilding.
				node.ID = (ushort)data.Closed.Count;
				if (!data.Closed.Add(node))
				{
					continue;
				}
				steps_left--;
				if (node.City == destination.City_id)
				{
					// After the first arrival, at most 1000 more steps are spent looking for a
					// cheaper path.
					if (steps_left > 1000)
					{
						steps_left = 1000;
					}
					if (node.Real_total_cost <= cost_limit && (best == null || node.Real_total_cost < best.Real_total_cost))
					{
						best = node;
					}
				}
				else
				{
					data.current = scene.Cities[(int)node.City].User;
					// Cities already at the step limit are not expanded, nor cities whose
					// Accepts_indirect times overcrowd_factor exceeds 20.
					if (node.Step >= max_connections || data.current.Accepts_indirect * overcrowd_factor > 20)
					{
						continue;
					}
					for (int i = 0; i < data.current.Connections.Count; i++)
					{
						data.add = data.current.Connections[i].User;
						// Skips the origin and cities with exactly one route unless it is the
						// destination, and keeps only cities the reach data allows at the next
						// step.
						if (data.add != current.User && (data.add.Routes.Count != 1 || !(data.add != destination.User)) && data.Reach.Valid(data.add.City, node.Step + 1))
						{
							PathSearchNode item = node.GetNext(data, destination, (data.add != destination.User) ? overcrowd_factor : 0, scene);
							if (!data.Open.Contains(item) && !data.Closed.Contains(item) && item.Real_total_cost <= cost_limit)
							{
								data.Open.Add(item);
							}
						}
					}
				}
			}
			if (best != null)
			{
				return Get(current, best, data, scene);
			}
			PutBack(data);
			return new CityPath(destination, null);
		}

		private static CityPath Get(City current, PathSearchNode node, PathSearchData data, GameScene scene)
		{
			// Fills the array from the end by following Parent links. Example: Step 2 gives length
			// 3, with [2] and [1] from the chain and [0] = current.
			City[] array = new City[node.Step + 1];
			array[0] = current;
			for (int i = 0; i < array.Length - 1; i++)
			{
				array[array.Length - 1 - i] = scene.Cities[(int)node.City];
				node = data.Closed[(int)node.Parent];
			}
			int num = 0;
			for (int j = 1; j < array.Length; j++)
			{
				num += PathSearchNode.GetDistanceCost(array[j - 1], array[j]);
			}
			PutBack(data);
			return new CityPath(array[array.Length - 1], array, num);
		}
	}
}
