/*
 * Represents one aircraft on the world map. It registers itself in the session's plane list and
 * the map chunks, flies a SkyRoute between the route's current and destination cities, and draws
 * itself as a 3D model, a sprite or a two-part icon. SetDirection places the point stored in
 * direction behind the plane, and Move drags that point along; Draw takes the plane's heading from
 * its position minus that point. GetIndirect fills the path cache, and the save and upgrade
 * methods write and read it back in the same order. route must be built, by GetNextRoute or by
 * loading, before GetLocation is called.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.Commands;
using IXVIRO.UI.Floating;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using PriraVio.Utility;

namespace IXVIRO.GameWorld.Users;

public class PlaneUser : VehicleBaseUser
{
	/// <summary>
	/// Cache of path searches, one entry per destination asked for in GetIndirect. Entries whose
	/// Path is null stay until ClearCityDataOnlyInvalid drops them.
	/// </summary>
	private GrowArray<CityPath> paths;

	/// <summary>
	/// Flight geometry for the current leg. GetNextRoute and loading rebuild it, and it is null
	/// until then, which SetDirection and CurrentRouteDistance check for.
	/// </summary>
	private SkyRoute route;

	/// <summary>
	/// Not a heading but a world point kept behind the plane, at most 0.03 away once Move has run.
	/// Draw turns the position minus this point into the facing vector.
	/// </summary>
	private Vector2 direction;

	public PlaneEntity Entity => (PlaneEntity)entity;

	public override UserTypes Type => UserTypes.Plane;

	public override int Type_id => ID;

	/// <summary>
	/// Destroy sets ID to -1, so this also stops a plane from being removed twice.
	/// </summary>
	public override bool Destroyed => ID == -1;

	public PlaneUser(ushort company, BuyVehicleSettings settings)
		: base(company, settings)
	{
		paths = new GrowArray<CityPath>(8);
		// The plane list returns the slot index, which becomes ID. GetData saves it so that
		// loading can put the plane back in the same slot.
		ID = settings.Scene.Session.Planes.Add(this);
		settings.Scene.Chunks.AddUser(this);
		direction = new Vector2(1f, 0f);
	}

	public PlaneUser(SavingHeader header, JALVOTRO.Utility.ReadingStream stream, GameScene scene)
	{
		// Both fields are set before SetData because SetData adds loaded paths and then calls
		// SetDirection, which overwrites direction.
		direction = new Vector2(1f, 0f);
		paths = new GrowArray<CityPath>(8);
		SetData(header, stream, scene);
		GetCompany(scene).AddPlane(this);
		scene.Chunks.AddUser(this);
	}

	public override void Draw(int offset, ThreadDrawLayer layers, GameEngine engine)
	{
		DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> collection = layers.VehicleIcons();
		Company company = GetCompany(layers.Scene);
		Coordinates coordinates = new Coordinates((float)Location.Y, (float)Location.X + offset);
		float height = GetHeight();
		Vector2 vector = new Vector2((float)coordinates.GetPositionX(), (float)coordinates.GetPositionYMercator());
		// Base icon size. Hovering enlarges it by a quarter (0.02 to 0.025), then it is multiplied
		// by the shared vehicle scale, and it also sizes the model and the fallback icon.
		float num = 0.02f;
		if (Hover(layers.Scene))
		{
			num *= 1.25f;
		}
		if (num < 0.015f)
		{
			num = 0.02f;
		}
		num *= VehicleBaseUser.scale;
		VectorRectangle vectorRectangle = new VectorRectangle(num * 4f);
		float fade = GetFade();
		float vehicleFade = layers.GetVehicleFade(Company);
		// A nearly invisible company layer skips everything below, so such planes register no hit
		// box and play no sounds this frame.
		if (vehicleFade <= 0.01f)
		{
			return;
		}
		Color color = company.Color_main;
		Color color2 = company.Color_secondary;
		// Facing vector from the trailing point to the plane. For a plane at (1,1) with the
		// trailing point at (0.97,1), this gives (1,0).
		Vector2 value = Vector2.Normalize(vector - VehicleBaseUser.Looped(vector, direction));
		// Map views above 1 replace the company colours: the player's planes take GetCustomColor
		// for both tints, and all others are gray.
		if (layers.Scene.Map.view > 1)
		{
			if (layers.Scene.Session.Player == Company)
			{
				color = (color2 = GetCustomColor(layers.Scene.Map.view));
			}
			else
			{
				color = (color2 = Color.Gray);
			}
		}
		// At close zoom, two faint quads are drawn in the secondary colour: a 0.02-wide strip from
		// the ground up to the plane's height, and a 0.1-wide, 0.05-high base at ground level.
		if (layers.Zoom < 40f)
		{
			MainData.Icon_road_vehicle_a.Upscale.Draw(collection, new Vector3(vector.X - 0.01f, height, vector.Y), new Vector3(vector.X + 0.01f, height, vector.Y), new Vector3(vector.X - 0.01f, 0f, vector.Y), new Vector3(vector.X + 0.01f, 0f, vector.Y), color2 * 0.25f * fade * vehicleFade, 1f);
			MainData.Icon_road_vehicle_a.Upscale.Draw(collection, new Vector3(vector.X - 0.05f, 0.05f, vector.Y), new Vector3(vector.X + 0.05f, 0.05f, vector.Y), new Vector3(vector.X - 0.05f, 0f, vector.Y), new Vector3(vector.X + 0.05f, 0f, vector.Y), color2 * 0.25f * fade * vehicleFade, 1f);
		}
		VehicleGraphicsEntity graphics = entity.Graphics.Entity;
		if (graphics != null)
		{
			// Selected planes are drawn into a separate sprite layer.
			DrawSpriteCollection<VertexPosition2Color2Texture, DrawTexture> spriteCollection = (layers.Scene.Selection.IsSelected(this) ? layers.PlanesSelect() : layers.Planes());
			VehicleGraphicsSprite sprite = graphics.GetSprite(value, out var scale, layers.Vehicles_resolution);
			// Resolution 3 and up uses an instanced 3D model; lower levels draw the sprite picked
			// for the facing.
			if (layers.Vehicles_resolution >= 3)
			{
				InstanceModel model = new InstanceModel(graphics.Model.Entity);
				model.offset = new Vector3(vector.X, height, vector.Y);
				model.SetAlbedo(Color.White * Math.Min(fade * 2f, 1f) * vehicleFade);
				// angle is the heading in half-turns (-1 to 1), so the yaw is 1.57 - angle*3.14.
				// Facing (1,0) gives yaw 1.57, and facing (0,1) gives angle 0.5 and yaw 0.
				float angle = (float)(Math.Atan2(value.Y, value.X) / Math.PI);
				model.rotation = Quaternion.CreateFromYawPitchRoll(1.57f - angle * 3.14f, 0f, 0f);
				// Size runs from half at fade 0 to full at fade 1, as in the sprite branch;
				// opacity is already full from fade 0.5.
				model.scale = Vector3.One * num * 0.7f * (0.5f + fade * 0.5f);
				model.AddParameter(new InstanceParameter("tint_a", color.ToVector3()));
				model.AddParameter(new InstanceParameter("tint_b", color2.ToVector3()));
				// The scene shares this model list, so additions are made under its lock.
				lock (layers.Scene.pbr.Models)
				{
					layers.Scene.pbr.Models.Add(model);
				}
			}
			else
			{
				sprite.DrawCenter(spriteCollection, vector, color, color2, Math.Min(fade * 2f, 1f) * vehicleFade, num * 0.15f * (0.5f + fade * 0.5f) * scale, height);
			}
			// fade is reused here as the sprite-to-world factor, the same size DrawCenter got, so
			// the hit box matches the drawn sprite; the box uses the sprite even when the model
			// was drawn.
			fade *= num * 0.15f * (0.5f + fade * 0.5f) * scale;
			// Sprite size times that factor, plus 0.05 of padding on each axis.
			vectorRectangle = new VectorRectangle((float)sprite.Main.Width * fade + 0.05f, (float)sprite.Main.Height * fade + 0.05f);
			vectorRectangle.Offset((float)sprite.Main.Offset.X * fade, (float)sprite.Main.Offset.Y * fade);
		}
		else
		{
			VectorRectangle destination = new VectorRectangle(num * 4f);
			destination.Offset(vector.X, vector.Y);
			// Without vehicle graphics, two icons are stacked: the secondary-coloured one at the
			// plane's height and the main-coloured one num*0.5 above it.
			MainData.Icon_plane_a.Upscale.Draw(collection, destination, color2 * Math.Min(fade * 2f, 1f) * vehicleFade, height, 1f);
			MainData.Icon_plane_b.Upscale.Draw(collection, destination, color * Math.Min(fade * 2f, 1f) * vehicleFade, height + num * 0.5f, 1f);
		}
		// Hit boxes are registered only at close zoom and for planes at least half visible.
		if (layers.Zoom < 40f && vehicleFade >= 0.5f)
		{
			// The raised 3D position is projected to the screen and back onto the 2D world plane,
			// so the box sits where the plane appears; the box is then grown by zoom*0.001.
			Vector2 vector2 = layers.Camera.ToScreen2D(new Vector3(vector.X, height, vector.Y));
			vector2 = layers.Camera.ToWorld2D(vector2);
			vectorRectangle.Offset(vector2.X, vector2.Y);
			layers.Collisions.GetNext().Set(this, vectorRectangle.Expand(layers.Zoom * 0.001f), 0);
		}
		PlaySounds(vector, layers, engine);
	}

	private void SetDirection()
	{
		if (route == null)
		{
			return;
		}
		// A route point 0.001 of progress ahead gives the travel direction. The trailing point is
		// then set one unit from the current position, on the side away from that point.
		direction = GameScene.GetWorldPosition(route.GetLocation((double)Route.Progress + 0.001));
		Vector2 worldPosition = GameScene.GetWorldPosition(Location);
		direction = VehicleBaseUser.Looped(worldPosition, direction);
		direction = worldPosition - direction;
		direction.Normalize();
		direction += worldPosition;
	}

	public float GetHeight()
	{
		// While loading at a city, the plane sits at that city's ground height, without the flight
		// arc.
		if (Route.Loading)
		{
			return WorldMap.GetHeight(Route.Current.City.Height);
		}
		return GetHeight((float)Route.Progress, Route.Current.City, Route.Destination.City, Route.Distance);
	}

	/// <summary>
	/// Height is a sine arc over the whole flight (peak 0.4 at mid-route) on top of the ground
	/// height blended between the cities. A climb term is added: it grows with distance from the
	/// nearer end and reaches the full 0.4 once that is 100 or more. For example, distance 400 at
	/// progress 0.1 gives a distance of 40 from the nearer end, so the climb term is
	/// sin(0.4*1.57)*0.4, about 0.24.
	/// </summary>
	public static float GetHeight(float progress, City from, City to, int distance)
	{
		float height = MathF.Sin(progress * 3.14f) * 0.4f + WorldMap.GetHeight(from.Height * (1f - progress) + to.Height * progress);
		float from_nearer_end = Math.Min(distance * progress, distance - distance * progress);
		return height + MathF.Sin(Math.Clamp(from_nearer_end * 0.01f, 0f, 1f) * 1.57f) * 0.4f;
	}

	public override void Select(GameScene scene)
	{
		// The first click opens the vehicle panel. Clicking a plane that is already selected plays
		// a sound and sets it as the scene's tracked object.
		if (!scene.Selection.IsSelected(this))
		{
			scene.Selection.AddUI(new BaseVehicleUI(this, scene));
			return;
		}
		MainData.Sound_track.Play(1f);
		scene.tracking = this;
	}

	public void Sell(GameScene scene)
	{
		// Selling is queued as a session command instead of removing the plane here.
		scene.Session.Commands.Add(new CommandSell(base.Company, ID, UserTypes.Plane, null));
	}

	public override void Destroy(GameScene scene)
	{
		if (!Destroyed)
		{
			base.Destroy(scene);
			// Frees the plane's slot; then ID = -1 marks it Destroyed, so later calls do nothing.
			scene.Session.Planes.RemoveAt(ID);
			ID = -1;
		}
	}

	public override void ClearCityData()
	{
		paths.Clear();
	}

	public override void ClearCityDataOnlyInvalid()
	{
		// Walks backwards so that RemoveAt never shifts an unvisited entry into the current index.
		for (int num = paths.Count - 1; num >= 0; num--)
		{
			if (paths[num].Path == null)
			{
				paths.RemoveAt(num);
			}
		}
	}

	public override CityPath GetIndirect(City destination, int best_path, GameScene scene, int limit = -1)
	{
		// Cached answers are matched by destination alone, whatever best_path and limit are on
		// this call.
		for (int i = 0; i < paths.Count; i++)
		{
			CityPath result = paths[i];
			if (result.Destination == destination)
			{
				return paths[i];
			}
		}
		// When no search is allowed, a default CityPath is returned and nothing is cached.
		if (!Can_search)
		{
			return default(CityPath);
		}
		searches++;
		// The search starts from the current city. Its result is cached even when its Path is
		// null, and ClearCityDataOnlyInvalid later removes such entries.
		CityPath cityPath = PathSearch.Get(Route.Current.City, destination, Route, best_path, scene, limit);
		paths.Add(cityPath);
		return cityPath;
	}

	public override int GetNextRoute(GameScene scene)
	{
		// Builds the SkyRoute for the leg and returns its distance, cut to an int, as the leg
		// length.
		route = new SkyRoute(Route.Current, Route.Destination, 1);
		SetDirection();
		return (int)route.Distance;
	}

	public override DVector GetLocation()
	{
		return route.GetLocation((double)Route.Progress);
	}

	public override void Update(GameScene scene)
	{
		base.Update(scene);
	}

	public override void Move(decimal amount)
	{
		Vector2 worldPosition = GameScene.GetWorldPosition(Location);
		// Only the trailing point moves here. When it is more than 0.03 from the plane, it is
		// pulled along the line to exactly 0.03; a point 0.06 away ends up halfway closer.
		float num = Vector2.Distance(worldPosition, direction);
		if (num > 0.03f)
		{
			direction = VehicleBaseUser.Looped(worldPosition, direction);
			direction = worldPosition + (direction - worldPosition) / num * 0.03f;
		}
	}

	public int CurrentRouteDistance()
	{
		if (route != null)
		{
			return (int)route.Distance;
		}
		return 0;
	}

	public void GetData(SavingHeader header, JALVOTRO.Utility.SavingStream stream)
	{
		// Writes the entity, ID, base data, path count and paths, in that order; SetData reads
		// them in the same order.
		header.SaveEntity(stream, Entity);
		stream += ID;
		base.GetData(header, stream);
		stream += paths.Count;
		for (int i = 0; i < paths.Count; i++)
		{
			paths[i].GetData(header, stream);
		}
	}

	public override void GetUpgradeData(SavingHeader header, JALVOTRO.Utility.SavingStream stream)
	{
		base.GetUpgradeData(header, stream);
		// Writes the count first and then each path from a copied array; SetUpgradeData reads them
		// back in this order.
		CityPath[] array = paths.ToArray();
		stream += array.Length;
		for (int i = 0; i < array.Length; i++)
		{
			array[i].GetData(header, stream);
		}
	}

	private void SetData(SavingHeader header, JALVOTRO.Utility.ReadingStream stream, GameScene scene)
	{
		// When no entity is loaded, the plane falls back to the first plane type.
		entity = header.LoadEntity<PlaneEntity>(stream) ?? MainData.Planes[0];
		ID = (int)stream;
		// Puts the plane back into its saved slot instead of taking a new one.
		scene.Session.Planes.Add(this, ID);
		base.SetData(header, stream, scene);
		int num = (int)stream;
		for (int i = 0; i < num; i++)
		{
			paths.Add(new CityPath(header, stream, scene));
		}
		// route is not saved; it is rebuilt from the loaded Route, and the trailing point is reset
		// from it.
		route = new SkyRoute(Route.Current, Route.Destination, 1);
		SetDirection();
	}

	public override void SetUpgradeData(SavingHeader header, JALVOTRO.Utility.ReadingStream stream, GameScene scene)
	{
		base.SetUpgradeData(header, stream, scene);
		int num = (int)stream;
		// Drops the existing paths so the ones read here replace them instead of adding to them.
		paths.Clear();
		for (int i = 0; i < num; i++)
		{
			paths.Add(new CityPath(header, stream, scene));
		}
		route = new SkyRoute(Route.Current, Route.Destination, 1);
		SetDirection();
	}
}
