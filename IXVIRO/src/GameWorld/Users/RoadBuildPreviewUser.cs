/*
 * Shows one segment of a planned road or rail line between two points. The constructor wraps both
 * longitudes into [-180, 180), registers the segment in the chunk at its midpoint and records
 * whether each end lies on water. Draw renders rounded ends and a connecting strip through
 * RoadUser, colouring them by height difference, water, and the current action's hover and remove
 * state. Line_id groups segments so that a whole line can be highlighted together.
 */
using System;
namespace IXVIRO.GameWorld.Users;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using IXVIRO.UI;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using PriraVio.Utility;

public class RoadBuildPreviewUser : IUser, IStaticUser
{
	/// <summary>
	/// Midpoint of the segment, fixed at construction. It picks the chunk the preview lives in, so
	/// Destroy finds the same chunk.
	/// </summary>
	private DVector location;
	public int Line_id { get; private set; }

	public DVector From { get; private set; }

	public bool From_water { get; private set; }

	public DVector To { get; private set; }

	public bool To_water { get; private set; }
	public UserTypes Type => UserTypes.None;

	public int Type_id => 0;

	public DVector Location => location;

	public bool Destroyed => false;

	public RoadBuildPreviewUser(DVector from, DVector to, GameScene scene, int line_id)
	{
		// Wraps a longitude into [-180, 180): 190 becomes (190 + 540) % 360 - 180 = -170, and -190
		// becomes 170.
		from.X = (from.X + new decimal(180) + new decimal(360)) % new decimal(360) - new decimal(180);
		to.X = (to.X + new decimal(180) + new decimal(360)) % new decimal(360) - new decimal(180);
		Line_id = line_id;
		From = from;
		To = to;
		location = GetMiddle();
		// A country of 0 at a point is treated as water, which widens that end and colours it
		// blue.
		From_water = GameScene.World_grid.GetCountry(from) == 0;
		To_water = GameScene.World_grid.GetCountry(to) == 0;
		scene.Chunks.Get(Location).AddUser(this);
	}

	private DVector GetMiddle()
	{
		// Midpoint of From and the Looped form of To, wrapped again because the average can leave
		// the range.
		DVector dVector = CreateNewRoadAction.Looped(From, To);
		dVector = (From - dVector) / new decimal(2) + dVector;
		dVector.X = (dVector.X + new decimal(180) + new decimal(360)) % new decimal(360) - new decimal(180);
		return dVector;
	}

	public void Draw(int offset, ThreadDrawLayer layers, GameEngine engine)
	{
		Coordinates coordinates = new Coordinates((float)From.Y, (float)From.X + offset);
		// Of From.X, From.X+360 and From.X-360, the one nearest the midpoint is drawn, so a
		// segment across the antimeridian isn't stretched over the map. From.X 179 with a midpoint
		// of -179.5 is drawn at -181.
		decimal num = Math.Abs(From.X - Location.X);
		if (num > Math.Abs(From.X + new decimal(360) - Location.X))
		{
			coordinates = new Coordinates((float)From.Y, (float)From.X + offset + 360f);
		}
		else if (num > Math.Abs(From.X - new decimal(360) - Location.X))
		{
			coordinates = new Coordinates((float)From.Y, (float)From.X + offset - 360f);
		}
		Vector2 vector = new Vector2((float)coordinates.GetPositionX(), (float)coordinates.GetPositionYMercator());
		float height = WorldMap.GetHeight(GameScene.World_grid.GetHeight(From));
		coordinates = new Coordinates((float)To.Y, (float)To.X + offset);
		num = Math.Abs(To.X - Location.X);
		if (num > Math.Abs(To.X + new decimal(360) - Location.X))
		{
			coordinates = new Coordinates((float)To.Y, (float)To.X + offset + 360f);
		}
		else if (num > Math.Abs(To.X - new decimal(360) - Location.X))
		{
			coordinates = new Coordinates((float)To.Y, (float)To.X + offset - 360f);
		}
		Vector2 vector2 = new Vector2((float)coordinates.GetPositionX(), (float)coordinates.GetPositionYMercator());
		float height2 = WorldMap.GetHeight(GameScene.World_grid.GetHeight(To));
		DrawTexture drawTexture = MainData.Texture_road_bottom_round.GetDrawTexture(layers.Scene.Engine);
		DrawTexture drawTexture2 = MainData.Texture_rbuild_top_round.GetDrawTexture(layers.Scene.Engine);
		DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> roadsB = layers.RoadsBottomRound();
		DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> roadsBTop = layers.RBuildTopRound();
		VertexPositionColorTexture[] array = new VertexPositionColorTexture[4];
		// The bigger the height difference between the ends, the closer the colour gets to the
		// negative colour; it reaches it fully at a difference of 0.2.
		Color color = Color.Lerp(Color.White, LabelPresets.Color_negative, Math.Abs(height - height2) * 5f);
		// Vertices 0 and 1 belong to the From end, and 2 and 3 to the To end; water ends are blue.
		array[0].Color = (array[1].Color = (From_water ? Color.RoyalBlue : color));
		array[2].Color = (array[3].Color = (To_water ? Color.RoyalBlue : color));
		bool road = true;
		// When the road action hovers a line rather than a node, each segment of that line takes
		// the action's road or rail choice. Outside remove mode only the hovered segment turns
		// positive; in remove mode the whole line turns negative.
		if (layers.Scene.Action is CreateNewRoadAction { Hover: null, Hover_line: var hover_line } createNewRoadAction && hover_line != null && createNewRoadAction.Hover_line.Line_id == Line_id)
		{
			road = createNewRoadAction.Road;
			if (!createNewRoadAction.Remove_mode && createNewRoadAction.Hover_line == this)
			{
				array[0].Color = (array[1].Color = (array[2].Color = (array[3].Color = LabelPresets.Color_positive)));
			}
			else if (createNewRoadAction.Remove_mode)
			{
				array[0].Color = (array[1].Color = (array[2].Color = (array[3].Color = LabelPresets.Color_negative)));
			}
		}
		else if (layers.Scene.Action is RemoveModeAction && Line_id == 1)
		{
			array[0].Color = (array[1].Color = (array[2].Color = (array[3].Color = LabelPresets.Color_negative)));
		}
		array[0].TextureCoordinate = new Vector2(0f, 0f);
		array[1].TextureCoordinate = new Vector2(1f, 0f);
		array[2].TextureCoordinate = new Vector2(0f, 1f);
		array[3].TextureCoordinate = new Vector2(1f, 1f);
		// Rounded end caps at both points, 1.5 times wider on water.
		RoadUser.RenderMiddle(vector, height, array, layers, drawTexture, drawTexture2, roadsB, roadsBTop, road, From_water ? (RoadUser.Road_size * 1.5f) : RoadUser.Road_size, colors: false);
		RoadUser.RenderMiddle(vector2, height2, array, layers, drawTexture, drawTexture2, roadsB, roadsBTop, road, To_water ? (RoadUser.Road_size * 1.5f) : RoadUser.Road_size, colors: false);
		drawTexture = MainData.Texture_road_bottom.GetDrawTexture(layers.Scene.Engine);
		drawTexture2 = MainData.Texture_rbuild_top.GetDrawTexture(layers.Scene.Engine);
		roadsB = layers.RoadsBottom();
		roadsBTop = layers.RBuildTop();
		float road_multip = 1f;
		// The strip between the ends is 1.2 times wider if either end is on water, and uses the
		// layer's road or rail colour.
		RoadUser.DrawConnection(vector, height, vector2, height2, 0f, road_multip, array, layers, drawTexture, drawTexture2, roadsB, roadsBTop, road, (From_water || To_water) ? (RoadUser.Road_size * 1.2f) : RoadUser.Road_size, road ? layers.Color_roads : layers.Color_rails, colors: false);
	}

	public void Destroy(GameScene scene)
	{
		scene.Chunks.Get(Location).RemoveUser(this);
	}

	public void Select(GameScene scene)
	{
	}

	/// <summary>
	/// Only the id changes; the chunk depends on location, so the segment needs no re-registration.
	/// </summary>
	public void SetLineID(int line_id)
	{
		Line_id = line_id;
	}
}
