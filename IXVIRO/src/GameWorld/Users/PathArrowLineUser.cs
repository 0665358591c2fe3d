/*
 * Draws one segment of a path arrow as a textured strip between two map points, with its ends
 * mitred against the neighbouring segments of the parent PathArrow. SetData, run by the
 * constructor and by Override, stores the endpoints and heights, computes a location for chunk
 * lookup, shifts To by 360 degrees when that is the shorter way, and registers the segment.
 * Override unregisters first so the chunk entry follows the new location. Draw reads the parent's
 * strength, colour and time, finds neighbours through the parent's indexer by id, and offsets
 * texture coordinates so the pattern moves along the path.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using PriraVio.Utility;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;

namespace IXVIRO.GameWorld.Users
{
    public class PathArrowLineUser : IUser, IStaticUser
    {
        private PathArrow parent;
        /// <summary>
        /// Position of this segment in the parent; the first and last use their own direction in
        /// place of a missing neighbour.
        /// </summary>
        public int id;
        /// <summary>
        /// Path distance before this segment, used as the start of its texture coordinate.
        /// </summary>
        private float distance;

        public DVector Location { get; private set; }
        public DVector From { get; private set; }
        public DVector To { get; private set; }
        public float Height_from { get; private set; }
        public float Height_to { get; private set; }

        public UserTypes Type { get => UserTypes.ArrowLine; }
        public int Type_id { get => 0; }
        public bool Destroyed { get => false; }

        public PathArrowLineUser(PathArrow parent, float distance, int id, Coordinates from, Coordinates to, float height_from, float height_to, GameScene scene)
        {
            SetData(parent, distance, id, from, to, height_from, height_to, scene);
        }

        public void Override(PathArrow parent, float distance, int id, Coordinates from, Coordinates to, float height_from, float height_to, GameScene scene)
        {
            // Removal uses the old location, so it must run before SetData replaces it.
            scene.Chunks.RemoveUser(this);
            SetData(parent, distance, id, from, to, height_from, height_to, scene);
        }

        public void Draw(int offset, ThreadDrawLayer layers, GameEngine engine)
        {
            if(!layers.Scene.show_ui)
                return;
            DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> p = layers.ArrowLines();

            Coordinates aPos = new Coordinates((float)From.Y, (float)From.X + offset);
            Vector2 a = new Vector2((float)aPos.GetPositionX(), (float)aPos.GetPositionYMercator());
            Coordinates bPos = new Coordinates((double)To.Y, (double)To.X + offset);
            Vector2 b = new Vector2((float)bPos.GetPositionX(), (float)bPos.GetPositionYMercator());
            // Strength below 1 dims the colour by that factor instead of narrowing the strip; e.g.
            // strength 0.4 keeps width factor 1 and colour at 40%, strength 3 doubles the width.
            float mult = System.Math.Max(parent.strength, 1);
            Color c = parent.Color;
            if(mult > parent.strength)
                c *= parent.strength;

            float dist = 0.0015f * layers.Zoom * (1 + (mult - 1) * 0.5f);
            VertexPositionColorTexture[] vertex = new VertexPositionColorTexture[4];
            ref VertexPositionColorTexture v1 = ref vertex[0];
            ref VertexPositionColorTexture v2 = ref vertex[1];
            ref VertexPositionColorTexture v3 = ref vertex[2];
            ref VertexPositionColorTexture v4 = ref vertex[3];
            v1.Color = v2.Color = v3.Color = v4.Color = c;

            Vector2 vector = GetVector(a, b);
            Vector2 dif = GetVectorBefore(offset);
            // Adding the previous segment's normal and normalising gives the mitre direction at
            // the start; for the first segment both are the same and it stays this segment's
            // normal.
            vector = GetCornerVector(vector, dif) * dist;
            // Vertices are laid out as map X, height, map Y, so height is the middle component.
            vertex[0].Position = new Vector3(a.X + vector.X, Height_from, a.Y + vector.Y);
            vertex[1].Position = new Vector3(a.X - vector.X, Height_from, a.Y - vector.Y);

            vector = GetVector(a, b);
            dif = GetVectorAfter(offset);
            vector = GetCornerVector(vector, dif) * dist;
            vertex[2].Position = new Vector3(b.X + vector.X, Height_to, b.Y + vector.Y);
            vertex[3].Position = new Vector3(b.X - vector.X, Height_to, b.Y - vector.Y);

            float index = (distance + parent.time);
            // The end coordinate adds the segment's longitude plus latitude span; e.g. from (10,
            // 5) to (12, 4) with distance 7 and time 0.5 runs from 7.5 to 10.5.
            float q = (float)System.Math.Abs(From.X - To.X) + (float)System.Math.Abs(From.Y - To.Y) + distance + parent.time;
            vertex[0].TextureCoordinate = new Vector2(0, index);
            vertex[1].TextureCoordinate = new Vector2(1, index);
            vertex[2].TextureCoordinate = new Vector2(0, q);
            vertex[3].TextureCoordinate = new Vector2(1, q);
            p.Add(MainData.Panel_empty.Texture.GetDrawTexture(engine), vertex);
        }
        private Vector2 GetCornerVector(Vector2 a, Vector2 b)
        {
            return Vector2.Normalize(a + b);
        }
        private Vector2 GetOffsetA(int offset)
        {
            // Same projection as the start of Draw, so a neighbour's direction is measured with
            // the same offset.
            Coordinates aPos = new Coordinates((float)From.Y, (float)From.X + offset);
            return new Vector2((float)aPos.GetPositionX(), (float)aPos.GetPositionYMercator());
        }
        private Vector2 GetOffsetB(int offset)
        {
            Coordinates bPos = new Coordinates((double)To.Y, (double)To.X + offset);
            return new Vector2((float)bPos.GetPositionX(), (float)bPos.GetPositionYMercator());
        }
        private Vector2 GetVectorBefore(int offset)
        {
            if(id == 0)
                return GetVector(GetOffsetA(offset), GetOffsetB(offset));
            PathArrowLineUser anotherOne = parent[id - 1];
            return GetVector(anotherOne.GetOffsetA(offset), anotherOne.GetOffsetB(offset));
        }
        private Vector2 GetVectorAfter(int offset)
        {
            if(id >= parent.Count - 1)
                return GetVector(GetOffsetA(offset), GetOffsetB(offset));
            PathArrowLineUser anotherOne = parent[id + 1];
            return GetVector(anotherOne.GetOffsetA(offset), anotherOne.GetOffsetB(offset));
        }
        private Vector2 GetVector(Vector2 a, Vector2 b)
        {
            // Returns the left-hand normal of the direction from b to a.
            Vector2 s = Vector2.Normalize(a - b);
            return new Vector2(-s.Y, s.X);
        }

        public void Select(GameScene scene)
        {
        }
        public void Destroy(GameScene scene)
        {
            scene.Chunks.RemoveUser(this);
        }

        private void SetData(PathArrow parent, float distance, int id, Coordinates from, Coordinates to, float height_from, float height_to, GameScene scene)
        {
            this.parent = parent;
            this.distance = distance;
            this.id = id;
            From = new DVector((decimal)from.Longitude, (decimal)from.Latitude);
            To = new DVector((decimal)to.Longitude, (decimal)to.Latitude);
            Height_from = height_from;
            Height_to = height_to;
            // Midpoint used for the chunk entry; when the segment wraps across 180 degrees it is
            // set to From instead.
            Location = ((From - To) / 2) + To;
            decimal dif = System.Math.Abs(To.X - From.X);
            // E.g. From.X 179 and To.X -179 give 358 directly but 2 via To.X + 360, so To becomes
            // 181.
            if(dif > System.Math.Abs((To.X + 360) - From.X))
            {
                Location = From;
                To = new DVector(To.X + 360, To.Y);
            }
            else if(dif > System.Math.Abs((To.X - 360) - From.X))
            {
                Location = From;
                To = new DVector(To.X - 360, To.Y);
            }
            // Registration happens last, once Location is final.
            scene.Chunks.AddUser(this);
        }
    }
}
