/*
 * Draws an arrow as a chain of line segments between two cities for a planned or running route, or
 * from the mouse to a city or vehicle while one is being picked. GetPath picks the route shape the
 * vehicle kind needs (road, rail, sea or a sky arc) and works out a distance, flagging the arrow
 * invalid when the route gives no distance. CreateUsers turns that shape into PathArrowLineUser
 * segments, reusing old segment objects by index and destroying the leftovers. Update keeps the
 * arrow in step with the route's vehicle, rebuilds the mouse-following or road-editing cases each
 * frame and advances the animation time.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using PriraVio.Utility;
using System;

namespace IXVIRO.GameWorld
{
	public class PathArrow
	{
		public CityUser From { get; private set; }

		public CityUser To { get; private set; }

		public VehicleBaseUser User { get; private set; }

		public VehicleBaseEntity Entity { get; private set; }

		public bool Destroyed { get; private set; }

		public bool search_for_new = false;

		/// <summary>
		/// Invalid arrows are shown in the negative preset colour, whatever color holds.
		/// </summary>
		public Color Color
		{
			get
			{
				if (invalid)
				{
					return LabelPresets.Color_negative;
				}
				return color;
			}
		}

		public Color color = LabelPresets.Color_positive;

		/// <summary>
		/// Animation phase, kept in [0, 1) by Update.
		/// </summary>
		public float strength = 1f;

		public float time = 0f;

		private GrowArray<PathArrowLineUser> lines;

		public NewRouteSettings route;

		private SkyRoute sky;

		private RoadRoute road;

		private SeaRoute sea;

		private bool invalid;

		private float progress;

		/// <summary>
		/// Distance used for the arc height and animation speed. When the route gives no distance,
		/// GetPath falls back to the straight map distance, or the bought road length when there is
		/// one.
		/// </summary>
		private int distance;

		public int Count => lines.Count;

		public PathArrowLineUser this[int index] => lines[index];

		public PathArrow(CityUser from, CityUser to, NewRouteSettings route, GameScene scene, VehicleBaseUser user = null)
		{
			From = from;
			To = to;
			this.route = route;
			Entity = route.GetVehicleEntity();
			User = user;
			lines = new GrowArray<PathArrowLineUser>(8);
			GetPath(scene);
			CreateUsers(scene);
		}

		/// <summary>
		/// From and To stay null, so the arrow runs from the mouse to the vehicle. GetPath returns
		/// at once.
		/// </summary>
		public PathArrow(VehicleBaseUser user, GameScene scene)
		{
			User = user;
			lines = new GrowArray<PathArrowLineUser>(8);
			GetPath(scene);
			CreateUsers(scene);
		}

		/// <summary>
		/// From stays null, so the arrow runs from the mouse to the city.
		/// </summary>
		public PathArrow(CityUser to, GameScene scene)
		{
			To = to;
			lines = new GrowArray<PathArrowLineUser>(8);
			GetPath(scene);
			CreateUsers(scene);
		}

		public void ForceRecalculate(GameScene scene)
		{
			if (!Destroyed)
			{
				GetPath(scene);
				CreateUsers(scene);
			}
		}

		public void Update(float delta, GameScene scene, float progress = 1f)
		{
			if (Destroyed)
			{
				return;
			}
			if (route != null)
			{
				SetVehicle(route.GetVehicleEntity(), scene);
			}
			// Moves back half a frame time and wraps below zero, so time stays in [0, 1).
			time -= scene.UI.Frame_time / 2f;
			if (time < 0f)
			{
				time += 1f;
			}
			// While a road command is active, road and rail arrows are rebuilt every frame, since
			// the network may change under them.
			if (CommandsQueue.command_road && (Entity is TrainEntity || Entity is RoadVehicleEntity))
			{
				GetPath(scene);
				CreateUsers(scene);
			}
			else if (From == null)
			{
				CreateUsers(scene);
			}
			if (distance == 0)
			{
				progress = 0f;
			}
			else
			{
				progress = (progress + delta / (float)distance * 10f) % 1f;
			}
		}

		/// <summary>
		/// The route shape is recomputed only when the vehicle kind changes or a vehicle appears or
		/// disappears. The segments are rebuilt for any change of model.
		/// </summary>
		private void SetVehicle(VehicleBaseEntity vehicle, GameScene scene)
		{
			if (Entity != null || vehicle != null)
			{
				if (vehicle == Entity)
				{
					return;
				}
				VehicleBaseEntity entity = Entity;
				Entity = vehicle;
				if ((entity != null && Entity == null) || (entity == null && Entity != null) || entity.GetType() != Entity.GetType())
				{
					GetPath(scene);
				}
				CreateUsers(scene);
			}
		}

		private void GetPath(GameScene scene)
		{
			if (From == null)
			{
				return;
			}
			// The sky route is always built because CreateUsers draws it whenever no road or sea
			// path applies.
			sky = null;
			road = null;
			sea = null;
			sky = new SkyRoute(From, To, 3);
			double num = route.GetDistance(From, To);
			// A zero route distance or a destroyed vehicle marks the arrow invalid. The path
			// searches then take bought: true, and a road length found that way replaces the
			// straight distance.
			if (num == 0.0 || (User != null && User.Destroyed))
			{
				invalid = true;
				distance = (int)GameScene.GetDistance(From, To);
				if (Entity is RoadVehicleEntity && From.Road != null && To.Road != null)
				{
					road = RoadPathSearch.GetRoute(From, To, bought: true, 0);
					if (road.Distance > 0)
					{
						distance = road.Distance;
					}
				}
				else if (Entity is TrainEntity && From.Rail != null && To.Rail != null)
				{
					road = RoadPathSearch.GetRails(From, To, bought: true, 0);
					if (road.Distance > 0)
					{
						distance = road.Distance;
					}
				}
			}
			else
			{
				invalid = false;
				distance = (int)num;
				// search_for_new flips the bought argument of the road and rail searches.
				if (Entity is RoadVehicleEntity && From.Road != null && To.Road != null)
				{
					road = RoadPathSearch.GetRoute(From, To, !search_for_new, 0);
				}
				else if (Entity is TrainEntity && From.Rail != null && To.Rail != null)
				{
					road = RoadPathSearch.GetRails(From, To, !search_for_new, 0);
				}
				else if (Entity is ShipEntity && From.Sea != null && To.Sea != null)
				{
					if (User is ShipUser)
					{
						// A ship user passes a hashed value taken from its ID; otherwise the start
						// city's id is passed.
						sea = SeaPathSearch.GetRoute(From, To, Hash16Bit.Hash[((ShipUser)User).ID % Hash16Bit.Hash.Length]);
					}
					else
					{
						sea = SeaPathSearch.GetRoute(From, To, (int)From.City.City_id);
					}
				}
			}
		}

		private void CreateUsers(GameScene scene)
		{
			GrowArray<PathArrowLineUser> new_lines = new GrowArray<PathArrowLineUser>(8);
			float length = 0f;
			if (From == null && To != null)
			{
				Coordinates mouse = CreateNewRoadAction.GetMousePosition(scene).ToCoordinates();
				Coordinates target = To.Location.ToCoordinates();
				float mouse_height = 0f;
				float target_height = WorldMap.GetHeight(To.City.Height);
				AddLine(new_lines, length, mouse, target, mouse_height, target_height, scene);
				// Segment lengths add up as |dLatitude| + |dLongitude|, and this running total is
				// each new segment's start offset.
				length += (float)Math.Abs(mouse.Latitude - target.Latitude) + (float)Math.Abs(mouse.Longitude - target.Longitude);
			}
			else if (From == null && To == null)
			{
				Coordinates mouse = CreateNewRoadAction.GetMousePosition(scene).ToCoordinates();
				Coordinates vehicle = User.Location.ToCoordinates();
				float mouse_height = 0f;
				float vehicle_height = 0f;
				if (User is RoadVehicleUser)
				{
					vehicle_height = ((RoadVehicleUser)User).GetHeight();
				}
				else if (User is TrainUser)
				{
					vehicle_height = ((TrainUser)User).GetHeight();
				}
				else if (User is PlaneUser)
				{
					vehicle_height = ((PlaneUser)User).GetHeight();
				}
				else if (User is ShipUser)
				{
					vehicle_height = ((ShipUser)User).GetHeight();
				}
				AddLine(new_lines, length, mouse, vehicle, mouse_height, vehicle_height, scene);
				length += (float)Math.Abs(mouse.Latitude - vehicle.Latitude) + (float)Math.Abs(mouse.Longitude - vehicle.Longitude);
			}
			else
			{
				// Road and train entities with no usable road, and ships with no sea route, fall
				// through to the sky line below.
				if ((Entity is RoadVehicleEntity || Entity is TrainEntity) && road != null && road.Distance > 0)
				{
					RoadUser[] road_nodes = road.Road;
					for (int i = 0; i < road_nodes.Length - 1; i++)
					{
						Coordinates from = road_nodes[i].Location.ToCoordinates();
						Coordinates to = road_nodes[i + 1].Location.ToCoordinates();
						float height_from = WorldMap.GetHeight(road_nodes[i].Height);
						float height_to = WorldMap.GetHeight(road_nodes[i + 1].Height);
						AddLine(new_lines, length, from, to, height_from, height_to, scene);
						length += (float)Math.Abs(from.Latitude - to.Latitude) + (float)Math.Abs(from.Longitude - to.Longitude);
					}
				}
				else if (Entity is ShipEntity && sea != null && sea.Distance > 0)
				{
					SeaNodeUser[] nodes = sea.Nodes;
					// The sea route is walked from its start with GetLocation and MoveCurrent, one
					// node pair per loop.
					sea.Reset();
					for (int j = 0; j < nodes.Length - 1; j++)
					{
						Coordinates leg_from = sea.GetLocation().ToCoordinates();
						sea.MoveCurrent();
						Coordinates leg_to = sea.GetLocation().ToCoordinates();
						double leg_length = Math.Abs(leg_to.Longitude - leg_from.Longitude);
						// Takes the shorter way across the ±180 longitude seam. Example: from 170
						// to -170, |-340| > |20|, so leg_to becomes 190.
						if (leg_length > Math.Abs(leg_to.Longitude + 360.0 - leg_from.Longitude))
						{
							leg_to = new Coordinates(leg_to.Latitude, leg_to.Longitude + 360.0);
						}
						else if (leg_length > Math.Abs(leg_to.Longitude - 360.0 - leg_from.Longitude))
						{
							leg_to = new Coordinates(leg_to.Latitude, leg_to.Longitude - 360.0);
						}
						leg_length = (float)Math.Abs(leg_from.Latitude - leg_to.Latitude) + (float)Math.Abs(leg_from.Longitude - leg_to.Longitude);
						float height_from = WorldMap.GetHeight(nodes[j].Height);
						float height_to = WorldMap.GetHeight(nodes[j + 1].Height);
						// Long legs are split so they follow the surface. Example: a length of
						// 12.3 gives 12/5+1 = 3 pieces, with heights interpolated linearly.
						if (leg_length > 5.0)
						{
							int pieces = (int)leg_length / 5 + 1;
							double delta_longitude = leg_to.Longitude - leg_from.Longitude;
							double delta_latitude = leg_to.Latitude - leg_from.Latitude;
							for (int k = 0; k < pieces; k++)
							{
								Coordinates from = new Coordinates(leg_from.Latitude + delta_latitude * (double)k / (double)pieces, leg_from.Longitude + delta_longitude * (double)k / (double)pieces);
								Coordinates to = new Coordinates(leg_from.Latitude + delta_latitude * (double)(k + 1) / (double)pieces, leg_from.Longitude + delta_longitude * (double)(k + 1) / (double)pieces);
								float piece_height_from = height_from + (height_to - height_from) * (float)k / (float)pieces;
								float piece_height_to = height_from + (height_to - height_from) * (float)(k + 1) / (float)pieces;
								AddLine(new_lines, length, from, to, piece_height_from, piece_height_to, scene);
								length += (float)Math.Abs(from.Latitude - to.Latitude) + (float)Math.Abs(from.Longitude - to.Longitude);
							}
						}
						else
						{
							AddLine(new_lines, length, leg_from, leg_to, height_from, height_to, scene);
							length += (float)Math.Abs(leg_from.Latitude - leg_to.Latitude) + (float)Math.Abs(leg_from.Longitude - leg_to.Longitude);
						}
					}
				}
				else if (Entity is PlaneEntity)
				{
					// Planes use the plane's own height profile along the sky route. The branch
					// below also covers a null Entity.
					for (int l = 0; l < sky.Locations.Length - 1; l++)
					{
						Coordinates from = sky.Locations[l];
						Coordinates to = sky.Locations[l + 1];
						float height_from = PlaneUser.GetHeight((float)l / (float)(sky.Locations.Length - 1), From.City, To.City, distance);
						float height_to = PlaneUser.GetHeight((float)(l + 1) / (float)(sky.Locations.Length - 1), From.City, To.City, distance);
						AddLine(new_lines, length, from, to, height_from, height_to, scene);
						length += (float)Math.Abs(from.Latitude - to.Latitude) + (float)Math.Abs(from.Longitude - to.Longitude);
					}
				}
				else
				{
					for (int m = 0; m < sky.Locations.Length - 1; m++)
					{
						Coordinates from = sky.Locations[m];
						Coordinates to = sky.Locations[m + 1];
						float height_from = PathArrow.GetHeight((float)m / (float)(sky.Locations.Length - 1), From.City, To.City, distance);
						float height_to = PathArrow.GetHeight((float)(m + 1) / (float)(sky.Locations.Length - 1), From.City, To.City, distance);
						AddLine(new_lines, length, from, to, height_from, height_to, scene);
						length += (float)Math.Abs(from.Latitude - to.Latitude) + (float)Math.Abs(from.Longitude - to.Longitude);
					}
				}
			}
			// Old lines still holds the previous segments while AddLine reuses them. Slots taken
			// over were set to null, so only unused segments are destroyed here.
			GrowArray<PathArrowLineUser> old_lines = lines;
			lines = new_lines;
			for (int n = 0; n < old_lines.Count; n++)
			{
				old_lines[n]?.Destroy(scene);
			}
		}

		/// <summary>
		/// Reuses the old segment at the same index through Override and clears its slot so
		/// CreateUsers won't destroy it. Past the old count it makes a new segment.
		/// </summary>
		private void AddLine(GrowArray<PathArrowLineUser> items, float distance, Coordinates from, Coordinates to, float height_from, float height_to, GameScene scene)
		{
			PathArrowLineUser pathArrowLineUser;
			if (items.Count < lines.Count)
			{
				pathArrowLineUser = lines[items.Count];
				lines[items.Count] = null;
				pathArrowLineUser.Override(this, distance, items.Count, from, to, height_from, height_to, scene);
			}
			else
			{
				pathArrowLineUser = new PathArrowLineUser(this, distance, items.Count, from, to, height_from, height_to, scene);
			}
			items.Add(pathArrowLineUser);
		}

		/// <summary>
		/// The arc rises by sin(progress·3.14)·0.4·distance/100, with distance capped at 100, above
		/// the terrain height blended between the two cities. Example: at progress 0.5 and distance
		/// 250, the arc adds about 0.4.
		/// </summary>
		public static float GetHeight(float progress, City from, City to, int distance)
		{
			distance = Math.Min(distance, 100);
			return MathF.Sin(progress * 3.14f) * 0.4f * (float)distance / 100f + WorldMap.GetHeight(from.Height * (1f - progress) + to.Height * progress);
		}

		/// <summary>
		/// Sets Destroyed to mark. With false, the segments are cleared but Update and
		/// ForceRecalculate keep working.
		/// </summary>
		public void Destroy(GameScene scene, bool mark = true)
		{
			for (int i = 0; i < lines.Count; i++)
			{
				lines[i].Destroy(scene);
			}
			lines.Clear();
			Destroyed = mark;
		}
	}
}
