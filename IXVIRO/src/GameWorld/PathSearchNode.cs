/*
 * A search node tied to a city id, whose parent is another node's ushort ID rather than a
 * reference. GetNext builds the successor for `data.add` from `data.current`, keeping a real cost
 * and an adjusted cost that carries a crowding penalty. Costs use a Manhattan-style measure whose
 * X axis wraps at 36000. Total_cost multiplies the adjusted estimate by the hop count, so chains
 * with more hops rank worse. Hashing, Compare and Equals all key on the city, and treat a node as
 * matching when it costs no less.
 */
using System;
using IXVIRO.GameWorld.Users;
using PriraVio.Utility;

namespace IXVIRO.GameWorld
{
	public class PathSearchNode : INode, IEquatable<PathSearchNode>
	{
		public const int Distance_multiplier = 100;
		public ushort Parent { get; private set; }
		public int Adjusted_start_cost { get; private set; }
		public ushort City { get; private set; }
		public ushort Step { get; private set; }
		public ushort ID;
		public int start_cost;
		public int end_cost;
		public float Real_total_cost => start_cost + end_cost;
		/// <summary>
		/// Example: adjusted start 300, end 200, step 3 gives (300 + 200) * 3 = 1500.
		/// </summary>
		public float Total_cost => (Adjusted_start_cost + end_cost) * Step;
		public float Start_cost => Adjusted_start_cost;
		public float End_cost => end_cost;

		public PathSearchNode(City city, int start_cost, int adjusted_start_cost, int end_cost, ushort step, ushort parent = 0)
		{
			SetData(city, start_cost, adjusted_start_cost, end_cost, step, parent);
		}

		public void SetData(City city, int start_cost, int adjusted_start_cost, int end_cost, ushort step, ushort parent = 0)
		{
			City = city.City_id;
			Parent = parent;
			this.start_cost = start_cost;
			this.end_cost = end_cost;
			Adjusted_start_cost = adjusted_start_cost;
			Step = step;
		}

		public PathSearchNode GetNext(PathSearchData data, City destination, int overcrowd_factor, GameScene scene)
		{
			int distance_cost = GetDistanceCost(data.current.City, data.add.City);
			int new_start = start_cost + distance_cost;
			// Integer division makes the multiplier 1 + floor(Accepts_indirect / 10) * factor; for
			// example 25 and factor 2 give 1 + 2 * 2 = 5, and values under 10 add nothing. Only
			// the adjusted cost is penalised, because new_start was taken before this line.
			distance_cost *= 1 + data.add.Accepts_indirect / 10 * overcrowd_factor;
			distance_cost += Adjusted_start_cost;
			return data.GetNode(data.add.City, new_start, distance_cost, GetDistanceCost(data.add.City, destination), (ushort)(Step + 1), ID);
		}

		public static int GetDistanceCost(City a, City b)
		{
			int x = Math.Abs(a.X - b.X);
			// X wraps so the gap is measured the shorter way round; for example 35000 and 1000
			// give 34000, which becomes 2000.
			if (x > 18000)
			{
				x = 36000 - x;
			}
			return x + Math.Abs(a.Y - b.Y);
		}

		public static int GetDistance(DVector a, DVector b)
		{
			return (int)(DVector.DistanceSimple(a, b) * Distance_multiplier);
		}

		public override int GetHashCode()
		{
			return City.GetHashCode();
		}

		public bool Compare(INode node)
		{
			PathSearchNode compare = (PathSearchNode)node;
			// True when both nodes are on the same city and the other node's total cost is at
			// least this one's.
			return City == compare.City && compare.Total_cost >= Total_cost;
		}

		public bool Equals(PathSearchNode other)
		{
			return City == other.City && Total_cost >= other.Total_cost;
		}
	}
}
