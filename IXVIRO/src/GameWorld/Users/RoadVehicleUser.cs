/*
 * Simulates and draws one road vehicle on the world map. A vehicle enters either by purchase,
 * which takes a new slot in the session's road vehicle list, or by loading, which reuses its saved
 * slot; both ways register it with the chunk index. GetNextRoute builds a RoadRoute, sets the
 * heading point and recomputes speed, and Move then advances that route. Draw reads the route for
 * position, height and heading. GetIndirect caches the paths it finds until they are cleared, and
 * GetData and SetData write and read the same field order.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.UI.Floating;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;

namespace IXVIRO.GameWorld.Users
{
    public class RoadVehicleUser : VehicleBaseUser
    {
        /// <summary>
        /// Cache of searched paths, which GetIndirect looks up one by one by destination.
        /// </summary>
        private GrowArray<CityPath> paths;
        private RoadRoute? route;
        /// <summary>
        /// World-space point kept behind the vehicle; Draw takes the heading as the vector from
        /// this point to the vehicle.
        /// </summary>
        private Vector2 direction;
        /// <summary>
        /// Sideways lane offset from -1 to 1, eased each frame toward the country's driving side.
        /// </summary>
        private float last_road_side;

        public override UserTypes Type => UserTypes.Road_vehicle;
        public override int Type_id => ID;
        public override bool Destroyed => ID == -1;

        public RoadVehicleEntity Entity => (RoadVehicleEntity)entity;

        /// <summary>
        /// A vehicle with no route yet counts as movable; once it has a route it can move only
        /// while distance remains.
        /// </summary>
        public override bool Can_move => route == null || route.Distance > 0;

        public RoadVehicleUser(ushort company, BuyVehicleSettings settings) : base(company, settings)
        {
            direction = new Vector2(1, 0);
            paths = new GrowArray<CityPath>(8);
            // The session list's Add returns the slot index that becomes the ID; Destroy frees
            // that slot again.
            ID = settings.Scene.Session.Road_vehicles.Add(this);
            settings.Scene.Chunks.AddUser(this);
        }

        public RoadVehicleUser(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            direction = new Vector2(1, 0);
            paths = new GrowArray<CityPath>(8);

            SetData(header, stream, scene);

            // Here the ID comes from the save through SetData, and the vehicle is added to its
            // company's road vehicles.
            GetCompany(scene).AddRoadVehicle(this);
            scene.Chunks.AddUser(this);
        }

        public override void Draw(int offset, ThreadDrawLayer layers, GameEngine engine)
        {
            DrawSpriteCollection<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> palettes = layers.VehicleIcons();

            Company c = GetCompany(layers.Scene);

            Coordinates co = new Coordinates((double)Location.Y, (double)Location.X + offset);
            float height = GetHeight();

            Vector2 pos = new Vector2((float)co.GetPositionX(),
                                        (float)co.GetPositionYMercator());
            float size = 0.025f;
            // Hover enlarges the icon by a quarter: 0.025 becomes 0.03125 before the scale factor
            // is applied.
            if(Hover(layers.Scene)) size *= 1.25f;
            if (size < 0.025f) size = 0.025f;
            size *= scale;
            VectorRectangle bb = new VectorRectangle(size * 4);
            float fade = GetFade();
            float countryfade = layers.GetVehicleFade(Company);
            // A vehicle whose company the layer has faded out returns here, so it gets no hit box
            // and plays no sounds.
            if (countryfade <= 0.01f) return;
            Color main = c.Color_main;
            Color secondary = c.Color_secondary;

            // Because direction trails behind the vehicle, pos minus that point faces the way of
            // travel.
            Vector2 dir = Vector2.Normalize(pos - Looped(pos, direction));
            
            // In map views above 1, the player's vehicles take the view's custom color and all
            // others turn gray, replacing the company colors.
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
            var gfxEntity = entity.Graphics.Entity;
            if (gfxEntity != null)
            {
                DrawSpriteCollection<JALVOTRO.Drawing.VertexPosition2Color2Texture, DrawTexture> drawing2 = layers.Scene.Selection.IsSelected(this) ? layers.VehiclesSelect() : layers.Vehicles();
                VehicleGraphicsSprite gfx = gfxEntity.GetSpriteWithPreload(dir, out float scale, layers.Vehicles_resolution);
                if (layers.Zoom < 10)
                {
                    byte country = GameScene.World_grid.GetCountry(Location);
                    if (country > 0)
                    {
                        // Country ids start at 1 and 0 means no country, hence the minus one. Each
                        // frame moves the offset 0.05 toward +1 for right-hand traffic or toward
                        // -1 for left-hand traffic, so going from 0 to full takes 20 frames.
                        if (!layers.Scene.Countries[country - 1].Left_hand_traffic)
                        {
                            last_road_side = MathF.Min(last_road_side + 0.05f, 1);
                        }
                        else
                        {
                            last_road_side = MathF.Max(last_road_side - 0.05f, -1);
                        }
                    }
                }
                else last_road_side *= 0.99f;
                // (-dir.Y, dir.X) is dir turned a quarter circle; at full offset the vehicle sits
                // 0.02 units to that side.
                pos += new Vector2(-dir.Y, dir.X) * 0.02f * last_road_side;
                // At resolution 3 and above the vehicle is drawn as a 3D model instance instead of
                // a sprite.
                if (layers.Vehicles_resolution >= 3)
                {
                    InstanceModel im = new(gfxEntity.Model.Entity);
                    im.offset = new(pos.X, height, pos.Y);
                    im.SetAlbedo(Color.White * MathF.Min(fade * 2, 1) * countryfade);
                    // Atan2 divided by pi gives the heading in half turns, from -1 to 1, and
                    // multiplying by 3.14 turns it back into radians; heading (1,0) gives a yaw of
                    // 1.57.
                    double rotation = Math.Atan2(dir.Y, dir.X) / Math.PI;
                    im.rotation = Quaternion.CreateFromYawPitchRoll(1.57f - (float)rotation * 3.14f, 0, 0);
                    // The scale grows from half to full as fade goes from 0 to 1.
                    im.scale = Vector3.One * size * 0.7f * (0.5f + fade * 0.5f);
                    im.AddParameter(new InstanceParameter("tint_a", main.ToVector3()));
                    im.AddParameter(new InstanceParameter("tint_b", secondary.ToVector3()));
                    // The scene's model list is shared, so models are added under a lock on that
                    // list.
                    lock (layers.Scene.pbr.Models)
                        layers.Scene.pbr.Models.Add(im);
                }
                else
                {
                    gfx.DrawCenter(drawing2, pos, main, secondary, MathF.Min(fade * 2, 1) * countryfade, size * 0.15f * (0.5f + fade * 0.5f) * scale, height);
                }
                // fade is reused as the sprite's drawn scale, so the hit box matches the drawn
                // size plus a 0.01 margin.
                fade *= size * 0.15f * (0.5f + fade * 0.5f) * scale;
                bb = new VectorRectangle(gfx.Main.Width * fade + 0.01f, gfx.Main.Height * fade + 0.01f);
                bb.Offset(gfx.Main.Offset.X * fade, gfx.Main.Offset.Y * fade);
            }
            else
            {
                VectorRectangle bb2 = new VectorRectangle(size * 4);
                bb2.Offset(pos.X, pos.Y);
                // Without vehicle graphics, a two-part icon is drawn, with the main-colored part
                // half a size above the secondary part.
                MainData.Icon_road_vehicle_a.Upscale.Draw(palettes, bb2, secondary * MathF.Min(fade * 2, 1) * countryfade, height, 1);
                MainData.Icon_road_vehicle_b.Upscale.Draw(palettes, bb2, main * MathF.Min(fade * 2, 1) * countryfade, height + size * 0.5f, 1);
            }

            // Hit boxes are registered only below zoom 40 and when the vehicle is at least half
            // visible.
            if (layers.Zoom < 40 && countryfade >= 0.5f)
            {
                // Projecting the raised 3D point to the screen and back to world 2D moves the box
                // to where the raised vehicle appears.
                Vector2 mpos = layers.Camera.ToScreen2D(new Vector3(pos.X, height, pos.Y));
                mpos = layers.Camera.ToWorld2D(mpos);

                bb.Offset(mpos.X, mpos.Y);
                layers.Collisions.GetNext().Set(this, bb.Expand(layers.Zoom * 0.001f), 0);
            }

            PlaySounds(pos, layers, engine);
        }

        public float GetHeight()
        {
            // While loading at a city the vehicle sits at the city's height; otherwise the route
            // supplies the height.
            if (Route.Loading)
                return WorldMap.GetHeight(Route.Current.City.Height);
            return route.GetHeight();
        }

        public override void Select(GameScene scene)
        {
            // Selecting a vehicle that is already selected plays the track sound and sets the
            // scene to track it, instead of opening another panel.
            if(scene.Selection.IsSelected(this))
            {
                MainData.Sound_track.Play(1f);
                scene.tracking = this;
                return;
            }
            scene.Selection.AddUI(new BaseVehicleUI(this, scene));
        }

        public void Sell(GameScene scene)
        {
            // Selling is queued as a session command rather than removing the vehicle here.
            scene.Session.Commands.Add(new Commands.CommandSell(Company, ID, UserTypes.Road_vehicle, null));
        }

        public override void Destroy(GameScene scene)
        {
            // ID -1 marks the vehicle as destroyed, so a second call does nothing. The slot is
            // freed before ID is reset because RemoveAt needs the old ID.
            if (Destroyed) return;
            base.Destroy(scene);
            scene.Session.Road_vehicles.RemoveAt(ID);
            ID = -1;
        }

        public override void ClearCityData()
        {
            paths.Clear();
        }

        public override void ClearCityDataOnlyInvalid()
        {
            // Going in reverse keeps the indexes of unvisited entries valid while removing;
            // entries whose search found no path are dropped.
            for (int i = paths.Count - 1; i >= 0; i--)
            {
                if (paths[i].Path == null)
                    paths.RemoveAt(i);
            }
        }

        public override CityPath GetIndirect(City destination, int best_path, GameScene scene, int limit = -1)
        {
            for (int i = 0; i < paths.Count; i++)
            {
                CityPath path = paths[i];
                if (path.Destination == destination)
                    return paths[i];
            }
            // When searching is not allowed, an empty path is returned without being cached, so a
            // later call can search again.
            if (!Can_search) return new CityPath();
            searches++;
            // Every search result is cached, including results without a path;
            // ClearCityDataOnlyInvalid later removes those.
            var new_path = PathSearch.Get(Route.Current.City, destination, Route, best_path, scene, limit);
            paths.Add(new_path);
            return new_path;
        }

        public override int GetNextRoute(GameScene scene)
        {
            route = RoadPathSearch.GetRoute(Route.Current, Route.Destination, true, 0);
            SetDirection();

            // Speed is recomputed for each route because the country buff depends on the route's
            // cities.
            GetSpeed(scene);

            return route.Distance;
        }

        public override DVector GetLocation()
        {
            // The route is checked first because Can_move is true when there is no route; once the
            // route's distance runs out, the stored Location is used.
            if (route == null || !Can_move) return Location;
            return route.GetLocation();
        }

        public override void Move(decimal amount)
        {
            route.Move(amount);
            Vector2 npos = GameScene.GetWorldPosition(Location);
            // Looped's result replaces the trailing point before it is measured. If the point is
            // more than 0.03 away, it is pulled along the line to 0.03: at a distance of 0.06 it
            // moves halfway toward the vehicle.
            direction = Looped(npos, direction);
            float distance = Vector2.Distance(npos, direction);
            if (distance > 0.03f)
            {
                direction = npos + (direction - npos) / distance * 0.03f;
            }
        }

        private void SetDirection()
        {
            if (route == null) return;
            // A copy is advanced so that the real route keeps its position.
            var pos = route.GetCopy();
            pos.Move(1);
            direction = GameScene.GetWorldPosition(pos.GetLocation());
            Vector2 npos = GameScene.GetWorldPosition(Location);
            // The point one step ahead is mirrored through the current position, so it lands
            // behind the vehicle: current (0,0) and ahead (0.01,0) give (-0.01,0), which is a
            // heading of (1,0).
            direction = npos - (direction - npos);
        }

        private void GetSpeed(GameScene scene)
        {
            Speed = entity.Speed_move;
            // The buff applies only when both ends of the route are in the same country. A road
            // speed buff of 0.1 turns speed 100 into 110, with any fraction cut off.
            if (Route.Current.City.Country_id != Route.Destination.City.Country_id) return;
            var country = scene.Countries[Route.Current.City.Country_id];
            if (country.Buff != null)
            {
                if (country.Buff.Buff == CountryBuff.BuffType.Road_speed)
                {
                    Speed += (int)(Speed * country.Buff.Percent);
                }
            }
        }

        public void GetData(SavingHeader header, SavingStream stream)
        {
            // SetData must read fields in this order: entity, ID, base data, path count and paths,
            // then a flag and the route if one exists.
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
            else stream += false;
        }

        public override void GetUpgradeData(SavingHeader header, SavingStream stream)
        {
            base.GetUpgradeData(header, stream);
            // Paths are written from an array copy; unlike GetData, the entity and ID are not
            // written.
            var pathsCopy = paths.ToArray();
            stream += pathsCopy.Length;
            for (int i = 0; i < pathsCopy.Length; i++)
            {
                pathsCopy[i].GetData(header, stream);
            }
            if (route != null)
            {
                stream += true;
                route.GetData(header, stream);
            }
            else stream += false;
        }

        private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            // If the save's entity cannot be loaded, the first road vehicle entity is used
            // instead.
            entity = header.LoadEntity<RoadVehicleEntity>(stream) ?? MainData.Road_vehicles[0];
            ID = (int)stream;
            // The vehicle goes back into its saved slot before the base data is read.
            scene.Session.Road_vehicles.Add(this, ID);
            base.SetData(header, stream, scene);
            int count = (int)stream;
            for (int i = 0; i < count; i++)
            {
                paths.Add(new CityPath(header, stream, scene));
            }
            if ((bool)stream)
            {
                route = new RoadRoute(header, stream, scene, true);
                SetDirection();
            }
            // Speed is not saved; it is recomputed from the loaded route.
            GetSpeed(scene);
        }

        public override void SetUpgradeData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            base.SetUpgradeData(header, stream, scene);
            // Cached paths are replaced, but a false route flag leaves the current route as it is,
            // and speed is not recomputed here.
            paths.Clear();
            int count = (int)stream;
            for (int i = 0; i < count; i++)
            {
                paths.Add(new CityPath(header, stream, scene));
            }
            if ((bool)stream)
            {
                route = new RoadRoute(header, stream, scene, true);
                SetDirection();
            }
        }
    }
}
