/*
 * An edge from a road user to a neighbour that stores the target, the straight distance, and two
 * inner points of a cubic Bezier curve used for the bend. GetMiddle takes the previous point a,
 * this point b, the next point c and the following point d. It first shifts X by 360 towards b, so
 * curves crossing the ±180 seam do not go the long way round.
 */
using System;
using IXVIRO.GameWorld.Users;
using PriraVio.Utility;

namespace IXVIRO.GameWorld
{
	public struct RoadConnection
	{
		public RoadUser User { get; private set; }
		public decimal Distance { get; private set; }
		public DVector Middle_a { get; private set; }
		public DVector Middle_b { get; private set; }
		public DVector Location => User.Location;

		public RoadConnection(RoadUser parent, RoadUser user)
		{
			User = user;
			Distance = (decimal)GameScene.GetDistance(parent.Location, user.Location);
			Middle_b = Middle_a = default;
		}

		public void GetMiddle(DVector a, DVector b, DVector c, DVector d)
		{
			a = TryFlip(b, a);
			c = TryFlip(b, c);
			d = TryFlip(b, d);
			// Control handles are a third of the b–c span.
			decimal dist = DVector.Distance(b, c) * 0.33M;
			// With no distinct previous point, the handle points along a to c; otherwise it
			// follows the sum of both offsets from a. The same applies to d at the other end.
			if (a == b)
			{
				a = DVector.Normalize(c - a) * dist;
			}
			else
			{
				a = DVector.Normalize((b - a) + (c - a)) * dist;
			}
			if (c == d)
			{
				d = DVector.Normalize(b - d) * dist;
			}
			else
			{
				d = DVector.Normalize((c - d) + (b - d)) * dist;
			}
			// Samples the curve at t = 0.33 and t = 0.66.
			Middle_a = DVector.GetBezier(0.33M, b, b + a, c + d, c);
			Middle_b = DVector.GetBezier(0.66M, b, b + a, c + d, c);
		}

		private DVector TryFlip(DVector a, DVector b)
		{
			decimal dist = Math.Abs(b.X - a.X);
			// Moves point b to whichever of X, X+360 or X-360 is nearest a; for example a
			// reference of 179 and a point at -179 give 181.
			if (dist > Math.Abs((b.X + 360) - a.X))
			{
				b.X += 360;
			}
			else if (dist > Math.Abs((b.X - 360) - a.X))
			{
				b.X -= 360;
			}
			return b;
		}
	}
}
