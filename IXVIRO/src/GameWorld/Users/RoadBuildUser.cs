/*
 * A node among the points placed while building roads. Each node keeps a two-way list of linked
 * nodes, lives in the chunk at its location and draws as a square marker. TryConnect and Disonnect
 * update both ends, SetLocation moves the node between chunks, and Draw gives unlinked nodes, the
 * action's last node and the hovered node their own colours.
 */
using System;
namespace IXVIRO.GameWorld.Users;

using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.UI;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using PriraVio.Utility;

public class RoadBuildUser : IUser, IStaticUser
{
	/// <summary>
	/// TryConnect and Disonnect keep these links symmetric and free of duplicates.
	/// </summary>
	public GrowArray<RoadBuildUser> connections;

	private bool destroyed;

	public RoadUser Node { get; private set; }

	public DVector Location { get; private set; }

	public float Height { get; private set; }
	public UserTypes Type => UserTypes.None;

	public int Type_id => 0;

	public bool Destroyed => destroyed;

	public RoadBuildUser(RoadUser node, DVector location, float height, GameScene scene)
	{
		Node = node;
		Location = location;
		Height = height;
		scene.Chunks.Get(Location).AddUser(this);
		connections = new GrowArray<RoadBuildUser>(8);
	}

	public void SetLocation(DVector location, float height, GameScene scene)
	{
		// Must leave the old chunk before Location changes, because the chunk is looked up by
		// Location.
		scene.Chunks.Get(Location).RemoveUser(this);
		Location = location;
		Height = height;
		scene.Chunks.Get(Location).AddUser(this);
	}

	/// <summary>
	/// Adds the link at most once. The first call mirrors it on the other node with first set to
	/// false, which stops the recursion.
	/// </summary>
	public void TryConnect(RoadBuildUser user, bool first = true)
	{
		for (int i = 0; i < connections.Count; i++)
		{
			if (connections[i] == user)
			{
				return;
			}
		}
		connections.Add(user);
		if (first)
		{
			user.TryConnect(this, first: false);
		}
	}

	/// <summary>
	/// Removes the first matching link and, on the first call only, the mirrored link on the other
	/// node.
	/// </summary>
	public void Disonnect(RoadBuildUser user, bool first = true)
	{
		for (int i = 0; i < connections.Count; i++)
		{
			if (connections[i] == user)
			{
				connections.RemoveAt(i);
				if (first)
				{
					user.Disonnect(this, first: false);
				}
				break;
			}
		}
	}

	public void Draw(int offset, ThreadDrawLayer layers, GameEngine engine)
	{
		Coordinates coordinates = new Coordinates((float)Location.Y, (float)Location.X + offset);
		float height = WorldMap.GetHeight(Height);
		Vector2 vector = new Vector2((float)coordinates.GetPositionX(), (float)coordinates.GetPositionYMercator());
		float num = 0.075f;
		Color color = Color.White;
		// Linked nodes use the stats colour and unlinked ones the negative colour; the action's
		// last node overrides either with positive.
		Color color2 = ((connections.Count > 0) ? LabelPresets.Color_stats : LabelPresets.Color_negative);
		if (layers.Scene.Action is CreateNewRoadAction createNewRoadAction)
		{
			if (createNewRoadAction.Last == this)
			{
				color2 = LabelPresets.Color_positive;
			}
			if (createNewRoadAction.Hover == this)
			{
				// A hovered node grows by a quarter and turns positive, or negative in remove
				// mode.
				num *= 1.25f;
				color = ((!createNewRoadAction.Remove_mode) ? LabelPresets.Color_positive : LabelPresets.Color_negative);
			}
		}
		MainData.Icon_ship_a.Upscale.Draw(layers.RoadRailNew(), new Vector3(vector.X - num, height, vector.Y + num), new Vector3(vector.X + num, height, vector.Y + num), new Vector3(vector.X - num, height, vector.Y - num), new Vector3(vector.X + num, height, vector.Y - num), color, 1f);
		// The inner marker, a dark square with a coloured one 0.04 above it at 0.6 size, is
		// skipped only for linked nodes that aren't the last node.
		if (color2 != LabelPresets.Color_stats)
		{
			num *= 0.6f;
			MainData.Icon_ship_a.Upscale.Draw(layers.RoadRailNew(), new Vector3(vector.X - num, height, vector.Y + num), new Vector3(vector.X + num, height, vector.Y + num), new Vector3(vector.X - num, height, vector.Y - num), new Vector3(vector.X + num, height, vector.Y - num), Color.Black * 0.5f, 1f);
			MainData.Icon_ship_a.Upscale.Draw(layers.RoadRailNew(), new Vector3(vector.X - num, height + 0.04f, vector.Y + num), new Vector3(vector.X + num, height + 0.04f, vector.Y + num), new Vector3(vector.X - num, height + 0.04f, vector.Y - num), new Vector3(vector.X + num, height + 0.04f, vector.Y - num), color2, 1f);
		}
	}

	public void Destroy(GameScene scene)
	{
		scene.Chunks.Get(Location).RemoveUser(this);
		// Only the flag is set; links held by other nodes are not removed here.
		destroyed = true;
	}

	public void Select(GameScene scene)
	{
	}
}
