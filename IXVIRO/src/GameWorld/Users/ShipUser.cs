/*
 * Models one ship owned by a company. It registers in the session's ship list and the scene chunks
 * when bought or loaded, travels along a SeaRoute chosen by GetNextRoute, and draws itself as a 3D
 * model, a sprite or a two-part icon. Move advances the route and drags a trailing point,
 * direction, behind the ship, and Draw reads the heading from that point. GetIndirect caches city
 * paths in paths, and ClearCityData and ClearCityDataOnlyInvalid prune them. GetData and SetData
 * share one field order, while the upgrade pair carries only paths and route on top of the base
 * data.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.AI;
using IXVIRO.GameWorld.Commands;
using IXVIRO.UI.Floating;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace IXVIRO.GameWorld.Users
{
    public class ShipUser : VehicleBaseUser
    {
        /// <summary>
        /// Cache of paths found by GetIndirect, looked up by destination city; it is saved and
        /// loaded with the ship.
        /// </summary>
        private GrowArray<CityPath> paths;
        /// <summary>
        /// Current sea leg, set by GetNextRoute or read from a save; GetLocation, GetHeight, Move
        /// and SetDirection all read it.
        /// </summary>
        private SeaRoute route;
        /// <summary>
        /// Despite the name this holds a world-space point trailing behind the ship, not a unit
        /// vector; Draw takes the heading as position minus this point.
        /// </summary>
        private Vector2 direction;

        public ShipEntity Entity => (ShipEntity)entity;
        public override UserTypes Type => UserTypes.Ship;
        public override int Type_id => ID;
        /// <summary>
        /// ID doubles as the destroyed flag: Destroy sets it to -1 after freeing the ship's slot in
        /// Session.Ships.
        /// </summary>
        public override bool Destroyed => ID == -1;

        public ShipUser(ushort company, BuyVehicleSettings settings) : base(company, settings)
        {
            paths = new GrowArray<CityPath>(8);
            // The slot index returned by Ships.Add becomes the ID used by Destroy, Sell and the
            // save data.
            ID = settings.Scene.Session.Ships.Add(this);
            settings.Scene.Chunks.AddUser(this);
        }

        public ShipUser(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            paths = new GrowArray<CityPath>(8);
            SetData(header, stream, scene);
            // SetData already put the ship into Session.Ships under its saved ID, so only the
            // company and chunk registration remain here.
            GetCompany(scene).AddShip(this);
            scene.Chunks.AddUser(this);
        }

        public override void Draw(int offset, ThreadDrawLayer layers, GameEngine engine)
        {
            DrawSpriteCollection<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> dicons = layers.VehicleIcons();
            Company company = GetCompany(layers.Scene);
            // Coordinates takes the Y component first, and offset is added to X before projecting
            // to a map position.
            Coordinates coordinates = new((float)Location.Y, (float)Location.X + offset);
            float height = GetHeight();
            Vector2 position = new((float)coordinates.GetPositionX(), (float)coordinates.GetPositionYMercator());
            // Base icon size 0.025 grows by a quarter on hover and is then multiplied by scale;
            // with scale 1 a hovered ship gets 0.03125.
            float size = 0.025f;
            if (this.Hover(layers.Scene))
            {
                size *= 1.25f;
            }
            if (size < 0.025f)
            {
                size = 0.025f;
            }
            size *= scale;
            VectorRectangle icon_rect = new(size * 4);
            float fade = GetFade();
            float opacity = layers.GetVehicleFade(Company);
            // When the company's vehicle fade leaves the ship almost invisible, nothing is drawn,
            // hit-tested or played.
            if (opacity <= 0.01f)
            {
                return;
            }
            Color main = company.Color_main;
            Color secondary = company.Color_secondary;
            // In map views above 1, the player's own ships take the view's custom color and other
            // companies' ships are gray.
            if (layers.Scene.Map.view > 1)
            {
                if (layers.Scene.Session.Player == Company)
                {
                    main = secondary = GetCustomColor(layers.Scene.Map.view);
                }
                else
                {
                    main = secondary = Color.Gray;
                }
            }
            VehicleGraphicsEntity graphics = entity.Graphics.Entity;
            if (graphics != null)
            {
                // Position minus the trailing point gives the forward heading; e.g. with Looped
                // leaving it unchanged, position (1,1) and trailing point (0.8,1) normalize to
                // (1,0).
                Vector2 extended = Vector2.Normalize(position - Looped(position, direction));
                DrawSpriteCollection<VertexPosition2Color2Texture, DrawTexture> dunits = layers.Scene.Selection.IsSelected(this) ? layers.VehiclesSelect() : layers.Vehicles();
                VehicleGraphicsSprite sprite = graphics.GetSprite(extended, out float sface, layers.Vehicles_resolution);
                // At resolution 3 and up, a 3D model is queued instead of the sprite. The sprite
                // is still fetched because the hit box below uses its size.
                if (layers.Vehicles_resolution >= 3)
                {
                    InstanceModel model = new(graphics.Model.Entity)
                    {
                        offset = new Vector3(position.X, height, position.Y)
                    };
                    // Alpha is full once fade reaches 0.5, since fade*2 is capped at 1, and it is
                    // then scaled by the company opacity.
                    model.SetAlbedo(Color.White * MathF.Min(fade * 2, 1) * opacity);
                    float rad = (float)(Math.Atan2(extended.Y, extended.X) / Math.PI);
                    // rad is the heading angle divided by pi, so the yaw is pi/2 minus the angle:
                    // heading (1,0) gives yaw 1.57, and heading (0,1) gives 0.
                    model.rotation = Quaternion.CreateFromYawPitchRoll(1.57f - rad * 3.14f, 0, 0);
                    // Model scale grows from half size at fade 0 to full size at fade 1.
                    model.scale = Vector3.One * (size * 0.7f * (0.5f + fade * 0.5f));
                    model.AddParameter(new("tint_a", main.ToVector3()));
                    model.AddParameter(new("tint_b", secondary.ToVector3()));
                    // The scene's model list is also filled by other draws, such as trains, so
                    // adds are serialized by locking the list.
                    lock (layers.Scene.pbr.Models)
                    {
                        layers.Scene.pbr.Models.Add(model);
                    }
                }
                else
                {
                    sprite.DrawCenter(dunits, position, main, secondary, MathF.Min(fade * 2, 1) * opacity, size * 0.15f * (0.5f + fade * 0.5f) * sface, height);
                }

                // fade is reused here as fade times the sprite's draw scale, so the hit box
                // shrinks with a fading ship; the added 0.05 keeps it from collapsing to zero.
                fade *= size * 0.15f * (0.5f + fade * 0.5f) * sface;
                icon_rect = new(sprite.Main.Width * fade + 0.05f, sprite.Main.Height * fade + 0.05f);
                icon_rect.Offset(sprite.Main.Offset.X * fade, sprite.Main.Offset.Y * fade);
            }
            else
            {
                // Without vehicle graphics, two icon layers are drawn: the secondary-colored one
                // first, then the main-colored one half a size unit higher.
                VectorRectangle rect = new(size * 4);
                rect.Offset(position.X, position.Y);
                MainData.Icon_ship_a.Upscale.Draw(dicons, rect, secondary * MathF.Min(fade * 2, 1) * opacity, height);
                MainData.Icon_ship_b.Upscale.Draw(dicons, rect, main * MathF.Min(fade * 2, 1) * opacity, height + size * 0.5f);
            }
            // A pick box is registered only below zoom 40 and at least half opacity. The point is
            // projected to the screen and back to get its 2D world spot, and the box is widened by
            // zoom*0.001.
            if (layers.Zoom < 40 && opacity >= 0.5f)
            {
                Vector2 world = layers.Camera.ToScreen2D(new Vector3(position.X, height, position.Y));
                world = layers.Camera.ToWorld2D(world);
                icon_rect.Offset(world.X, world.Y);
                layers.Collisions.GetNext().Set(this, icon_rect.Expand(layers.Zoom * 0.001f));
            }
            PlaySounds(position, layers, engine);
        }

        /// <summary>
        /// While the base Route is loading the ship sits at the current city, so its height comes
        /// from that city; otherwise it comes from the sea route.
        /// </summary>
        public float GetHeight()
        {
            if (Route.Loading)
            {
                return WorldMap.GetHeight(Route.Current.City.Height);
            }
            return route.GetHeight();
        }

        /// <summary>
        /// A first select opens the vehicle panel; selecting an already selected ship plays the
        /// track sound and makes it the scene's tracking target.
        /// </summary>
        public override void Select(GameScene scene)
        {
            if (!scene.Selection.IsSelected(this))
            {
                scene.Selection.AddUI(new BaseVehicleUI(this, scene));
                return;
            }
            MainData.Sound_track.Play(1);
            scene.tracking = this;
        }

        public void Sell(GameScene scene)
        {
            // Selling goes through the session command queue rather than destroying the ship here,
            // and no hub manager is passed.
            scene.Session.Commands.Add(new CommandSell(Company, ID, UserTypes.Ship, (HubManager)null));
        }

        public override void Destroy(GameScene scene)
        {
            if (Destroyed)
            {
                return; //Prevent double destroy
            }
            // Base cleanup runs while ID is still valid. Clearing ID afterwards frees the Ships
            // slot and marks the ship destroyed.
            base.Destroy(scene);
            scene.Session.Ships.RemoveAt(ID);
            ID = -1;
        }

        public override void ClearCityData()
        {
            paths.Clear();
        }

        public override void ClearCityDataOnlyInvalid()
        {
            // Walking backwards lets RemoveAt drop entries whose Path is null without disturbing
            // indices still to be visited.
            for (int i = paths.Count - 1; i >= 0; i--)
            {
                if (paths[i].Path == null)
                {
                    paths.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Returns the first cached path for destination. Otherwise, if Can_search allows, it runs
        /// a search from the current city, counts it in searches and caches whatever comes back.
        /// When searching is not allowed, an empty CityPath is returned and not cached, so a later
        /// call can still search.
        /// </summary>
        public override CityPath GetIndirect(City destination, int best_path, GameScene scene, int limit = -1)
        {
            for (int i = 0; i < paths.Count; i++)
            {
                CityPath path = paths[i];
                if (path.Destination == destination)
                {
                    return paths[i];
                }
            }
            if (!Can_search)
            {
                return new();
            }
            searches++;
            CityPath new_path = PathSearch.Get(Route.Current.City, destination, Route, best_path, scene, limit);
            paths.Add(new_path);
            return new_path;
        }

        public override int GetNextRoute(GameScene scene)
        {
            // The ID picks one entry of Hash16Bit.Hash, wrapping by modulo, as the last search
            // argument; e.g. with a 256-entry table, ID 300 uses entry 44.
            route = SeaPathSearch.GetRoute(Route.Current, Route.Destination, Hash16Bit.Hash[ID % Hash16Bit.Hash.Length]);
            // A zero-distance route makes the ship queue its own sale, and 0 is still returned to
            // the caller.
            if (route.Distance == 0)
            {
                scene.Session.Commands.Add(new CommandSell(this));
            }
            return route.Distance;
        }

        public override DVector GetLocation()
        {
            return route.GetLocation();
        }

        /// <summary>
        /// After advancing, the trailing point is pulled to at most 0.03 units from the new
        /// location. Location (0,0) with the point at (0.06,0) ends at (0.03,0), while a point
        /// already within 0.03 stays put.
        /// </summary>
        public override void Move(decimal amount)
        {
            route.Move(amount);
            Vector2 loc = GameScene.GetWorldPosition(Location);
            direction = Looped(loc, direction);
            float dist = Vector2.Distance(loc, direction);
            if (dist > 0.03f)
            {
                direction = loc + (direction - loc) / dist * 0.03f;
            }
        }

        private void SetDirection()
        {
            if (route == null)
            {
                return;
            }
            // A copy is advanced so the real route does not move. The point one unit ahead is
            // mirrored through the location to give the trailing point; e.g. location (1,1) and
            // ahead (1.2,1) give (0.8,1).
            SeaRoute copy = route.GetCopy();
            copy.Move(decimal.One);
            direction = GameScene.GetWorldPosition(copy.GetLocation());
            Vector2 location = GameScene.GetWorldPosition(Location);
            direction = location - (direction - location); //inverted
        }

        //IO
        public void GetData(SavingHeader header, SavingStream stream)
        {
            // Order is entity, ID, base data, path count and paths, then a route flag and the
            // route; SetData must read in exactly this order.
            header.SaveEntity(stream, Entity);
            stream += ID;
            base.GetData(header, stream);
            stream += paths.Count;
            for (int i = 0; i < paths.Count; i++)
            {
                paths[i].GetData(header, stream);
            }
            if (route != null)
            {
                stream += true;
                route.GetData(header, stream);
            }
            else
            {
                stream += false;
            }
        }
        public override void GetUpgradeData(SavingHeader header, SavingStream stream)
        {
            base.GetUpgradeData(header, stream);
            // The snapshot makes the written count and the written paths come from the same array.
            CityPath[] paths = this.paths.ToArray();
            stream += paths.Length;
            for (int i = 0; i < paths.Length; i++)
            {
                paths[i].GetData(header, stream);
            }
            if (route != null)
            {
                stream += true;
                route.GetData(header, stream);
            }
            else
            {
                stream += false;
            }
        }
        private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            // When LoadEntity returns null, the first ship type is used so the ship still loads.
            entity = header.LoadEntity<ShipEntity>(stream) ?? MainData.Ships[0];
            ID = stream;
            // The ship takes its saved ID slot rather than a new one, so saved references such as
            // those read by UserTypesHandle.SetData resolve to it.
            scene.Session.Ships.Add(this, ID);
            base.SetData(header, stream, scene);
            int count = stream;
            for (int i = 0; i < count; i++)
            {
                paths.Add(new CityPath(header, stream, scene));
            }
            if (stream)
            {
                route = new(header, stream, scene);
                // The trailing point is not saved, so it is rebuilt from the loaded route.
                SetDirection();
            }
        }
        public override void SetUpgradeData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            base.SetUpgradeData(header, stream, scene);
            // Cached paths are replaced by the upgrade data; when the route flag is false, the
            // existing route is kept as it is.
            paths.Clear();
            int count = stream;
            for (int i = 0; i < count; i++)
            {
                paths.Add(new CityPath(header, stream, scene));
            }
            if (stream)
            {
                route = new(header, stream, scene);
                SetDirection();
            }
        }
    }
}
