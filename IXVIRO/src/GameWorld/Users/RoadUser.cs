/*
 * Each instance is one node of the road or rail network on the world map. A node can be tied to a
 * city, linked to neighbouring nodes and grouped with them into RoadLink chains. Nodes are created
 * from a build item or loaded from one of two save layouts, then registered in scene.Roads or
 * scene.Rails and in the chunk for their location, and wired to neighbours by nearest-location
 * lookups. GenerateData reads the wired connections to compute middle points and flood chain nodes
 * into a shared link, while Invalidate clears such a link again. Draw emits vertices into the road
 * and rail batches of the draw layers, or a debug view while world editing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using IXVIRO.UI;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace IXVIRO.GameWorld.Users
{
	public class RoadUser : IStaticUser
	{
		public const int Water_cost_inflate = 20;

		/// <summary>
		/// True for a road node, false for a rail node; it chooses the scene list, the neighbour
		/// lookup used on load and which draw batches receive vertices.
		/// </summary>
		public bool Road { get; private set; }

		public bool Rail => !Road;

		/// <summary>
		/// Set when the node has no city and GetCountry at its location returns 0; it multiplies
		/// GetValue by 20 and draws the bottom layer 1.5 times wider.
		/// </summary>
		public bool Bridge { get; private set; }

		/// <summary>
		/// Index of this node in scene.Roads or scene.Rails; a new node takes the list's Count just
		/// before it is appended, and loaded nodes receive it from the caller.
		/// </summary>
		public int ID
		{
			get;
			private set;
		}

		/// <summary>
		/// Company index looked up in scene.Session.Companies by CanRemove; it is saved, and read
		/// back only for game versions from 0.2.0.
		/// </summary>
		public ushort owner;

		/// <summary>
		/// Draw renders nothing for a node that is not bought, and neighbours that are not bought
		/// are skipped as connection endpoints.
		/// </summary>
		public bool bought;

		/// <summary>
		/// Texture coordinate at this node where the connections it draws begin; each connection
		/// advances it by GetUVDistance to the neighbour.
		/// </summary>
		public float uv;

		/// <summary>
		/// Vertical gap between the top layer and the bottom layer drawn beneath it.
		/// </summary>
		public static float Top_bottom_diff => 0.025f;

		/// <summary>
		/// Half-width of the drawn road or rail; the bottom layer and bridges scale from it.
		/// </summary>
		public static float Road_size => 0.04f;

		/// <summary>
		/// Chain grouping shared by nodes with one or two connections and no city; null means not
		/// yet generated or cleared by Invalidate.
		/// </summary>
		public RoadLink Link
		{
			get;
			private set;
		}

		public RoadConnection[] Connections
		{
			get;
			private set;
		}

		/// <summary>
		/// Y is passed as latitude and X as longitude whenever Coordinates are built in this class.
		/// </summary>
		public DVector Location
		{
			get;
			private set;
		}

		public City City
		{
			get;
			private set;
		}

		/// <summary>
		/// Taken from the city when the node is attached to one, otherwise from the world grid at
		/// the location.
		/// </summary>
		public float Height
		{
			get;
			private set;
		}

		/// <summary>
		/// Registers the node in the road or rail list, then snaps it to the closest CityUser if
		/// one is found, taking the city's location and height and telling the city about it;
		/// otherwise it keeps the build item's location and the terrain height. Chunk registration
		/// uses the final location, so a snapped node lives in the city's chunk. It starts with no
		/// connections.
		/// </summary>
		public RoadUser(BuildRoadItem item, GameScene scene, bool road)
		{
			Road = road;
			if (road)
			{
				ID = scene.Roads.Count;
				scene.Roads.Add(this);
			}
			else
			{
				ID = scene.Rails.Count;
				scene.Rails.Add(this);
			}
			CityUser closest = scene.Chunks.GetClosest<CityUser>(item.Location);
			if (closest != null)
			{
				City = closest.City;
				Location = closest.Location;
				Height = City.Height;
				if (road)
				{
					City.User.SetRoad(this);
				}
				else
				{
					City.User.SetRail(this);
				}
			}
			else
			{
				Location = item.Location;
				Height = GameScene.World_grid.GetHeight(Location);
			}
			scene.Chunks.Get(Location).AddStaticUser(this);
			Connections = new RoadConnection[0];
			Bridge = City == null && GameScene.World_grid.GetCountry(Location) == 0;
		}

		/// <summary>
		/// Loads a node from the layout read by the first SetData overload. A node saved with no
		/// connections is put in no chunk and gives up its city: the city is told it has no road or
		/// rail and City is cleared, which lets Bridge follow the terrain test alone.
		/// </summary>
		public RoadUser(ReadingStream stream, global::PriraVio.Utility.Version version, GameScene scene, int id, bool road)
		{
			Road = road;
			ID = id;
			SetData(stream, version, scene);
			// This is the saved count, so a node whose neighbours could not be resolved still
			// counts as connected here.
			if (Connections.Length != 0)
			{
				scene.Chunks.Get(Location).AddStaticUser(this);
			}
			else if (City != null)
			{
				if (Road)
				{
					City.User.SetRoad(null);
				}
				else
				{
					City.User.SetRail(null);
				}
				City = null;
			}
			Bridge = City == null && GameScene.World_grid.GetCountry(Location) == 0;
		}

		/// <summary>
		/// Loads a node from the layout written by GetData, with the header version deciding which
		/// fields are present; the handling after loading matches the other loading constructor.
		/// </summary>
		public RoadUser(SavingHeader header, ReadingStream stream, GameScene scene, int id, bool road)
		{
			Road = road;
			ID = id;
			SetData(header, stream, scene);
			if (Connections.Length != 0)
			{
				scene.Chunks.Get(Location).AddStaticUser(this);
			}
			else if (City != null)
			{
				if (Road)
				{
					City.User.SetRoad(null);
				}
				else
				{
					City.User.SetRail(null);
				}
				City = null;
			}
			Bridge = City == null && GameScene.World_grid.GetCountry(Location) == 0;
		}

		public void Select(GameScene scene)
		{
		}

		public bool HasConnection(RoadUser user)
		{
			for (int i = 0; i < Connections.Length; i++)
			{
				if (Connections[i].User == user)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A bridge costs 20 times the plain price from the shared defaults, so a road price of 50
		/// gives 1000.
		/// </summary>
		public long GetValue()
		{
			if (Bridge)
			{
				if (Road)
				{
					return MainData.Defaults.Road_price * 20L;
				}
				return MainData.Defaults.Rails_price * 20L;
			}
			if (Road)
			{
				return MainData.Defaults.Road_price;
			}
			return MainData.Defaults.Rails_price;
		}

		/// <summary>
		/// Editing view: tab 1 is the road tab and tab 2 the rail tab, and other tabs draw nothing.
		/// Nodes of the other kind are drawn in faded red; nodes of the current kind are violet for
		/// bridges or cyan otherwise, halved while the remove action is active.
		/// </summary>
		private void DrawDebug(WorldEditAction edit, int offset, ThreadDrawLayer layers, GameEngine engine)
		{
			if (edit.Tab != 1 && edit.Tab != 2)
			{
				return;
			}
			Color color = (Bridge ? Color.Violet : Color.Cyan);
			if (edit.Tab != (Road ? 1 : 2))
			{
				color = Color.Red * 0.25f;
			}
			else if (edit.Action == "remove")
			{
				color *= 0.5f;
			}
			GameSprite upscale = MainData.Icon_ship_a.Upscale;
			VectorRectangle rect = new VectorRectangle(0.05f);
			// The offset is added to the longitude before projection; own keeps these coordinates
			// for the wrap-around test below.
			Coordinates coordinates = new Coordinates((double)Location.Y, (double)Location.X + offset);
			Coordinates own = coordinates;
			rect.Offset((float)coordinates.GetPositionX(), (float)coordinates.GetPositionYMercator());
			upscale.DrawHeight(layers.Debug(), rect, color, WorldMap.GetHeight(Height));
			Vector2 center = new Vector2(rect.x1 + rect.Width / 2f, rect.y1 + rect.Height / 2f);
			// Each pair is drawn once: only the end whose X+Y is not below the neighbour's draws
			// the line. For own (10, 5) and neighbour (3, 4), 15 is not below 7, so this node
			// draws it and the neighbour skips it; equal sums draw from both ends.
			decimal key = Location.X + Location.Y;
			for (int i = 0; i < Connections.Length; i++)
			{
				if (key < Connections[i].Location.X + Connections[i].Location.Y)
				{
					continue;
				}
				coordinates = new Coordinates((double)Connections[i].Location.Y, (double)Connections[i].Location.X);
				// Picks whichever of X, X+360 and X-360 lies nearest own longitude, so a link
				// across the date line stays short. With own 179 and neighbour -179 the plain gap
				// is 358, but X+360 = 181 gives 2, so 181 is used.
				double longitude_distance = Math.Abs((double)Connections[i].Location.X - own.Longitude);
				if (longitude_distance > Math.Abs((double)Connections[i].Location.X + 360.0 - own.Longitude))
				{
					coordinates = new Coordinates((double)Connections[i].Location.Y, (double)Connections[i].Location.X + 360.0);
				}
				else if (longitude_distance > Math.Abs((double)Connections[i].Location.X - 360.0 - own.Longitude))
				{
					coordinates = new Coordinates((double)Connections[i].Location.Y, (double)Connections[i].Location.X - 360.0);
				}
				Vector2 neighbour_position = new Vector2((float)coordinates.GetPositionX(), (float)coordinates.GetPositionYMercator());
				// The normalised direction is turned 90 degrees and scaled to 0.015, the
				// half-width of the quad from this node to the neighbour at their own heights.
				Vector2 side = new Vector2(center.X - neighbour_position.X, center.Y - neighbour_position.Y);
				side.Normalize();
				side = new Vector2(0f - side.Y, side.X) * 0.015f;
				MainData.Icon_road_vehicle_a.Upscale.Draw(layers.Debug(), new Vector3(center.X - side.X, center.Y - side.Y, WorldMap.GetHeight(Height)), new Vector3(center.X + side.X, center.Y + side.Y, WorldMap.GetHeight(Height)), new Vector3(neighbour_position.X - side.X, neighbour_position.Y - side.Y, WorldMap.GetHeight(Connections[i].User.Height)), new Vector3(neighbour_position.X + side.X, neighbour_position.Y + side.Y, WorldMap.GetHeight(Connections[i].User.Height)), color * 0.5f, 1f);
			}
		}

		public bool Hover(GameScene scene)
		{
			return scene.Selection.Hover == this;
		}

		public void Draw(int offset, ThreadDrawLayer layers, GameEngine engine)
		{
			// While a world edit action is active only the debug view is drawn, whatever the
			// bought state.
			WorldEditAction worldEditAction = layers.Scene.Action as WorldEditAction;
			if (worldEditAction != null)
			{
				DrawDebug(worldEditAction, offset, layers, engine);
				return;
			}
			if (!bought || !layers.Road)
			{
				return;
			}
			Color color = (Road ? layers.Color_roads : layers.Color_rails);
			Coordinates coordinates = new Coordinates((float)Location.Y, (float)Location.X + offset);
			Coordinates own = coordinates;
			Vector2 center = new Vector2((float)coordinates.GetPositionX(), (float)coordinates.GetPositionYMercator());
			float height = WorldMap.GetHeight(Height);
			// In remove mode, nodes the player may not remove lose their top layer and keep only
			// the bottom one, passed down as the full flag.
			bool rounds = true;
			if (layers.Scene.Action is RemoveModeAction && !CanRemove(layers.Scene.Session.Player, layers.Scene))
			{
				rounds = false;
			}
			DrawBottomRound(center, height, color, rounds, layers);
			// High detail adds a round cap at each bought neighbour's first middle point, placed a
			// third of the way from this height to the neighbour's.
			if (HighDetail(layers))
			{
				for (int i = 0; i < Connections.Length; i++)
				{
					if (!Connections[i].User.bought)
					{
						continue;
					}
					coordinates = new Coordinates((float)Connections[i].Middle_a.Y, (float)Connections[i].Middle_a.X + offset);
					Vector2 middle_position = new Vector2((float)coordinates.GetPositionX(), (float)coordinates.GetPositionYMercator());
					float middle_height = (WorldMap.GetHeight(Connections[i].User.Height) - height) * 0.33f + height;
					DrawBottomRound(middle_position, middle_height, color, rounds, layers);
				}
			}
			// Same once-per-pair rule as the debug view, but each end's link distance is added to
			// its key, so both ends need a Link here.
			decimal key = Location.X + Location.Y + Link.Distance;
			for (int j = 0; j < Connections.Length; j++)
			{
				if (!Connections[j].User.bought || key < Connections[j].Location.X + Connections[j].Location.Y + Connections[j].User.Link.Distance)
				{
					continue;
				}
				float size = (Bridge || Connections[j].User.Bridge) ? (Road_size * 1.2f) : Road_size;
				coordinates = new Coordinates((double)Connections[j].Location.Y, (double)Connections[j].Location.X);
				double longitude_distance = Math.Abs((double)Connections[j].Location.X - own.Longitude);
				if (longitude_distance > Math.Abs((double)Connections[j].Location.X + 360.0 - own.Longitude))
				{
					coordinates = new Coordinates((double)Connections[j].Location.Y, (double)Connections[j].Location.X + 360.0);
				}
				else if (longitude_distance > Math.Abs((double)Connections[j].Location.X - 360.0 - own.Longitude))
				{
					coordinates = new Coordinates((double)Connections[j].Location.Y, (double)Connections[j].Location.X - 360.0);
				}
				Vector2 neighbour_position = new Vector2((float)coordinates.GetPositionX(), (float)coordinates.GetPositionYMercator());
				float neighbour_height = WorldMap.GetHeight(Connections[j].User.Height);
				// uv_end grows by five times the projected distance, so a connection 0.2 long
				// spans 1.0 of texture.
				float uv_end = uv + GetUVDistance(center, neighbour_position);
				// Low detail draws one straight segment; high detail splits it at the two middle
				// points into three, with height and uv interpolated at 0.33 and 0.66. From height
				// 0 to 0.3 the joints sit at 0.099 and 0.198.
				if (!HighDetail(layers))
				{
					DrawConnection(center, height, neighbour_position, neighbour_height, uv, uv_end, size, rounds, layers);
					continue;
				}
				Vector2 middle_a = GameScene.GetWorldPosition(Connections[j].Middle_a, offset);
				Vector2 middle_b = GameScene.GetWorldPosition(Connections[j].Middle_b, offset);
				DrawConnection(center, height, middle_a, (neighbour_height - height) * 0.33f + height, uv, (uv_end - uv) * 0.33f + uv, size, rounds, layers);
				DrawConnection(middle_a, (neighbour_height - height) * 0.33f + height, middle_b, (neighbour_height - height) * 0.66f + height, (uv_end - uv) * 0.33f + uv, (uv_end - uv) * 0.66f + uv, size, rounds, layers);
				DrawConnection(middle_b, (neighbour_height - height) * 0.66f + height, neighbour_position, neighbour_height, (uv_end - uv) * 0.66f + uv, uv_end, size, rounds, layers);
			}
		}

		/// <summary>
		/// Only this side is cleared; City.User is not told here.
		/// </summary>
		public void ClearCityLinks()
		{
			City = null;
		}

		public void OverrideCity(City city)
		{
			City = city;
		}

		/// <summary>
		/// company may remove the node when it equals the owner index or is the Owner of the owning
		/// company. Anyone else may only when that company is bankrupt and its Owner equals its own
		/// ID.
		/// </summary>
		public bool CanRemove(ushort company, GameScene scene)
		{
			Company company2 = scene.Session.Companies[owner];
			if (company != owner && company2.Owner != company)
			{
				if (company2.Bankrupt)
				{
					return company2.Owner == company2.ID;
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Moves the node between chunks if its location changed and, unless its link is already
		/// cleared, adds it to roads. A chain node also clears its link and floods along the chain:
		/// the loop rereads roads.Count, so nodes appended during the walk are processed in turn.
		/// Each neighbour's Link is nulled before it is added, so it matches the old link only
		/// once, and the walk stops where no neighbour holds that link.
		/// </summary>
		public void Invalidate(DVector location, GrowArray<RoadUser> roads, GameScene scene)
		{
			if (location != Location)
			{
				scene.Chunks.Get(Location).RemoveStaticUser(this);
				Location = location;
				scene.Chunks.Get(Location).AddStaticUser(this);
			}
			if (Link == null)
			{
				return;
			}
			roads.AddSingle(this);
			if (Connections.Length <= 2 && Connections.Length != 0 && City == null)
			{
				RoadLink link = Link;
				Link = null;
				int count = roads.Count;
				TryInvalidateLinks(link, roads);
				for (int i = count; i < roads.Count; i++)
				{
					roads[i].TryInvalidateLinks(link, roads);
				}
			}
		}

		/// <summary>
		/// Adds each neighbour still holding link to roads and clears its Link.
		/// </summary>
		private void TryInvalidateLinks(RoadLink link, GrowArray<RoadUser> roads)
		{
			for (int i = 0; i < Connections.Length; i++)
			{
				if (Connections[i].User.Link == link)
				{
					roads.AddSingle(Connections[i].User);
					Connections[i].User.Link = null;
				}
			}
		}

		private bool HighDetail(ThreadDrawLayer layers)
		{
			return layers.Road_high;
		}

		/// <summary>
		/// Emits one point vertex for a round joint, with map X and Y as the X and Z of the
		/// position and height as Y. The top vertex is skipped when full is false; the bottom one
		/// is lowered by Top_bottom_diff, uses the back colour, is 1.5 times wider for bridges and
		/// is emitted only when that colour is not fully transparent.
		/// </summary>
		private void DrawBottomRound(Vector2 offset, float height, Color color, bool full, ThreadDrawLayer layers)
		{
			Vector3 position = new Vector3(offset.X, height, offset.Y);
			if (Road)
			{
				if (full)
				{
					layers.Roads_top_round.Add(new VertexPositionColorTexture(position, color, new Vector2(Road_size)));
				}
				if (layers.Color_roads_back.A > 0)
				{
					position.Y -= Top_bottom_diff;
					layers.Roads_bottom_round.Add(new VertexPositionColorTexture(position, layers.Color_roads_back, new Vector2(Bridge ? (Road_size * 1.5f) : Road_size)));
				}
			}
			else
			{
				if (full)
				{
					layers.Rails_top_round.Add(new VertexPositionColorTexture(position, color, new Vector2(Road_size)));
				}
				if (layers.Color_rails_back.A > 0)
				{
					position.Y -= Top_bottom_diff;
					layers.Roads_bottom_round.Add(new VertexPositionColorTexture(position, layers.Color_rails_back, new Vector2(Bridge ? (Road_size * 1.5f) : Road_size)));
				}
			}
		}

		/// <summary>
		/// Fills the first four vertices as a square of half-width Road_size and submits them to
		/// the top layer with the colours they already hold. If the back colour for the kind is
		/// visible, the same array is reused for a square of half-width size lowered by
		/// Top_bottom_diff, optionally recoloured, for the bottom layer, so the array holds the
		/// bottom values afterwards.
		/// </summary>
		public static void RenderMiddle(Vector2 offset, float height, VertexPositionColorTexture[] vertices, ThreadDrawLayer layers, DrawTexture bottom, DrawTexture top, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer_bottom, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer_top, bool road, float size, bool colors = true)
		{
			vertices[0].Position = new Vector3(offset.X - Road_size, height, offset.Y - Road_size);
			vertices[1].Position = new Vector3(offset.X + Road_size, height, offset.Y - Road_size);
			vertices[2].Position = new Vector3(offset.X - Road_size, height, offset.Y + Road_size);
			vertices[3].Position = new Vector3(offset.X + Road_size, height, offset.Y + Road_size);
			layer_top.Add(top, vertices);
			Color color;
			if (road && layers.Color_roads_back.A > 0)
			{
				if (colors)
				{
					vertices[3].Color = (vertices[2].Color = (vertices[1].Color = (vertices[0].Color = (color = layers.Color_roads_back))));
				}
				vertices[0].Position = new Vector3(offset.X - size, height - Top_bottom_diff, offset.Y - size);
				vertices[1].Position = new Vector3(offset.X + size, height - Top_bottom_diff, offset.Y - size);
				vertices[2].Position = new Vector3(offset.X - size, height - Top_bottom_diff, offset.Y + size);
				vertices[3].Position = new Vector3(offset.X + size, height - Top_bottom_diff, offset.Y + size);
				layer_bottom.Add(bottom, vertices);
			}
			else if (!road && layers.Color_rails_back.A > 0)
			{
				if (colors)
				{
					vertices[3].Color = (vertices[2].Color = (vertices[1].Color = (vertices[0].Color = (color = layers.Color_rails_back))));
				}
				vertices[0].Position = new Vector3(offset.X - size, height - Top_bottom_diff, offset.Y - size);
				vertices[1].Position = new Vector3(offset.X + size, height - Top_bottom_diff, offset.Y - size);
				vertices[2].Position = new Vector3(offset.X - size, height - Top_bottom_diff, offset.Y + size);
				vertices[3].Position = new Vector3(offset.X + size, height - Top_bottom_diff, offset.Y + size);
				layer_bottom.Add(bottom, vertices);
			}
		}

		/// <summary>
		/// Encodes a whole segment in one vertex at its midpoint: the Vector4 holds a direction
		/// angle, a slope value and the start and end uv, and the size holds half-width and
		/// half-length.
		/// </summary>
		private void DrawConnection(Vector2 offset_a, float height_a, Vector2 offset_b, float height_b, float uv_a, float uv_b, float size, bool full, ThreadDrawLayer layers)
		{
			Vector2 middle = (offset_a - offset_b) / 2f + offset_b;
			float num = (height_a - height_b) / 2f + height_b;
			Vector3 position = new Vector3(middle.X, num, middle.Y);
			Vector2 direction = offset_a - offset_b;
			// Half the segment length, taken before normalising.
			float y = direction.Length() / 2f;
			direction.Normalize();
			// atan2/π lies in (-1, 1], so the angle lies in [-0.5, 1.5) and is wrapped into 0..1.
			// Direction (1,0) gives 0.5, (0,1) gives 0, (0,-1) gives 1 and (-1,0) gives -0.5,
			// wrapped to 0.5.
			float angle = 1f - ((float)Math.Atan2(direction.Y, direction.X) / (float)Math.PI + 0.5f);
			// Height difference scaled by 1.9 around 0.5; when the angle wraps, the value is
			// mirrored about 0.5, so opposite directions share an angle with reversed slope. A
			// rise of 0.1 gives 0.69, mirrored to 0.31.
			num = 0.5f + (height_b - height_a) * 1.9f;
			if (angle > 1f)
			{
				angle %= 1f;
				num = (num - 0.5f) * -1f + 0.5f;
			}
			else if (angle < 0f)
			{
				angle += 1f;
				num = (num - 0.5f) * -1f + 0.5f;
			}
			Vector4 value = new Vector4(angle, num, uv_a, uv_b);
			if (Road)
			{
				if (full)
				{
					layers.Roads_top.Add(new VertexPositionDataTexture(position, value, new Vector2(Road_size, y)));
				}
				if (layers.Color_roads_back.A > 0)
				{
					position.Y -= Top_bottom_diff;
					layers.Roads_bottom.Add(new VertexPositionDataTexture(position, value, new Vector2(Bridge ? (Road_size * 1.5f) : Road_size, y)));
				}
			}
			else
			{
				if (full)
				{
					layers.Rails_top.Add(new VertexPositionDataTexture(position, value, new Vector2(Road_size, y)));
				}
				if (layers.Color_rails_back.A > 0)
				{
					position.Y -= Top_bottom_diff;
					layers.Rails_bottom.Add(new VertexPositionDataTexture(position, value, new Vector2(Bridge ? (Road_size * 1.5f) : Road_size, y)));
				}
			}
		}

		/// <summary>
		/// Builds a quad from a to b with half-width Road_size across the segment: vertices 0 and 1
		/// at a, 2 and 3 at b, with u running 0 to 1 across and v from uv_a to uv_b along it. After
		/// the top quad, a bottom quad of half-width size, lowered by Top_bottom_diff and always in
		/// the back colour, is submitted unless that colour is fully transparent.
		/// </summary>
		public static void DrawConnection(Vector2 offset_a, float height_a, Vector2 offset_b, float height_b, float uv_a, float uv_b, VertexPositionColorTexture[] vertices, ThreadDrawLayer layers, DrawTexture bottom, DrawTexture top, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer_bottom, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer_top, bool road, float size, Color color_roads, bool colors = true)
		{
			Vector2 vector = Vector2.Normalize(offset_a - offset_b) * Road_size;
			vector = new Vector2(0f - vector.Y, vector.X);
			Color color;
			if (colors)
			{
				vertices[3].Color = (vertices[2].Color = (vertices[1].Color = (vertices[0].Color = (color = color_roads))));
			}
			vertices[0].Position = new Vector3(offset_a.X - vector.X, height_a, offset_a.Y - vector.Y);
			vertices[1].Position = new Vector3(offset_a.X + vector.X, height_a, offset_a.Y + vector.Y);
			vertices[2].Position = new Vector3(offset_b.X - vector.X, height_b, offset_b.Y - vector.Y);
			vertices[3].Position = new Vector3(offset_b.X + vector.X, height_b, offset_b.Y + vector.Y);
			vertices[0].TextureCoordinate = new Vector2(0f, uv_a);
			vertices[1].TextureCoordinate = new Vector2(1f, uv_a);
			vertices[2].TextureCoordinate = new Vector2(0f, uv_b);
			vertices[3].TextureCoordinate = new Vector2(1f, uv_b);
			layer_top.Add(top, vertices);
			if ((road && layers.Color_roads_back.A == 0) || (!road && layers.Color_rails_back.A == 0))
			{
				return;
			}
			vertices[3].Color = (vertices[2].Color = (vertices[1].Color = (vertices[0].Color = (color = (road ? layers.Color_roads_back : layers.Color_rails_back)))));
			// Rescales the perpendicular from length Road_size to length size.
			vector = vector / Road_size * size;
			vertices[0].Position = new Vector3(offset_a.X - vector.X, height_a - Top_bottom_diff, offset_a.Y - vector.Y);
			vertices[1].Position = new Vector3(offset_a.X + vector.X, height_a - Top_bottom_diff, offset_a.Y + vector.Y);
			vertices[2].Position = new Vector3(offset_b.X - vector.X, height_b - Top_bottom_diff, offset_b.Y - vector.Y);
			vertices[3].Position = new Vector3(offset_b.X + vector.X, height_b - Top_bottom_diff, offset_b.Y + vector.Y);
			layer_bottom.Add(bottom, vertices);
		}

		/// <summary>
		/// Projects both nodes without any map offset and measures between them.
		/// </summary>
		public static float GetUVDistance(RoadUser a, RoadUser b)
		{
			Coordinates coordinates = new Coordinates((float)a.Location.Y, (float)a.Location.X);
			Vector2 offset = new Vector2((float)coordinates.GetPositionX(), (float)coordinates.GetPositionYMercator());
			coordinates = new Coordinates((float)b.Location.Y, (float)b.Location.X);
			Vector2 offset2 = new Vector2((float)coordinates.GetPositionX(), (float)coordinates.GetPositionYMercator());
			return GetUVDistance(offset, offset2);
		}

		public static float GetUVDistance(Vector2 a, Vector2 b)
		{
			// Distance times 5; a projected distance of 0.3 gives 1.5.
			return Vector2.Distance(a, b) * 5f / 1f;
		}

		/// <summary>
		/// Computes each connection's middle points from four positions: a leading point on this
		/// side, this location, the neighbour's location and the neighbour's leading point toward
		/// this node. Only a node with exactly two connections looks past itself to its other
		/// neighbour; dead ends and junctions use their own location.
		/// </summary>
		public void GenerateConnectionMiddlePoints()
		{
			if (Connections.Length == 0)
			{
				return;
			}
			if (Connections.Length == 1)
			{
				Connections[0].GetMiddle(Location, Location, Connections[0].Location, Connections[0].User.GetLeadingPosition(this));
				return;
			}
			if (Connections.Length == 2)
			{
				Connections[0].GetMiddle(GetLeadingPosition(Connections[0].User), Location, Connections[0].Location, Connections[0].User.GetLeadingPosition(this));
				Connections[1].GetMiddle(GetLeadingPosition(Connections[1].User), Location, Connections[1].Location, Connections[1].User.GetLeadingPosition(this));
				return;
			}
			for (int i = 0; i < Connections.Length; i++)
			{
				Connections[i].GetMiddle(Location, Location, Connections[i].Location, Connections[i].User.GetLeadingPosition(this));
			}
		}

		/// <summary>
		/// For a node with two connections and no city, returns the location of the neighbour other
		/// than user; in every other case, its own location.
		/// </summary>
		private DVector GetLeadingPosition(RoadUser user)
		{
			if (Connections.Length == 2 && City == null)
			{
				if (Connections[0].User == user)
				{
					return Connections[1].Location;
				}
				return Connections[0].Location;
			}
			return Location;
		}

		/// <summary>
		/// Gives this node a link indexed by links.Count, unless an earlier flood already did. A
		/// chain node spreads the link over its chain and records the ends: two for an open chain,
		/// one if only one was found, and this node twice when none was reported, as in a closed
		/// ring where every step meets the link again. Junction and city nodes get a link of their
		/// own.
		/// </summary>
		public void GenerateData(GrowArray<RoadLink> links)
		{
			GenerateConnectionMiddlePoints();
			if (Link != null)
			{
				return;
			}
			Link = new RoadLink(links.Count);
			links.Add(Link);
			if (Connections.Length <= 2 && Connections.Length != 0 && City == null)
			{
				GrowArray<RoadUser> ends = new GrowArray<RoadUser>(2);
				ExpandLink(ends);
				if (ends.Count == 2)
				{
					Link.SetEnds(ends[0], ends[1]);
				}
				else if (ends.Count > 0)
				{
					Link.SetEnds(ends[0]);
				}
				else
				{
					Link.SetEnds(this, this);
				}
			}
			else
			{
				Link.SetEnds(this);
			}
		}

		/// <summary>
		/// Dead ends add themselves and continue. With two connections the non-short-circuit &amp;
		/// walks both sides, and if either side is blocked this node is an end. Example: J–A–B–C
		/// with J a junction and C a dead end, starting from B: J blocks A so A is added, C adds
		/// itself, and the ends are A and C.
		/// </summary>
		private void ExpandLink(GrowArray<RoadUser> ends)
		{
			if (Connections.Length == 1)
			{
				ends.Add(this);
				Connections[0].User.TryExpandLink(Link, ends);
			}
			else if (!(Connections[0].User.TryExpandLink(Link, ends) & Connections[1].User.TryExpandLink(Link, ends)))
			{
				ends.Add(this);
			}
		}

		/// <summary>
		/// A neighbour with a link, more than two connections or a city is not absorbed; it answers
		/// true only when it already holds this link, so meeting the chain again does not make an
		/// end.
		/// </summary>
		private bool TryExpandLink(RoadLink link, GrowArray<RoadUser> ends)
		{
			if (Link != null || Connections.Length > 2 || City != null)
			{
				return Link == link;
			}
			Link = link;
			ExpandLink(ends);
			return true;
		}

		/// <summary>
		/// Appends user on this side only, ignoring duplicates, by copying into an array one
		/// larger.
		/// </summary>
		public void AddNewConnection(RoadUser user)
		{
			if (Connections == null)
			{
				Connections = new RoadConnection[1]
				{
					new RoadConnection(this, user)
				};
				return;
			}
			for (int i = 0; i < Connections.Length; i++)
			{
				if (Connections[i].User == user)
				{
					return;
				}
			}
			RoadConnection[] array = new RoadConnection[Connections.Length + 1];
			Connections.CopyTo(array, 0);
			array[Connections.Length] = new RoadConnection(this, user);
			Connections = array;
		}

		/// <summary>
		/// Records the link on both nodes.
		/// </summary>
		private void AddConnection(RoadUser user)
		{
			TryAddConnection(user);
			user.TryAddConnection(this);
		}

		/// <summary>
		/// Fills the first empty slot of the preallocated array, stopping early if user is already
		/// present; when every slot holds another node, nothing is recorded.
		/// </summary>
		private void TryAddConnection(RoadUser user)
		{
			for (int i = 0; i < Connections.Length; i++)
			{
				if (Connections[i].User == user)
				{
					break;
				}
				if (Connections[i].User == null)
				{
					Connections[i] = new RoadConnection(this, user);
					break;
				}
			}
		}

		/// <summary>
		/// Returns default when user is not a neighbour.
		/// </summary>
		public RoadConnection GetConnection(RoadUser user)
		{
			for (int i = 0; i < Connections.Length; i++)
			{
				if (Connections[i].User == user)
				{
					return Connections[i];
				}
			}
			return default;
		}

		/// <summary>
		/// 0 when user is not a neighbour.
		/// </summary>
		public decimal GetConnectionDistance(RoadUser user)
		{
			for (int i = 0; i < Connections.Length; i++)
			{
				if (Connections[i].User == user)
				{
					return Connections[i].Distance;
				}
			}
			return 0m;
		}

		/// <summary>
		/// Writes location, height, bought, owner, the city id or ushort.MaxValue for none, the
		/// connection count and each neighbour's location; on load, neighbours are resolved again
		/// by nearest lookup.
		/// </summary>
		public void GetData(SavingStream stream)
		{
			stream += Location;
			stream += Height;
			stream += bought;
			stream += owner;
			stream += ((City == null) ? ushort.MaxValue : City.City_id);
			stream += Connections.Length;
			for (int i = 0; i < Connections.Length; i++)
			{
				stream += Connections[i].User.Location;
			}
		}

		/// <summary>
		/// Layout: location, height, a flag for whether the node sat in a city, then the connection
		/// count and neighbour locations. The city is found again as the closest CityUser, whose
		/// height replaces the saved one. bought and owner are not in this layout and keep their
		/// defaults.
		/// </summary>
		private void SetData(ReadingStream stream, global::PriraVio.Utility.Version version, GameScene scene)
		{
			Location = (DVector)stream;
			Height = (float)stream;
			if ((bool)stream)
			{
				CityUser closest = scene.Chunks.GetClosest<CityUser>(Location);
				if (closest != null)
				{
					City = closest.City;
					if (Road)
					{
						City.User.SetRoad(this);
					}
					else
					{
						City.User.SetRail(this);
					}
					Height = City.Height;
				}
			}
			// The array is sized to the saved count before neighbours are resolved, so
			// AddConnection fills its slots in order; a lookup that returns null leaves a slot
			// empty.
			Connections = new RoadConnection[(int)stream];
			if (Road)
			{
				for (int i = 0; i < Connections.Length; i++)
				{
					RoadUser closestRoad = scene.Chunks.GetClosestRoad((DVector)stream);
					if (closestRoad != null)
					{
						AddConnection(closestRoad);
					}
				}
				return;
			}
			for (int j = 0; j < Connections.Length; j++)
			{
				RoadUser closestRail = scene.Chunks.GetClosestRail((DVector)stream);
				if (closestRail != null)
				{
					AddConnection(closestRail);
				}
			}
		}

		/// <summary>
		/// Layout written by GetData; saves up to 0.1.14 carry one extra byte after the height,
		/// which is skipped, and owner is present only from 0.2.0.
		/// </summary>
		private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			Location = (DVector)stream;
			Height = (float)stream;
			if (header.Version_game <= new global::PriraVio.Utility.Version(0, 1, 14))
			{
				_ = (byte)stream;
			}
			bought = (bool)stream;
			if (header.Version_game >= new global::PriraVio.Utility.Version(0, 2, 0))
			{
				owner = (ushort)stream;
			}
			ushort num = (ushort)stream;
			// ushort.MaxValue marks no city; other values index scene.Cities directly.
			if (num < ushort.MaxValue)
			{
				City = scene.Cities[num];
				if (Road)
				{
					City.User.SetRoad(this);
				}
				else
				{
					City.User.SetRail(this);
				}
			}
			Connections = new RoadConnection[(int)stream];
			if (Road)
			{
				for (int i = 0; i < Connections.Length; i++)
				{
					RoadUser closestRoad = scene.Chunks.GetClosestRoad((DVector)stream);
					if (closestRoad != null)
					{
						AddConnection(closestRoad);
					}
				}
				return;
			}
			for (int j = 0; j < Connections.Length; j++)
			{
				RoadUser closestRail = scene.Chunks.GetClosestRail((DVector)stream);
				if (closestRail != null)
				{
					AddConnection(closestRail);
				}
			}
		}
	}
}
