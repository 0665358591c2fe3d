/*
 * Places a city read from a definition on the map, with its name, location, country and sampled
 * ground height, and registers it with the map chunks. It is drawn and reacts to clicks only while
 * the world editor's "remove" action is active, where selecting it calls CancelRemove for it.
 */
using System;
namespace IXVIRO.GameWorld.Users;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using IXVIRO.UI;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using PriraVio.DefReader;
using PriraVio.Utility;

public class RemovedCityUser : IUser, IStaticUser
{
	public string Name { get; private set; }

	public DVector Location { get; private set; }

	public string Country { get; private set; }

	public float Height { get; private set; }

	public bool Destroyed => false;

	public UserTypes Type => UserTypes.None;

	public int Type_id => 0;

	public RemovedCityUser(DefValueArray definition, GameScene scene)
	{
		Name = definition.Name;
		// A missing location defaults to DVector.Zero, and the height is then sampled from the
		// world grid at that point.
		Location = definition.GetDVector("location", DVector.Zero);
		Height = GameScene.World_grid.GetHeight(Location);
		Country = definition.GetString("country", "");
		scene.Chunks.AddUser(this);
	}

	public void Draw(int offset, ThreadDrawLayer layers, GameEngine engine)
	{
		if (layers.Scene.Action is WorldEditAction action && action.Action == "remove")
		{
			CityWorldGraphics.Draw(this, offset, layers, engine);
		}
	}

	public void Select(GameScene scene)
	{
		if (scene.Action is WorldEditAction action && action.Action == "remove")
		{
			action.CancelRemove(this);
		}
	}

	public void Destroy(GameScene scene)
	{
		scene.Chunks.RemoveUser(this);
	}

	/// <summary>
	/// Hovering needs any WorldEditAction, not only the "remove" one.
	/// </summary>
	public bool Hover(GameScene scene)
	{
		if (scene.Selection.Hover != this)
		{
			return false;
		}
		return scene.Action is WorldEditAction;
	}
}
