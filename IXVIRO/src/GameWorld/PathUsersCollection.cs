/*
 * Animates a row of RouteUser markers travelling between two cities. GetPath picks a road, rail,
 * sea or sky route and sets the distance. CreateUsers then sizes the marker array from that
 * distance, so GetPath must run first. Update advances a shared progress fraction that wraps at 1
 * and rebuilds the path when the vehicle kind changes or the road command flag is set. It then
 * places evenly spaced markers, walking the road or sea route cursor forward from the marker
 * nearest the start.
 */
using System;
using System.Linq;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Utility;
using PriraVio.Utility;

namespace IXVIRO.GameWorld
{
	public class PathUsersCollection
	{
		public VehicleBaseUser User { get; private set; }
		public VehicleBaseEntity Entity { get; private set; }
		public CityUser From { get; private set; }
		public CityUser To { get; private set; }
		public bool search_for_new;
		public byte flag;
		public float opacity;
		public NewRouteSettings route;
		private RouteUser[] users;
		private float progress;
		private float completed;
		private bool invalid;
		private int distance;
		public bool alt;
		private SkyRoute sky;
		private RoadRoute road;
		private SeaRoute sea;
		public byte color_override;

		public PathUsersCollection(CityUser from, CityUser to, NewRouteSettings route, GameScene scene, VehicleBaseUser user = null)
		{
			this.From = from;
			this.To = to;
			this.route = route;
			Entity = route.GetVehicleEntity();
			this.User = user;
			opacity = 1;
			GetPath(scene);
			CreateUsers(scene);
		}

		public void Update(float delta, GameScene scene, float completed = 0f)
		{
			this.completed = completed;
			SetVehicle(route.GetVehicleEntity(), scene);
			if (CommandsQueue.command_road)
			{
				if (Entity is TrainEntity || Entity is RoadVehicleEntity)
				{
					GetPath(scene);
					CreateUsers(scene);
				}
			}
			if (distance == 0f)
			{
				progress = 0f;
			}
			else
			{
				// Progress grows by delta / distance * 10 and wraps at 1, so long routes advance a
				// smaller fraction; for example distance 200 and delta 1 add 0.05.
				progress = (progress + delta / (float)distance * 10) % 1f;
			}
			road?.Reset();
			sea?.Reset();
			// Finds the marker with the smallest wrapped offset, meaning the one nearest the route
			// start. Road and sea cursors are only moved forward after Reset, so placement has to
			// begin there.
			int oldest = 0;
			for (int k = 1; k < users.Length; k++)
			{
				if ((k / (float)users.Length + progress) % 1 < (oldest / (float)users.Length + progress) % 1)
				{
					oldest = k;
				}
			}
			// Moves the cursor to that first marker's position in distance units.
			decimal value = distance * (decimal)((oldest / (float)users.Length + progress) % 1);
			road?.Move(value);
			sea?.Move(value);
			// Each following marker sits one spacing further on; for example 200 / 10 = 20.
			value = distance / (decimal)users.Length;
			for (int k = 0; k < users.Length; k++)
			{
				// Visits markers in wrapped order from the first one, so every Move call advances
				// the cursor by one spacing.
				int index = (oldest + k) % users.Length;
				UpdateUser(users[index], index / (float)users.Length, scene);
				road?.Move(value);
				sea?.Move(value);
				users[index].color_override = color_override;
			}
		}

		private void UpdateUser(RouteUser user, float offset, GameScene scene)
		{
			offset = (offset + progress) % 1f;
			if (invalid)
			{
				// When the route is invalid, offsets snap to a grid of four steps per marker; for
				// example 10 markers give 40 steps, and 0.137 becomes 5/40 = 0.125.
				int num = GetPreferredUsers() * 4;
				offset = (int)(offset * num) / (float)num;
			}
			// State code is 2 while searching, 1 when invalid and 0 otherwise; a nonzero `flag`
			// replaces it.
			user.invalid = (byte)(search_for_new ? 2 : (invalid ? 1 : 0));
			if (flag != 0)
			{
				user.invalid = flag;
			}
			user.Move(GetPosition(offset), GetHeight(offset), GetFade(offset) * opacity, scene);
		}

		private float GetFade(float offset)
		{
			// Behind the completed fraction, markers peak at 0.5 and fade out within 20 units of
			// either end of that stretch. Ahead of it, they reach 1 within 40 units of the
			// completed point and of the route end. Example: distance 200, completed 0.5, offset
			// 0.6 gives min(20, 80) = 20, so 0.5.
			if (offset < completed)
			{
				float cut = Math.Min(distance * offset, distance * completed - distance * offset);
				if (cut > 20f)
				{
					return 0.5f;
				}
				return cut / 20f * .5f;
			}
			else
			{
				float cut = Math.Min(Math.Max(distance * offset - distance * completed, 0), distance - distance * offset);
				if (cut > 40f)
				{
					return 1f;
				}
				return cut / 40f;
			}
		}

		private DVector GetPosition(float offset)
		{
			if (sky != null)
			{
				return sky.GetLocation(offset);
			}
			if (road != null)
			{
				// Road and sea routes ignore the offset and return the cursor position set by the
				// Move calls in Update.
				return road.GetLocation();
			}
			if (sea != null)
			{
				return sea.GetLocation();
			}
			DVector a = From.Location;
			DVector b = To.Location;
			// Without a route object, the position is interpolated between the two city locations,
			// passing Y as the first coordinate and X as the second, then mapped back.
			Coordinates position = CoordinatesToVector.Interpolate(new Coordinates((double)a.Y, (double)a.X), new Coordinates((double)b.Y, (double)b.X), offset);
			return new DVector((decimal)position.Longitude, (decimal)position.Latitude);
		}

		private float GetHeight(float offset)
		{
			// Starts from the plane height curve; road or sea height replaces it, and `alt` lifts
			// it by 0.1.
			float value = PlaneUser.GetHeight(offset, From.City, To.City, distance);
			if (road != null)
			{
				value = road.GetHeight();
			}
			else if (sea != null)
			{
				value = sea.GetHeight();
			}
			if (alt)
			{
				return value + 0.1f;
			}
			return value;
		}

		private void SetVehicle(VehicleBaseEntity vehicle, GameScene scene)
		{
			if (Entity == null && vehicle == null || vehicle == Entity)
			{
				return;
			}
			VehicleBaseEntity old = Entity;
			Entity = vehicle;
			// The path is recomputed only when the vehicle kind changes: appearing, disappearing
			// or changing type. The marker count is still refreshed every time.
			if (old == null && Entity != null || old != null && Entity == null || old.GetType() != Entity.GetType())
			{
				GetPath(scene);
			}
			CreateUsers(scene);
		}

		public void Destroy(GameScene scene)
		{
			if (users == null)
			{
				return;
			}
			for (int k = 0; k < users.Length; k++)
			{
				users[k].Destroy(scene);
			}
			users = null;
		}

		private void CreateUsers(GameScene scene)
		{
			if (users == null)
			{
				users = new RouteUser[GetPreferredUsers()];
				for (int k = 0; k < users.Length; k++)
				{
					users[k] = new RouteUser(scene);
				}
			}
			else
			{
				// Keeps existing markers, adds new ones to fill, and destroys any beyond the new
				// count.
				if (users.Length == GetPreferredUsers())
				{
					return;
				}
				RouteUser[] newuser = new RouteUser[GetPreferredUsers()];
				for (int k = 0; k < newuser.Length; k++)
				{
					if (k < users.Length)
					{
						newuser[k] = users[k];
					}
					else
					{
						newuser[k] = new RouteUser(scene);
					}
				}
				for (int k = newuser.Length; k < users.Length; k++)
				{
					users[k].Destroy(scene);
				}
				users = newuser;
			}
		}

		private int GetPreferredUsers()
		{
			// Roughly one marker per 20 units, rounded; for example distance 50 gives 60 / 20 = 3.
			// There is always at least one.
			return Math.Max((distance + 10) / 20, 1);
		}

		private void GetPath(GameScene scene)
		{
			sky = null;
			road = null;
			sea = null;
			double old_distance = route.GetDistance(From, To);
			// Zero route distance or a destroyed vehicle marks the path invalid. Distance then
			// falls back to the direct distance, or to a road or rail path found without requiring
			// bought pieces. Ships and planes keep the straight interpolated path.
			if (old_distance == 0 || (User != null && User.Destroyed))
			{
				invalid = true;
				distance = (int)GameScene.GetDistance(From, To);
				if (Entity is RoadVehicleEntity && From.Road != null && To.Road != null)
				{
					road = RoadPathSearch.GetRoute(From, To, false);
					if (road.Distance > 0)
					{
						distance = road.Distance;
					}
				}
				else if (Entity is TrainEntity && From.Rail != null && To.Rail != null)
				{
					road = RoadPathSearch.GetRails(From, To, false);
					if (road.Distance > 0)
					{
						distance = road.Distance;
					}
				}
				return;
			}
			invalid = false;
			distance = (int)old_distance;
			if (Entity is RoadVehicleEntity && From.Road != null && To.Road != null)
			{
				// Bought pieces are required only when not searching for a new route.
				road = RoadPathSearch.GetRoute(From, To, !search_for_new);
				return;
			}
			if (Entity is TrainEntity && From.Rail != null && To.Rail != null)
			{
				road = RoadPathSearch.GetRails(From, To, !search_for_new);
				return;
			}
			if (Entity is ShipEntity && From.Sea != null && To.Sea != null)
			{
				if (User is ShipUser user)
				{
					// Ship users pass a Hash16Bit entry picked by the ship ID; other users pass
					// the origin city id.
					sea = SeaPathSearch.GetRoute(From, To, Hash16Bit.Hash[user.ID % Hash16Bit.Hash.Length]);
					return;
				}
				else
				{
					sea = SeaPathSearch.GetRoute(From, To, From.City.City_id);
					return;
				}
			}
			// Every other case uses a sky route.
			sky = new SkyRoute(From, To, 1);
		}
	}
}
