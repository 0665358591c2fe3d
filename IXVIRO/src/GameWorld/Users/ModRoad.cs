/*
 * Provides two map-editor nodes, one for roads or rails and one for sea routes, each built from a
 * definition record and linked to nearby nodes. The constructor reads the location, takes the
 * height from the world grid, registers the node in the chunks and then connects toward each
 * coordinate pair in the "connections" array. Connect picks the closest editor node of the same
 * kind, falling back to the closest built road, rail or sea node, and asks an editor node it links
 * to for a link back. Draw runs only while the world-edit action shows the matching tab, drawing a
 * node icon and a strip per connection, and Destroy unregisters the node and removes it from
 * linked editor nodes.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using PriraVio.DefReader;
using PriraVio.Utility;
using JALVOTRO.Engine;
using System;
using System.Collections.Generic;

namespace IXVIRO.GameWorld.Users
{
    /// <summary>
    /// Editable node that links roads or rails together in the map.
    /// </summary>
    public class ModRoadUser : IUser, IStaticUser
    {
        /// <summary>
        /// True for a road node and false for a rail node; it picks the lookup in Connect and the
        /// tab that shows the node at full colour.
        /// </summary>
        private bool road;

        public DVector Location { get; private set; }
        public float Height { get; private set; }
        public GrowArray<IStaticUser> Connections { get; private set; }

        public bool Bridge { get; private set; }

        /// <summary>
        /// Destroy does not change this flag.
        /// </summary>
        public bool Destroyed { get => false; }
        public UserTypes Type { get => UserTypes.None; }
        public int Type_id { get => 0; }

        public bool Road { get => road; }
        public bool Rail { get => !Road; }

        public ModRoadUser(DefValueArray definition, bool road, GameScene scene)
        {
            Location = definition.GetDVector("location", DVector.Zero);
            // Height is read once here.
            Height = GameScene.World_grid.GetHeight(Location);
            Connections = new GrowArray<IStaticUser>(2);
            this.road = road;

            // The node is registered before connecting, so a partner's link back, which searches
            // near this node's location, can find it.
            scene.Chunks.AddUser(this);
            // A bridge node is one with no city found near it and country 0 on the world grid.
            Bridge = scene.Chunks.GetClosest<CityUser>(Location) == null
                    && GameScene.World_grid.GetCountry(Location) == 0;

            // Values are read as longitude, latitude pairs; e.g. [1, 2, 3, 4] connects toward (1,
            // 2) and then (3, 4).
            decimal[] connections = definition.GetDecimalArray("connections", Array.Empty<decimal>());
            if(connections.Length != 0)
                for(int i = 0; i < connections.Length; i += 2)
                    Connect(new DVector(connections[i], connections[i + 1]), scene);
        }
        public void Connect(DVector location, GameScene scene, bool first = true)
        {
            // Editor nodes of the same kind take priority; a built road or rail is used only when
            // no editor node is found.
            IStaticUser user = scene.Chunks.GetClosestModRoad(location, road) ?? (road ? (IStaticUser?)scene.Chunks.GetClosestRoad(location) : scene.Chunks.GetClosestRail(location));
            // The closest editor node to the target may be this one, and a node does not link to
            // itself.
            if(user == null || user == this)
                return;

            Connections.AddSingle(user);
            // The false argument keeps the link back from asking for another link back.
            if(first && user is ModRoadUser userRoad)
                userRoad.Connect(Location, scene, false);
        }
        public void Draw(int offset, ThreadDrawLayer layers, GameEngine engine)
        {
            // Tab 1 shows road nodes and tab 2 rail nodes; nodes of the other kind stay visible
            // but faint red.
            if(layers.Scene.Action is not WorldEditAction act)
                return;
            if(act.Tab != 1 && act.Tab != 2)
                return;

            Color color = Bridge ? Color.Violet : Color.Cyan;
            if(act.Tab != (Road ? 1 : 2))
                color = Color.Red * 0.25f;

            GameSprite icon = MainData.Icon_add.Upscale;
            VectorRectangle location = new VectorRectangle(0.05f);
            Coordinates temp = new Coordinates((double)Location.Y, (double)Location.X + offset);
            Coordinates coord = temp;
            location.Offset((float)temp.GetPositionX(), (float)temp.GetPositionYMercator());
            icon.DrawHeight(layers.Debug(), location, color, WorldMap.GetHeight(Height));

            // Moves the corner of the icon rectangle to its centre, where the strips start.
            location.x1 += location.Width / 2;
            location.y1 += location.Height / 2;

            // Each link between two editor nodes is drawn only by the node with the larger or
            // equal X + Y sum; links to built roads are drawn by this node.
            decimal loc = Location.X + Location.Y;
            for(int i = 0; i < Connections.Count; i++)
            {
                if(Connections[i] is ModRoadUser && loc < Connections[i].Location.X + Connections[i].Location.Y)
                    continue;
                temp = new Coordinates((double)Connections[i].Location.Y, (double)Connections[i].Location.X);
                // Picks whichever of the partner's longitude, plus 360 or minus 360, lies nearest;
                // e.g. this node at 179 and a partner at -179 draws toward 181.
                double dif = Math.Abs((double)Connections[i].Location.X - coord.Longitude);
                if(dif > Math.Abs((double)Connections[i].Location.X + 360 - coord.Longitude))
                    temp = new Coordinates((double)Connections[i].Location.Y, (double)Connections[i].Location.X + 360);
                else if(dif > Math.Abs((double)Connections[i].Location.X - 360 - coord.Longitude))
                    temp = new Coordinates((double)Connections[i].Location.Y, (double)Connections[i].Location.X - 360);
                float height = Connections[i] is ModRoadUser road ? road.Height : ((RoadUser)Connections[i]).Height;
                Vector2 location2 = new Vector2((float)temp.GetPositionX(), (float)temp.GetPositionYMercator());
                Vector2 diff = new Vector2(location.x1 - location2.X, location.y1 - location2.Y);
                diff.Normalize();
                // Turns the direction into its perpendicular with length 0.015, the half-width of
                // the strip.
                diff = new Vector2(-diff.Y, diff.X) * 0.015f;
                MainData.Icon_road_vehicle_a.Upscale.Draw(layers.Debug(),
                        new Vector3(location.x1 - diff.X, location.y1 - diff.Y, WorldMap.GetHeight(Height)),
                        new Vector3(location.x1 + diff.X, location.y1 + diff.Y, WorldMap.GetHeight(Height)),
                        new Vector3(location2.X - diff.X, location2.Y - diff.Y, WorldMap.GetHeight(height)),
                        new Vector3(location2.X + diff.X, location2.Y + diff.Y, WorldMap.GetHeight(height)),
                        color * 0.5f, 1f);
            }
        }
        public void Select(GameScene scene)
        {
        }
        public void Destroy(GameScene scene)
        {
            // Linked editor nodes also drop their reference so none keeps a removed node.
            scene.Chunks.RemoveUser(this);
            for(int i = 0; i < Connections.Count; i++)
                if(Connections[i] is ModRoadUser road)
                    road.Connections.Remove(this);
        }
    }

    /// <summary>
    /// Editable node that links sea routes together in the map.
    /// </summary>
    public class ModSeaUser : IUser, IStaticUser
    {
        public DVector Location { get; private set; }
        public float Height { get; private set; }
        /// <summary>
        /// Scales the translucent circle and the width of each sea strip.
        /// </summary>
        public float Size { get; private set; }
        public GrowArray<IStaticUser> Connections { get; private set; }

        public bool Destroyed { get => false; }
        public UserTypes Type { get => UserTypes.None; }
        public int Type_id { get => 0; }

        public ModSeaUser(DefValueArray definition, GameScene scene)
        {
            Location = definition.GetDVector("location", DVector.Zero);
            Size = definition.GetFloat("size", 1);
            Height = GameScene.World_grid.GetHeight(Location);
            Connections = new GrowArray<IStaticUser>(2);

            scene.Chunks.AddUser(this);

            decimal[] connections = definition.GetDecimalArray("connections", Array.Empty<decimal>());
            if(connections.Length != 0)
                for(int i = 0; i < connections.Length; i += 2)
                    Connect(new DVector(connections[i], connections[i + 1]), scene);
        }
        public void ChangeSize(float size)
        {
            // Zero and negative sizes are ignored, so Size keeps its last positive value.
            if(size <= 0)
                return;
            Size = size;
        }

        public void Connect(DVector location, GameScene scene, bool first = true)
        {
            // Editor sea nodes take priority over the built SeaNodeUser nodes.
            IStaticUser user = scene.Chunks.GetClosest<ModSeaUser>(location) ?? (IStaticUser?)scene.Chunks.GetClosestStatic<SeaNodeUser>(location);
            if(user == null || user == this)
                return;

            Connections.AddSingle(user);
            if(first && user is ModSeaUser userSea)
                userSea.Connect(Location, scene, false);
        }

        public void Draw(int offset, ThreadDrawLayer layers, GameEngine engine)
        {
            if(layers.Scene.Action is not WorldEditAction act || act.Tab != 3)
                return;

            GameSprite circle_node = (GameSprite)MainData.Panel_circle_node;
            VectorRectangle location = new VectorRectangle(0.05f);
            Coordinates temp = new Coordinates((double)Location.Y, (double)Location.X + offset);
            Coordinates coord = temp;
            location.Offset((float)temp.GetPositionX(), (float)temp.GetPositionYMercator());
            MainData.Icon_add.Upscale.DrawHeight(layers.Debug(), location, Color.Cyan, WorldMap.GetHeight(Height));
            // Grows the icon rectangle so a circle sized from Size is drawn around the node.
            location = location.Expand(Size * 2 - 0.05f);
            circle_node.DrawHeight(layers.Debug(), location, Color.Cyan * 0.15f, WorldMap.GetHeight(Height));

            location.x1 += location.Width / 2;
            location.y1 += location.Height / 2;

            decimal loc = Location.X + Location.Y;
            // The same larger-or-equal X + Y sum rule as road links keeps each editor-to-editor
            // link from being drawn twice.
            for(int i = 0; i < Connections.Count; i++)
            {
                if(Connections[i] is ModSeaUser && loc < Connections[i].Location.X + Connections[i].Location.Y)
                    continue;
                temp = new Coordinates((double)Connections[i].Location.Y, (double)Connections[i].Location.X);
                double dif = Math.Abs((double)Connections[i].Location.X - coord.Longitude);
                if(dif > Math.Abs((double)Connections[i].Location.X + 360 - coord.Longitude))
                    temp = new Coordinates((double)Connections[i].Location.Y, (double)Connections[i].Location.X + 360);
                else if(dif > Math.Abs((double)Connections[i].Location.X - 360 - coord.Longitude))
                    temp = new Coordinates((double)Connections[i].Location.Y, (double)Connections[i].Location.X - 360);
                Vector2 location2 = new Vector2((float)temp.GetPositionX(), (float)temp.GetPositionYMercator());
                Vector2 diff = new Vector2(location.x1 - location2.X, location.y1 - location2.Y);
                diff.Normalize();
                // Unit perpendicular; the wide band below tapers from this node's Size * 0.91 to
                // the partner's.
                diff = new Vector2(-diff.Y, diff.X);
                float size = Connections[i] is ModSeaUser sea ? sea.Size * 0.91f : ((SeaNodeUser)Connections[i]).Size * 0.91f;
                float height = Connections[i] is ModSeaUser sea2 ? sea2.Height : ((SeaNodeUser)Connections[i]).Height;
                MainData.Panel_empty.Draw(layers.Debug(),
                        new Vector3(location.x1 - diff.X * Size * 0.91f, location.y1 - diff.Y * Size * 0.91f, WorldMap.GetHeight(Height)),
                        new Vector3(location.x1 + diff.X * Size * 0.91f, location.y1 + diff.Y * Size * 0.91f, WorldMap.GetHeight(Height)),
                        new Vector3(location2.X - diff.X * size, location2.Y - diff.Y * size, WorldMap.GetHeight(height)),
                        new Vector3(location2.X + diff.X * size, location2.Y + diff.Y * size, WorldMap.GetHeight(height)),
                        Color.Cyan * 0.1f, 1f);
                diff.Normalize();
                // The same perpendicular, cut to 0.015 for the thin centre line over the band.
                diff *= 0.015f;
                MainData.Icon_road_vehicle_a.Upscale.Draw(layers.Debug(),
                        new Vector3(location.x1 - diff.X, location.y1 - diff.Y, WorldMap.GetHeight(Height)),
                        new Vector3(location.x1 + diff.X, location.y1 + diff.Y, WorldMap.GetHeight(Height)),
                        new Vector3(location2.X - diff.X, location2.Y - diff.Y, WorldMap.GetHeight(height)),
                        new Vector3(location2.X + diff.X, location2.Y + diff.Y, WorldMap.GetHeight(height)),
                        Color.Cyan * 0.5f, 1f);
            }
        }

        public void Move(DVector location, GameScene scene)
        {
            // The node is removed before Location changes, so the chunk lookup uses the old spot;
            // with a null scene only location and height change.
            scene?.Chunks.RemoveUser(this);
            Location = location;
            Height = GameScene.World_grid.GetHeight(Location);
            scene?.Chunks.AddUser(this);
        }
        public void Select(GameScene scene)
        {
        }
        public void Destroy(GameScene scene)
        {
            scene.Chunks.RemoveUser(this);
            for(int i = 0; i < Connections.Count; i++)
                if(Connections[i] is ModSeaUser sea)
                    sea.Connections.Remove(this);
        }
        public bool Hover(GameScene scene)
        {
            return scene.Selection.Hover == this;
        }
    }
}
