/*
 * Holds the reusable working state for one city-to-city search: an open set, a closed set, a reach
 * filter and a pool of PathSearchNode objects. GetNode hands out pooled nodes in order, resetting
 * each through SetData, and allocates only when the pool runs out. Clear rewinds the pool index,
 * so nodes from an earlier search are overwritten by the next one and must not be kept past Clear.
 */
using System;
using System.Linq;
using IXVIRO.GameWorld.Users;
using PriraVio.Utility;

namespace IXVIRO.GameWorld
{
	public class PathSearchData
	{			
		public MemorySortedNodeHash<PathSearchNode> Open { get; private set; }
		public NodeHash<PathSearchNode> Closed { get; private set; }
		public PathSearchReachList Reach { get; private set; }
		/// <summary>
		/// PathSearchNode.GetNext reads this as the city being expanded and `add` as the neighbour
		/// it builds a successor for, so both must be set before that call.
		/// </summary>
		public CityUser current;
		private int cache_last;
		private GrowArray<PathSearchNode> cache;
		public CityUser add;

		public PathSearchData(GameScene scene)
		{
			cache = new GrowArray<PathSearchNode>(2048);
			Open = new MemorySortedNodeHash<PathSearchNode>(100, 500, 8);
			Closed = new NodeHash<PathSearchNode>(512);
			Reach = new PathSearchReachList(scene);
		}

		public PathSearchNode GetNode(City city, int start_cost, int adjusted_start_cost, int end_cost, ushort step, ushort parent = 0)
		{
			PathSearchNode newnode;
			// Reuses the next pooled node when one exists; otherwise it allocates, stores and
			// advances the index, so the pool only grows.
			if (cache_last < cache.Count)
			{
				newnode = cache[cache_last++];
				newnode.SetData(city, start_cost, adjusted_start_cost, end_cost, step, parent);
				return newnode;
			}
			newnode = new PathSearchNode(city, start_cost, adjusted_start_cost, end_cost, step, parent);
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
}
