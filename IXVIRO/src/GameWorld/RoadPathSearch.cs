/*
 * Runs a best-first road search over links, pooling RoadPathSearchData objects in a locked list so
 * searches can reuse them. GetRoute starts at b's link and expands neighbouring links through both
 * ends until it reaches a's link. After the first arrival it cuts the remaining step budget so it
 * only looks a little further for a cheaper arrival. Generate follows the parent nodes from the
 * best arrival and unrolls each link into its users, giving a chain from a to b. Every path that
 * takes data from the pool returns it through PutBack.
 */
using System;
using System.Linq;
using IXVIRO.Data;
using IXVIRO.GameWorld.Users;
using PriraVio.Utility;

namespace IXVIRO.GameWorld
{
	public static class RoadPathSearch
	{
		static GrowArray<RoadPathSearchData> items;

		public static void Initialize()
		{
			items = new GrowArray<RoadPathSearchData>(8);
		}

		/// <summary>
		/// Pops the last pooled item under the lock; if the pool is empty it allocates outside the
		/// lock.
		/// </summary>
		public static RoadPathSearchData GetData()
		{
			lock (items)
			{
				if (items.Count > 0)
				{
					RoadPathSearchData value = items.Last;
					items.Count--;
					return value;
				}
			}
			return new RoadPathSearchData();
		}

		public static void PutBack(RoadPathSearchData data)
		{
			// Cleared before pooling, so the next user starts with empty sets and a rewound node
			// pool.
			data.Clear();
			lock(items)
			{
				items.Add(data);
			}
		}

		public static RoadRoute GetRoute(CityUser a, CityUser b, bool bought = true, int distance = 0)
		{
			return GetRoute(a.Road, b.Road, bought, distance);
		}

		public static RoadRoute GetRails(CityUser a, CityUser b, bool bought = true, int distance = 0)
		{
			return GetRoute(a.Rail, b.Rail, bought, distance);
		}

		public static RoadRoute GetRoute(RoadUser a, RoadUser b, bool bought, int distance = 0)
		{
			// Returns an empty route when an end is missing or, when bought pieces are required,
			// when either end is unbought.
			if (a == null || b == null || ((bought) && (!a.bought || !b.bought)))
			{
				return new RoadRoute();
			}
			if (a.Link == b.Link)
			{
				throw new Exception("Impossible!!!!!!!!!!");
			}
			RoadPathSearchNode best = null;
			RoadPathSearchData data = GetData();
			// The search starts at b, estimating the straight distance to a, so following parents
			// from an arrival on a's link leads back to b.
			data.Open.Add(data.GetNode(b, 0, (int)GameScene.GetDistance(a.Location, b.Location), 0));
			int iterator = MainData.Defaults.Max_path_search_steps;
			// The distance parameter is a cost cap, and 0 means no cap; allowing unbought pieces
			// raises it by 15%, so 1000 becomes 1150.
			if (distance == 0)
			{
				distance = int.MaxValue;
			}
			else if (!bought)
			{
				distance = distance * 115 / 100;
			}
			while (data.Open.Count > 0 && iterator > 0)
			{
				iterator--;
				data.current = data.Open.PopLast();
				// Null entries are skipped but still use up one step of the budget.
				if (data.current == null)
				{
					continue;
				}
				if (data.current.Link == a.Link)
				{
					// Keeps the arrival with the smallest real start cost.
					if (best == null || best.start_cost > data.current.start_cost)
					{
						best = data.current;
					}
					// The remaining budget becomes a fifth of the straight distance, clamped to
					// 30–100; for example 800 gives 100 and 100 gives 30.
					int end = (int)GameScene.GetDistance(a.Location, b.Location) / 5;
					if (end > 100)
					{
						end = 100;
					}
					else if (end < 30)
					{
						end = 30;
					}
					if (iterator > end)
					{
						iterator = end;
					}
					continue;
				}
				// Expands only when Closed.Add returns true.
				if (data.Closed.Add(data.current))
				{
					AddLinks(data.current.Link.End_a, data, a, bought, distance);
					AddLinks(data.current.Link.End_b, data, a, bought, distance);
				}
			}
			data.current = best;
			if (data.current == null || data.current.Link != a.Link)
			{
				PutBack(data);
				return new RoadRoute();
			}
			return Generate(data, a, b);
		}

		private static void AddLinks(RoadUser road, RoadPathSearchData data, RoadUser target, bool bought, int distance)
		{
			if (road == null)
			{
				return;
			}
			// Entering a neighbour costs the connection plus crossing the whole current link.
			decimal link_distance = road.Link.Distance;
			for (int k = 0; k < road.Connections.Length; k++)
			{
				// Skips connections that stay inside the link, and unbought targets when bought
				// pieces are required.
				if (road.Connections[k].User.Link == road.Link || (bought && !road.Connections[k].User.bought))
				{
					continue;
				}
				decimal extra_cost = 1;
				// Adds a 15% surcharge when either side is unbought; for example (40 + 200) * 1.15
				// = 276.
				if (!road.Connections[k].User.bought || !road.bought)
				{
					extra_cost += 0.15M;
				}
				RoadPathSearchNode added = data.current.GetNext(road.Connections[k].User, (int)((road.Connections[k].Distance + link_distance) * extra_cost), (int)GameScene.GetDistance(road.Connections[k].Location, target.Location), data);
				// Queued only under the cap and when no closed node on the same link has an equal
				// or lower start cost.
				if (added.Total_cost < distance && !data.Closed.Contains(added))
				{
					data.Open.Add(added);
				}
			}
		}

		private static RoadRoute Generate(RoadPathSearchData data, RoadUser a, RoadUser b)
		{
			// Step counts the users on every link before the last; adding the last link's users fits the whole route.
			RoadUser[] chain = new RoadUser[data.current.Step + data.current.Link.Users];
			decimal distance = 0;
			int k = 0;
			while (data.current != null)
			{
				RoadUser use = data.current.Start;
				// On a multi-user link the chain starts at the end opposite Start and then walks
				// towards Start.
				if (data.current.Link.Users > 1)
				{
					use = data.current.Start == data.current.Link.End_a ? data.current.Link.End_b : data.current.Link.End_a;
				}
				chain[k] = use;
				if (k > 0)
				{
					distance += chain[k].GetConnectionDistance(chain[k - 1]);
				}
				k++;
				// A single-user link contributes just its one user.
				if (data.current.Link.Users == 1)
				{
					data.current = data.current.Parent;
					continue;
				}
				// The first step inside the link uses the same connection choice as
				// RoadLink.SetEnds.
				if (use.Connections.Length == 1 || use.Connections[0].User.Link == use.Link)
				{
					use = use.Connections[0].User;
					chain[k] = use;
					distance += chain[k].GetConnectionDistance(chain[k - 1]);
					k++;
				}
				else
				{
					use = use.Connections[1].User;
					chain[k] = use;
					distance += chain[k].GetConnectionDistance(chain[k - 1]);
					k++;
				}
				// The remaining Users - 2 steps each take the connection that does not lead back
				// to the user two entries earlier.
				for (int j = 2; j < data.current.Link.Users; j++)
				{
					if (use.Connections[0].User == chain[k - 2])
					{
						use = use.Connections[1].User;
					}
					else
					{
						use = use.Connections[0].User;
					}
					chain[k] = use;
					distance += chain[k].GetConnectionDistance(chain[k - 1]);
					k++;
				}
				data.current = data.current.Parent;
			}
			PutBack(data);
			// The summed connection distances are truncated to int.
			return new RoadRoute(chain, (int)distance);
		}
	}

	public class RoadPathSearchData
	{
		public MemorySortedNodeHash<RoadPathSearchNode> Open { get; private set; }
		public NodeHash<RoadPathSearchNode> Closed { get; private set; }
		public RoadPathSearchNode current;
		private int cache_last;
		private GrowArray<RoadPathSearchNode> cache;

		public RoadPathSearchData()
		{
			cache = new GrowArray<RoadPathSearchNode>(8);
			Open = new MemorySortedNodeHash<RoadPathSearchNode>(150, 200, 256);
			Closed = new NodeHash<RoadPathSearchNode>(16);
		}

		/// <summary>
		/// Uses the same pooling scheme as PathSearchData.GetNode: reuse in order, allocate only
		/// past the end.
		/// </summary>
		public RoadPathSearchNode GetNode(RoadUser start, int start_cost, int end_cost, int step = 0, RoadPathSearchNode parent = null)
		{
			RoadPathSearchNode newnode;
			if (cache_last < cache.Count)
			{
				newnode = cache[cache_last++];
				newnode.SetData(start, start_cost, end_cost, step, parent);
				return newnode;
			}
			newnode = new RoadPathSearchNode(start, start_cost, end_cost, step, parent);
			cache.Add(newnode);
			cache_last++;
			return newnode;
		}

		public void Clear()
		{
			Open.Clear();
			Closed.Clear();
			cache_last = 0;
		}
	}

	public class RoadPathSearchNode : INode
	{
		public RoadLink Link => Start.Link; 
		public RoadUser Start { get; private set; }
		public RoadPathSearchNode Parent { get; private set; }
		public int Step { get; private set; }
		public float Total_cost => start_cost + end_cost;
		public float Start_cost => start_cost;
		public float End_cost => end_cost;
		public int start_cost;
		public int end_cost;

		public RoadPathSearchNode(RoadUser start, int start_cost, int end_cost, int step = 0, RoadPathSearchNode parent = null)
		{
			SetData(start, start_cost, end_cost, step, parent);
		}

		public void SetData(RoadUser start, int start_cost, int end_cost, int step = 0, RoadPathSearchNode parent = null)
		{
			Start = start;
			Parent = parent;
			this.start_cost = start_cost;
			this.end_cost = end_cost;
			Step = step;
		}

		public RoadPathSearchNode GetNext(RoadUser start, int distance, int end_cost, RoadPathSearchData data)
		{
			// The child cost adds the entry distance, and its Step adds the user count of the link
			// being left.
			return data.GetNode(start, start_cost + distance, end_cost, Step + Link.Users, this);
		}

		public static bool Same(RoadPathSearchNode a, RoadPathSearchNode b)
		{
			// Matches when both nodes are on the same link and a's start cost does not exceed b's;
			// Compare uses this for the closed set.
			return a != null && b != null && a.Link == b.Link && a.Start_cost <= b.start_cost;
		}

		public static bool Smaller(RoadPathSearchNode a, RoadPathSearchNode b)
		{
			// Compares full estimates, start plus end cost.
			return a.Total_cost < b.Total_cost;
		}

		public bool Compare(INode node)
		{
			return Same(this, (RoadPathSearchNode)node);
		}

		public override int GetHashCode()
		{
			// Nodes on one link share a hash, so Compare separates them by cost.
			return Link.ID;
		}
	}
}
