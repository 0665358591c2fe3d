/*
 * A chain of road users between two ends, with an island id, a length and a user count. SetEnds
 * with one user marks a single-user link. SetEnds with two ends walks from end_a to end_b through
 * connections that stay on this link, summing distance, counting users and writing cumulative uv
 * values. SetIsland spreads an island id to every connected link whose island is still below zero.
 */
using IXVIRO.GameWorld.Users;
using PriraVio.Utility;

namespace IXVIRO.GameWorld
{
	public class RoadLink
	{
		public int Island { get; private set; }
		public int ID { get; private set; }
		public RoadUser End_a { get; private set; }
		public RoadUser End_b { get; private set; }
		public decimal Distance { get; private set; }
		public int Users { get; private set; }

		public RoadLink(int id)
		{
			Island = -1;
			ID = id;
		}

		public void SetIsland(int id)
		{
			GrowArray<RoadLink> links = new(8);
			links.Add(this);
			// The list grows while it is being iterated, so links are processed breadth-first
			// until no unassigned neighbours are left.
			for (int k = 0; k < links.Count; k++)
			{
				RoadLink current = links[k];
				current.Island = id;
				AddLinks(current.End_a, links);
				AddLinks(current.End_b, links);
			}
		}

		private static void AddLinks(RoadUser user, GrowArray<RoadLink> links)
		{
			if (user == null)
			{
				return;
			}
			for (int k = 0; k < user.Connections.Length; k++)
			{
				if (user.Connections[k].User.Link != null && user.Connections[k].User.Link.Island < 0)
				{
					links.AddSingle(user.Connections[k].User.Link);
				}
			}
		}

		public void SetEnds(RoadUser end)
		{
			End_a = end;
			End_b = null;
			Distance = 0;
			Users = 1;
		}

		public void SetEnds(RoadUser end_a, RoadUser end_b)
		{
			End_a = end_a;
			End_b = end_b;
			Distance = 0;
			RoadUser last = end_a;
			RoadUser node = end_a;
			Users = 2;
			// The first step takes connection 0 when it is the only one or stays on this link, and
			// connection 1 otherwise. This relies on a user having at most two connections within
			// its link.
			if (node.Connections.Length == 1 || node.Connections[0].User.Link == node.Link)
			{
				Distance += node.Connections[0].Distance;
				node = node.Connections[0].User;
				// Each uv continues from the previous user's uv plus the UV distance between them.
				node.uv = last.uv + RoadUser.GetUVDistance(node, last);
			}
			else
			{
				Distance += node.Connections[1].Distance;
				node = node.Connections[1].User;
				node.uv = last.uv + RoadUser.GetUVDistance(node, last);
			}
			while (node != End_b)
			{
				// Later steps also reject connection 0 when it leads back to the previous user.
				if (node.Connections.Length == 1 || (node.Connections[0].User.Link == node.Link && node.Connections[0].User != last))
				{
					last = node;
					Distance += node.Connections[0].Distance;
					node = node.Connections[0].User;
					node.uv = last.uv + RoadUser.GetUVDistance(node, last);
				}
				else
				{
					last = node;
					Distance += node.Connections[1].Distance;
					node = node.Connections[1].User;
					node.uv = last.uv + RoadUser.GetUVDistance(node, last);
				}
				Users++;
			}
			// A walk that started and ended on the same user forms a ring, and End_b is cleared
			// for it.
			if (End_b == End_a)
			{
				End_b = null;
			}
		}
	}
}
