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

		public float strength = 1f;

		public float time = 0f;

		private GrowArray<PathArrowLineUser> lines;

		public NewRouteSettings route;

		private SkyRoute sky;

		private RoadRoute road;

		private SeaRoute sea;

		private bool invalid;

		private float progress;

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

		public PathArrow(VehicleBaseUser user, GameScene scene)
		{
			User = user;
			lines = new GrowArray<PathArrowLineUser>(8);
			GetPath(scene);
			CreateUsers(scene);
		}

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
			// time goes down at half the frame rate and wraps into [0,1), which makes a repeating
			// animation phase.
			time -= scene.UI.Frame_time / 2f;
			if (time < 0f)
			{
				time += 1f;
			}
			// While a road command is active, train and road arrows re-run the path search each
			// frame so they follow network edits.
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
				// This advances a looping progress value, scaled by 1/distance so long arrows move
				// proportionally slower; a zero distance would divide by zero, so it is kept at 0
				// instead.
				progress = (progress + delta / (float)distance * 10f) % 1f;
			}
		}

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
				// A path search is only needed when the vehicle kind changes; a new model of the
				// same kind just rebuilds the lines.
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
			sky = null;
			road = null;
			sea = null;
			sky = new SkyRoute(From, To, 3);
			double num = route.GetDistance(From, To);
			// A zero route distance means the vehicle's network cannot reach the destination. The
			// arrow is then drawn in the negative color along the straight line or any road found,
			// even one that has holes.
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
				if (Entity is RoadVehicleEntity && From.Road != null && To.Road != null)
				{
					// While search_for_new is set, roads with holes are excluded.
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
						// The seed for the sea path comes from the ship ID, or from the city ID
						// when there is no ship, so the same arrow gets the same path each time.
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
			GrowArray<PathArrowLineUser> growArray = new GrowArray<PathArrowLineUser>(8);
			float num = 0f;
			if (From == null && To != null)
			{
				Coordinates coordinates = CreateNewRoadAction.GetMousePosition(scene).ToCoordinates();
				Coordinates coordinates2 = To.Location.ToCoordinates();
				float height = 0f;
				float height2 = WorldMap.GetHeight(To.City.Height);
				AddLine(growArray, num, coordinates, coordinates2, height, height2, scene);
				// The length is accumulated as the sum of latitude and longitude differences in
				// degrees; each line receives the total so far as its start offset.
				num += (float)Math.Abs((double)coordinates.Latitude - (double)coordinates2.Latitude) + (float)Math.Abs(coordinates.Longitude - coordinates2.Longitude);
			}
			else if (From == null && To == null)
			{
				Coordinates coordinates3 = CreateNewRoadAction.GetMousePosition(scene).ToCoordinates();
				Coordinates coordinates4 = User.Location.ToCoordinates();
				float height3 = 0f;
				float num2 = 0f;
				if (User is RoadVehicleUser)
				{
					num2 = ((RoadVehicleUser)User).GetHeight();
				}
				else if (User is TrainUser)
				{
					num2 = ((TrainUser)User).GetHeight();
				}
				else if (User is PlaneUser)
				{
					num2 = ((PlaneUser)User).GetHeight();
				}
				else if (User is ShipUser)
				{
					num2 = ((ShipUser)User).GetHeight();
				}
				AddLine(growArray, num, coordinates3, coordinates4, height3, num2, scene);
				num += (float)Math.Abs((double)coordinates3.Latitude - (double)coordinates4.Latitude) + (float)Math.Abs(coordinates3.Longitude - coordinates4.Longitude);
			}
			else
			{
				if ((Entity is RoadVehicleEntity || Entity is TrainEntity) && road != null && road.Distance > 0)
				{
					RoadUser[] road2 = road.Road;
					for (int i = 0; i < road2.Length - 1; i++)
					{
						Coordinates coordinates5 = road2[i].Location.ToCoordinates();
						Coordinates coordinates6 = road2[i + 1].Location.ToCoordinates();
						float height4 = WorldMap.GetHeight(road2[i].Height);
						float height5 = WorldMap.GetHeight(road2[i + 1].Height);
						AddLine(growArray, num, coordinates5, coordinates6, height4, height5, scene);
						num += (float)Math.Abs((double)coordinates5.Latitude - (double)coordinates6.Latitude) + (float)Math.Abs(coordinates5.Longitude - coordinates6.Longitude);
					}
				}
				else if (Entity is ShipEntity && sea != null && sea.Distance > 0)
				{
					SeaNodeUser[] nodes = sea.Nodes;
					sea.Reset();
					for (int j = 0; j < nodes.Length - 1; j++)
					{
						Coordinates coordinates7 = sea.GetLocation().ToCoordinates();
						sea.MoveCurrent();
						Coordinates coordinates8 = sea.GetLocation().ToCoordinates();
						double num3 = Math.Abs(coordinates8.Longitude - coordinates7.Longitude);
						// Longitude is shifted by 360 degrees when that shortens the step, so legs
						// that cross the date line do not draw across the whole map.
						if (num3 > Math.Abs(coordinates8.Longitude + 360.0 - coordinates7.Longitude))
						{
							coordinates8 = new Coordinates(coordinates8.Latitude, coordinates8.Longitude + 360.0);
						}
						else if (num3 > Math.Abs(coordinates8.Longitude - 360.0 - coordinates7.Longitude))
						{
							coordinates8 = new Coordinates(coordinates8.Latitude, coordinates8.Longitude - 360.0);
						}
						num3 = (float)Math.Abs((double)coordinates7.Latitude - (double)coordinates8.Latitude) + (float)Math.Abs(coordinates7.Longitude - coordinates8.Longitude);
						float height6 = WorldMap.GetHeight(nodes[j].Height);
						float height7 = WorldMap.GetHeight(nodes[j + 1].Height);
						// Legs longer than 5 degrees are split into pieces of at most 5 degrees
						// with interpolated heights, e.g. 12 degrees becomes 3 pieces.
						if (num3 > 5.0)
						{
							int num4 = (int)num3 / 5 + 1;
							double num5 = coordinates8.Longitude - coordinates7.Longitude;
							double num6 = coordinates8.Latitude - coordinates7.Latitude;
							for (int k = 0; k < num4; k++)
							{
								Coordinates from = new Coordinates(coordinates7.Latitude + num6 * (double)k / (double)num4, coordinates7.Longitude + num5 * (double)k / (double)num4);
								Coordinates to = new Coordinates(coordinates7.Latitude + num6 * (double)(k + 1) / (double)num4, coordinates7.Longitude + num5 * (double)(k + 1) / (double)num4);
								float height8 = height6 + (height7 - height6) * (float)k / (float)num4;
								float height9 = height6 + (height7 - height6) * (float)(k + 1) / (float)num4;
								AddLine(growArray, num, from, to, height8, height9, scene);
								num += (float)Math.Abs(from.Latitude - to.Latitude) + (float)Math.Abs(from.Longitude - to.Longitude);
							}
						}
						else
						{
							AddLine(growArray, num, coordinates7, coordinates8, height6, height7, scene);
							num += (float)Math.Abs((double)coordinates7.Latitude - (double)coordinates8.Latitude) + (float)Math.Abs(coordinates7.Longitude - coordinates8.Longitude);
						}
					}
				}
				else if (Entity is PlaneEntity)
				{
					for (int l = 0; l < sky.Locations.Length - 1; l++)
					{
						Coordinates from2 = sky.Locations[l];
						Coordinates to2 = sky.Locations[l + 1];
						float height10 = PlaneUser.GetHeight((float)l / (float)(sky.Locations.Length - 1), From.City, To.City, distance);
						float height11 = PlaneUser.GetHeight((float)(l + 1) / (float)(sky.Locations.Length - 1), From.City, To.City, distance);
						AddLine(growArray, num, from2, to2, height10, height11, scene);
						num += (float)Math.Abs((double)from2.Latitude - (double)to2.Latitude) + (float)Math.Abs(from2.Longitude - to2.Longitude);
					}
				}
				else
				{
					for (int m = 0; m < sky.Locations.Length - 1; m++)
					{
						Coordinates from3 = sky.Locations[m];
						Coordinates to3 = sky.Locations[m + 1];
						float height12 = PathArrow.GetHeight((float)m / (float)(sky.Locations.Length - 1), From.City, To.City, distance);
						float height13 = PathArrow.GetHeight((float)(m + 1) / (float)(sky.Locations.Length - 1), From.City, To.City, distance);
						AddLine(growArray, num, from3, to3, height12, height13, scene);
						num += (float)Math.Abs((double)from3.Latitude - (double)to3.Latitude) + (float)Math.Abs(from3.Longitude - to3.Longitude);
					}
				}
			}
			// Old lines are destroyed only after the swap; AddLine has already nulled out any line
			// it reused, so those are skipped here.
			GrowArray<PathArrowLineUser> growArray2 = lines;
			lines = growArray;
			for (int n = 0; n < growArray2.Count; n++)
			{
				growArray2[n]?.Destroy(scene);
			}
		}

		private void AddLine(GrowArray<PathArrowLineUser> items, float distance, Coordinates from, Coordinates to, float height_from, float height_to, GameScene scene)
		{
			PathArrowLineUser pathArrowLineUser;
			// The old line at the same index is reused in place, and its slot is cleared so
			// CreateUsers does not destroy it.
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

		public static float GetHeight(float progress, City from, City to, int distance)
		{
			// The arc height grows with distance only up to 100, then stays flat, and it rests on
			// heights blended linearly between the two cities.
			distance = Math.Min(distance, 100);
			return MathF.Sin(progress * 3.14f) * 0.4f * (float)distance / 100f + WorldMap.GetHeight(from.Height * (1f - progress) + to.Height * progress);
		}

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
