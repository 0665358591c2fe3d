/*
 * Models one train owned by a company. It registers in the session's train list and the scene
 * chunks, follows a rail RoadRoute from GetNextRoute, and caches city paths for GetIndirect the
 * same way ships do. Drawing works from a second, inverted route: each Draw copies a point ahead
 * on the forward route into route_inverted, and DrawWagon walks back along it to place the model
 * between two points. Facing is smoothed over frames through direction, and last_road_side drifts
 * toward the local traffic side when zoomed in. Save data follows the ship's layout.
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
    public class TrainUser : VehicleBaseUser
    {
        private GrowArray<CityPath> paths;
        /// <summary>
        /// Rail route from GetNextRoute or the save. While it is null, GetLocation answers with the
        /// stored Location.
        /// </summary>
        private RoadRoute route;
        /// <summary>
        /// Reverse copy of route, used only to place the drawn model; it is rebuilt in
        /// GetNextRoute, and in Draw whenever it is null.
        /// </summary>
        private RoadRoute route_inverted;
        /// <summary>
        /// Facing vector set from the route by SetDirection and blended frame to frame in
        /// DrawWagon; it starts as (1,0) so the first blend has a nonzero base.
        /// </summary>
        private Vector2 direction;
        /// <summary>
        /// Side value kept between -1 and 1, stepped toward the country's traffic side while zoomed
        /// in.
        /// </summary>
        private float last_road_side;

        public TrainEntity Entity => (TrainEntity)entity;
        public override UserTypes Type => UserTypes.Train;
        public override int Type_id => ID;
        public override bool Destroyed => ID == -1;
        /// <summary>
        /// A train with no route counts as able to move, while one whose route distance is 0 or
        /// less does not.
        /// </summary>
        public override bool Can_move => route == null || route.Distance > 0;
        
        public TrainUser(ushort company, BuyVehicleSettings settings) : base(company, settings)
        {
            direction = new(1, 0);
            paths = new GrowArray<CityPath>(8);
            // The slot index from Trains.Add becomes the ID.
            ID = settings.Scene.Session.Trains.Add(this);
            settings.Scene.Chunks.AddUser(this);
        }

        public TrainUser(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            direction = new(1, 0);
            paths = new GrowArray<CityPath>(8);
            SetData(header, stream, scene);
            // SetData already registered the train in Session.Trains under its saved ID.
            GetCompany(scene).AddTrain(this);
            scene.Chunks.AddUser(this);
        }

        public override void Draw(int offset, ThreadDrawLayer layers, GameEngine engine)
        {
            DrawSpriteCollection<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> dicons = layers.VehicleIcons();
            Company company = GetCompany(layers.Scene);
            float fade = GetFade();
            float opacity = layers.GetVehicleFade(Company);
            // Almost invisible trains are skipped entirely, including sounds and hit boxes.
            if (opacity <= 0.01f)
            {
                return;
            }
            Color main = company.Color_main;
            Color secondary = company.Color_secondary;
            // Map views above 1 recolor the train: the player's trains use the view's custom
            // color, and everyone else's are gray.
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
            Coordinates coordinates = new((float)Location.Y, (float)Location.X + offset);
            float height = GetHeight();
            Vector2 position = new((float)coordinates.GetPositionX(), (float)coordinates.GetPositionYMercator());
            // Same sizing as ships: 0.025, a quarter larger on hover, then times scale.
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
            VehicleGraphicsEntity graphics = entity.Graphics.Entity;
            if (graphics != null)
            {
                // The inverted route is built on the first draw after a load. With no route at
                // all, nothing more is drawn and no sound plays.
                if (route_inverted == null)
                {
                    if (route == null)
                    {
                        return;
                    }
                    route_inverted = route.GetInverted();
                }
                // A copy of the route is advanced 300*size ahead and its state passed into
                // route_inverted, so the wagon is placed from that point backwards; at size 0.025
                // that is 7.5 units.
                RoadRoute front = route.GetCopy();
                front.Move((decimal)(300 * size)); //Required for end of route
                front.CopyInfoToInverted(route_inverted);
                // Below zoom 10, the side value steps 0.1 per draw toward -1 in left-hand-traffic
                // countries and toward 1 otherwise, reaching the limit from 0 in ten draws. A
                // country byte of 0 is skipped, since countries are indexed at side - 1.
                if (layers.Zoom < 10)
                {
                    byte side = GameScene.World_grid.GetCountry(Location);
                    if (side > 0)
                    {
                        if (layers.Scene.Countries[side - 1].Left_hand_traffic)
                        {
                            last_road_side = MathF.Max(last_road_side - 0.1f, -1);
                        }
                        else
                        {
                            last_road_side = MathF.Min(last_road_side + 0.1f, 1);
                        }
                    }
                }
                else
                {
                    // Zoomed out, the side value decays by 1% per draw toward 0.
                    last_road_side *= 0.99f;
                }
                bool is_selected = layers.Scene.Selection.IsSelected(this);
                // 300 matches the distance the front copy was advanced by. DrawWagon also
                // registers the hit box for this branch.
                DrawWagon(offset, size, layers, engine, graphics, 300, opacity, is_selected, main, secondary, ref fade);
            }
            else
            {
                VectorRectangle rect = new(size * 4);
                rect.Offset(position.X, position.Y);
                // Without vehicle graphics, two icon layers are drawn: the secondary-colored one
                // first, then the main-colored one half a size unit higher.
                MainData.Icon_train_a.Upscale.Draw(dicons, rect, secondary * MathF.Min(fade * 2, 1) * opacity, height);
                MainData.Icon_train_b.Upscale.Draw(dicons, rect, main * MathF.Min(fade * 2, 1) * opacity, height + size * 0.5f);
                // Only the icon branch registers its hit box here; the model branch does so inside
                // DrawWagon with a stricter opacity test.
                if (layers.Zoom < 40 && opacity >= 0.5f)
                {
                    Vector2 world = layers.Camera.ToScreen2D(new Vector3(position.X, height, position.Y));
                    world = layers.Camera.ToWorld2D(world);
                    icon_rect.Offset(world.X, world.Y);
                    layers.Collisions.GetNext().Set(this, icon_rect.Expand(layers.Zoom * 0.001f));
                }
            }
            PlaySounds(position, layers, engine);
        }

        /// <summary>
        /// Places one wagon between two points on the inverted route, turns it along that segment
        /// and draws it as a model or sprite. It moves route_inverted itself, which Draw passes
        /// through CopyInfoToInverted before each call.
        /// </summary>
        private void DrawWagon(int offset, float size, ThreadDrawLayer layers, GameEngine engine, VehicleGraphicsEntity graphics, int distance, float opacity, bool selected
            , Color color_main, Color color_secondary, ref float fade)
        {
            Company company = GetCompany(layers.Scene);
            DVector location = route_inverted.GetLocation();
            Coordinates coordinates = new((float)location.Y, (float)location.X + offset);
            float height = route_inverted.GetHeight();
            Vector2 position = new((float)coordinates.GetPositionX(), (float)coordinates.GetPositionYMercator());
            // The inverted route is advanced by (390 + distance) * size * fade. With size 0.025,
            // fade 1 and distance 300 that is 17.25 units, and a fading train spans less.
            route_inverted.Move((decimal)(390 * size * fade + distance * size * fade));
            location = route_inverted.GetLocation();
            coordinates = new((float)location.Y, (float)location.X + offset);
            // Height is the average of the two points' heights.
            height = (route_inverted.GetHeight() - height) / 2 + height;
            Vector2 target = new((float)coordinates.GetPositionX(), (float)coordinates.GetPositionYMercator());
            target = Looped(position, target);
            // Coinciding points give no heading, so nothing is drawn and no hit box is registered.
            if (position != target)
            {
                Vector2 extended = Vector2.Normalize(new((float)(position.X - target.X), (float)(position.Y - target.Y)));
                // The new heading is blended 25% into the old one to smooth turns, but while fade
                // is below 1 it snaps straight to the new heading.
                direction = Vector2.Normalize(extended * 0.25f + direction * 0.75f);
                if (fade < 1)
                {
                    direction = extended;
                }
            }
            else
            {
                return;
            }
            // The wagon is drawn at the midpoint of the two points.
            position = (target - position) / 2 + position;
            DrawSpriteCollection<VertexPosition2Color2Texture, DrawTexture> dunits = selected ? layers.VehiclesSelect() : layers.Vehicles();
            VehicleGraphicsSprite sprite = graphics.GetSprite(direction, out float sface, layers.Vehicles_resolution);
            if (layers.Vehicles_resolution >= 3)
            {
                InstanceModel model = new(graphics.Model.Entity)
                {
                    offset = new Vector3(position.X, height, position.Y)
                };
                model.SetAlbedo(Color.White * MathF.Min(fade * 2, 1) * opacity);
                float rad = (float)(Math.Atan2(direction.Y, direction.X) / Math.PI);
                // Yaw is pi/2 minus the heading angle, as for ships: heading (1,0) gives 1.57.
                model.rotation = Quaternion.CreateFromYawPitchRoll(1.57f - rad * 3.14f, 0, 0);
                model.scale = Vector3.One * (size * 0.7f * (0.5f + fade * 0.5f));
                model.AddParameter(new("tint_a", color_main.ToVector3()));
                model.AddParameter(new("tint_b", color_secondary.ToVector3()));
                // Other draws also add to this shared model list, so adds are serialized by
                // locking it.
                lock (layers.Scene.pbr.Models)
                {
                    layers.Scene.pbr.Models.Add(model);
                }
            }
            else
            {
                sprite.DrawCenter(dunits, position, color_main, color_secondary, MathF.Min(fade * 2, 1) * opacity, size * 0.15f * (0.5f + fade * 0.5f) * sface, height);
            }
            // The hit box needs zoom below 40 and full opacity, stricter than the ship's 0.5.
            // scaled is fade times the sprite's draw scale, and 0.05 is added to width and height.
            if (layers.Zoom < 40)
            {
                if (opacity >= 1)
                {
                    float scaled = fade * (size * 0.15f * (0.5f + fade * 0.5f) * sface);
                    VectorRectangle icon_rect = new(sprite.Main.Width * scaled + 0.05f, sprite.Main.Height * scaled + 0.05f);
                    icon_rect.Offset(sprite.Main.Offset.X * scaled, sprite.Main.Offset.Y * scaled);
                    Vector2 world = layers.Camera.ToScreen2D(new Vector3(position.X, height, position.Y));
                    world = layers.Camera.ToWorld2D(world);
                    icon_rect.Offset(world.X, world.Y);
                    layers.Collisions.GetNext().Set(this, icon_rect.Expand(layers.Zoom * 0.001f));
                }
            }
        }

        public float GetHeight()
        {
            // While the base Route is loading, the height comes from the current city; otherwise
            // it comes from the rail route.
            if (Route.Loading)
            {
                return WorldMap.GetHeight(Route.Current.City.Height);
            }
            return route.GetHeight();
        }

        public override void Select(GameScene scene)
        {
            // A first select opens the vehicle panel; selecting an already selected train plays
            // the track sound and makes it the tracking target.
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
            // Selling is queued as a session command with no hub manager, rather than destroying
            // the train here.
            scene.Session.Commands.Add(new CommandSell(Company, ID, UserTypes.Train, (HubManager)null));
        }

        public override void Destroy(GameScene scene)
        {
            if (Destroyed)
            {
                return; //Prevent double destroy
            }
            // Base cleanup runs while ID is still valid, and clearing ID last frees the slot and
            // marks the train destroyed.
            base.Destroy(scene);
            scene.Session.Trains.RemoveAt(ID);
            ID = -1;
        }

        public override void ClearCityData()
        {
            paths.Clear();
        }

        public override void ClearCityDataOnlyInvalid()
        {
            // Walking backwards lets RemoveAt drop entries with a null Path without disturbing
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
        /// Returns the first cached path to destination, or searches from the current city when
        /// Can_search allows, counting the search and caching the result. When searching is not
        /// allowed, an uncached empty CityPath is returned.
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
            // A new rail route is searched between the current and destination stops. The inverted
            // copy and the facing are rebuilt at once, so the next draw starts from the new route.
            route = RoadPathSearch.GetRails(Route.Current, Route.Destination, true, 0);
            route_inverted = route.GetInverted();
            SetDirection();
            return route.Distance;
        }

        public override DVector GetLocation()
        {
            // A train with no route, or a stalled one, reports its stored location instead of a
            // point on the route.
            if (route == null || !Can_move)
            {
                return Location;
            }
            return route.GetLocation();
        }

        public override void Move(decimal amount)
        {
            // Unlike ships, moving only advances the route; the facing is updated while drawing.
            route.Move(amount);
        }

        private void SetDirection()
        {
            if (route == null)
            {
                return;
            }
            // Facing is the vector from the stored location to a point one unit ahead on a route
            // copy, not mirrored as for ships; e.g. location (1,1) and ahead (1.2,1) give (0.2,0).
            RoadRoute copy = route.GetCopy();
            copy.Move(1);
            direction = GameScene.GetWorldPosition(copy.GetLocation());
            Vector2 location = GameScene.GetWorldPosition(Location);
            direction -= location;
        }

        //IO
        public void GetData(SavingHeader header, SavingStream stream)
        {
            // Order is entity, ID, base data, path count and paths, then a route flag and the
            // route; SetData reads in the same order.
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
            // When LoadEntity returns null, the first train type is used so the train still loads.
            entity = header.LoadEntity<TrainEntity>(stream) ?? MainData.Trains[0];
            ID = stream;
            // The train takes its saved ID slot, so saved references to that ID resolve to it.
            scene.Session.Trains.Add(this, ID);
            base.SetData(header, stream, scene);
            int count = stream;
            for (int i = 0; i < count; i++)
            {
                paths.Add(new CityPath(header, stream, scene));
            }
            if (stream)
            {
                // route_inverted is not read from the save; Draw rebuilds it from route while it
                // is null.
                route = new(header, stream, scene, false);
                SetDirection();
            }
        }
        public override void SetUpgradeData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            base.SetUpgradeData(header, stream, scene);
            // Cached paths are replaced by the upgrade data; when the route flag is false, the
            // existing route is kept.
            paths.Clear();
            int count = stream;
            for (int i = 0; i < count; i++)
            {
                paths.Add(new CityPath(header, stream, scene));
            }
            if (stream)
            {
                route = new(header, stream, scene, false);
                SetDirection();
            }
        }
    }
}
