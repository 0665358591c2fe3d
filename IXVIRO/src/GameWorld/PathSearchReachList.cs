/*
 * Limits a search by how many connections away a city is from the destination. Generate turns the
 * filter off for pairs closer than a distance cost of 2000. Otherwise it fills reach data from the
 * destination user's reach list. Valid then admits a city only when the remaining connection
 * allowance covers the step.
 */
using System;
using System.Linq;
using IXVIRO.Data;
using IXVIRO.GameWorld.Users;
using PriraVio.Utility;

namespace IXVIRO.GameWorld
{
	public class PathSearchReachList
	{
		bool valid;
		CityReachList reach;
		GrowArray<ushort> list;

		public PathSearchReachList(GameScene scene)
		{
			list = new GrowArray<ushort>(scene.Cities.Count);
		}

		public void Generate(City from, City to, GameScene scene)
		{
			valid = false;
			if (PathSearchNode.GetDistanceCost(from, to) < 2000)
			{
				return;
			}
			valid = true;
			reach = to.User.Reach;
			reach.Generate(to, scene, list);
		}

		public bool Valid(City city, int step)
		{
			// Example: with a maximum of 5 and a city reach of 2, steps up to 3 pass.
			return !valid || MainData.Defaults.Passenger_max_search_connections - reach.GetReach(city) >= step;
		}
	}
}
