/*
 * Stores country and height values for the whole map as a 4×4 grid of quadtree roots over a
 * 65536×65536 integer grid, loaded from and saved to the "data" part of a "wdat" multi-part file.
 * Each lookup converts a world position to a grid point that wraps at the edges and picks the root
 * chunk covering 16384 units on a side. That chunk descends through quadrants until a leaf holding
 * an 8×8 block of items answers. Leaves near the camera can also be drawn as coloured markers.
 * Reading and writing walk the tree in the same depth-first order, so the stream layout mirrors
 * the tree's shape.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NPOI.SS.Formula.Functions;
using IXVIRO.UI;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.M3D;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System.Linq;
using Vertex = Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture;

namespace IXVIRO.GameWorld
{
    public class WorldGridInfo
    {
        /// <summary>
        /// Sixteen root chunks in row-major order; the index is x + y * 4, with x and y each 0 to
        /// 3.
        /// </summary>
        private WorldGridInfoChunk[] chunks;

        public WorldGridInfo(string file)
        {
            MultiPartReadingStream stream = MultiPartReadingStream.Get(file, "wdat");
            this.SetData(stream.GetPart("data"));
        }
        public void Render(DrawBatchLayer<Vertex, DrawTexture> layer, Camera3D camera)
        {
            for (int a = 0; a < this.chunks.Length; a++)
            {
                this.chunks[a].Render(layer, camera);
            }
        }

        /// <summary>
        /// Point coordinates fall in 0..65535, so dividing by 16384 gives 0..3 on each axis; for
        /// point (40000, 20000) that is x = 2, y = 1 and root index 6. Every GetHeight, GetCountry
        /// and SetCountry overload repeats this routing.
        /// </summary>
        public float GetHeight(DVector position)
        {
            const int chunk_size = 16384;
            Point point = this.ConvertToPoint(position);
            int x = point.X / chunk_size;
            int y = point.Y / chunk_size;
            return this.chunks[x + y * 4].GetHeight(point);
        }

        public float GetHeight(Coordinates position)
        {
            const int chunk_size = 16384;
            Point point = this.ConvertToPoint(position);
            int x = point.X / chunk_size;
            int y = point.Y / chunk_size;
            return this.chunks[x + y * 4].GetHeight(point);
        }

        public float GetHeight(Vector2 position)
        {
            const int chunk_size = 16384;
            Point point = this.ConvertToPoint(position);
            int x = point.X / chunk_size;
            int y = point.Y / chunk_size;
            return this.chunks[x + y * 4].GetHeight(point);
        }

        /// <summary>
        /// Changes only the country of the leaf item covering the point; the tree's shape and the
        /// item's height stay as they are.
        /// </summary>
        public void SetCountry(Coordinates position, byte country)
        {
            const int chunk_size = 16384;
            Point point = this.ConvertToPoint(position);
            int x = point.X / chunk_size;
            int y = point.Y / chunk_size;
            this.chunks[x + y * 4].SetCountry(point, country);
        }

        public byte GetCountry(DVector position)
        {
            const int chunk_size = 16384;
            Point point = this.ConvertToPoint(position);
            int x = point.X / chunk_size;
            int y = point.Y / chunk_size;
            return this.chunks[x + y * 4].GetCountry(point);
        }

        public byte GetCountry(Coordinates position)
        {
            const int chunk_size = 16384;
            Point point = this.ConvertToPoint(position);
            int x = point.X / chunk_size;
            int y = point.Y / chunk_size;
            return this.chunks[x + y * 4].GetCountry(point);
        }

        public byte GetCountry(Vector2 position)
        {
            const int chunk_size = 16384;
            Point point = this.ConvertToPoint(position);
            int x = point.X / chunk_size;
            int y = point.Y / chunk_size;
            return this.chunks[x + y * 4].GetCountry(point);
        }

        private Point ConvertToPoint(DVector position)
        {
            // The Y component is passed as the first Coordinates argument and X as the second.
            Coordinates coords = new Coordinates((double)position.Y, (double)position.X);
            return this.ConvertToPoint(coords);
        }

        private Point ConvertToPoint(Coordinates position)
        {
            int size = 65536;

            // Projection fraction scaled to the 65536 grid and rounded by adding 0.5 before
            // truncating.
            int x = (int)((position.GetPositionX() / Coordinates.World_projection_width) * size + 0.5d);
            int y = (int)((position.GetPositionYMercator() / Coordinates.World_projection_height) * size + 0.5d);
            // Adding 100 grid widths before the modulo keeps results non-negative for inputs down
            // to −100 widths, so edges wrap: x = −1 becomes (−1 + 6553600) % 65536 = 65535, and x
            // = 65536 becomes 0.
            return new Point((x + size * 100) % size, (y + size * 100) % size);
        }

        private Point ConvertToPoint(Vector2 position)
        {
            int size = 65536;
            // Unlike the Coordinates overload, this truncates without the 0.5 rounding, so a
            // fraction just under a cell boundary stays in the lower cell.
            int x = (int)((position.X / Coordinates.World_projection_width) * size);
            int y = (int)((position.Y / Coordinates.World_projection_height) * size);
            return new Point((x + size * 100) % size, (y + size * 100) % size);
        }

        public void Save(string path)
        {
            MultiPartSavingStream stream = new MultiPartSavingStream();
            this.GetData(stream.Add("data", true));
            stream.Save(path, "wdat");
        }

        /// <summary>
        /// Writes roots in array order, which SetData relies on to rebuild the same grid.
        /// </summary>
        public void GetData(SavingStream stream)
        {
            for (int a = 0; a < this.chunks.Length; a++)
            {
                this.chunks[a].GetData(stream);
            }
        }

        public void SetData(ReadingStream stream)
        {
            // Always reads exactly sixteen roots from the stream, each one a full subtree.
            this.chunks = new WorldGridInfoChunk[16];
            for (int a = 0; a < this.chunks.Length; a++)
            {
                this.chunks[a] = new WorldGridInfoChunk(stream);
            }
        }
    }
    /// <summary>
    /// A quadtree node: X and Y give its corner in grid units and step its side length. It holds
    /// either four children or, as a leaf, Size × Size items; SetData fills exactly one of the two.
    /// </summary>
    public class WorldGridInfoChunk
    {
        public const int Size = 8;
        /// <summary>
        /// Side length of the square this node covers, in grid units; a child is chosen by
        /// comparing the offset with step / 2.
        /// </summary>
        private int step;
        private WorldGridInfoChunk[] children;
        private Item[] items;
        public int X { get; private set; }
        public int Y { get; private set; }

        public WorldGridInfoChunk(ReadingStream stream)
        {
            this.SetData(stream);
        }

        /// <summary>
        /// Quadrant order is 0 low x low y, 1 high x low y, 2 low x high y, 3 high x high y; an
        /// offset exactly equal to step / 2 goes to the high half. GetCountry and GetHeight route
        /// the same way.
        /// </summary>
        public void SetCountry(Point point, byte country)
        {
            int rel_x = point.X - this.X;
            int rel_y = point.Y - this.Y;

            if (this.children != null)
            {
                if (rel_x >= this.step / 2)
                {
                    if (rel_y >= this.step / 2)
                    {
                        this.children[3].SetCountry(point, country);
                    }
                    else
                    {
                        this.children[1].SetCountry(point, country);
                    }
                }
                else
                {
                    if (rel_y >= this.step / 2)
                    {
                        this.children[2].SetCountry(point, country);
                    }
                    else
                    {
                        this.children[0].SetCountry(point, country);
                    }
                }
            }
            else
            {
                // Scales the offset within the leaf to a cell index; with step 2048 and rel_x
                // 1000, 1000 / 2048 × 8 = 3.9 truncates to column 3. Offsets from 0 to step − 1
                // map to 0..7.
                rel_x = (int)(((float)rel_x / this.step) * WorldGridInfoChunk.Size);
                rel_y = (int)(((float)rel_y / this.step) * WorldGridInfoChunk.Size);
                // Item has private setters, so the cell is replaced whole, carrying over the old
                // height.
                this.items[rel_x + rel_y * WorldGridInfoChunk.Size] = new Item(country, this.items[rel_x + rel_y * WorldGridInfoChunk.Size].Height);
            }
        }

        public byte GetCountry(Point point)
        {
            int rel_x = point.X - this.X;
            int rel_y = point.Y - this.Y;

            if (this.children != null)
            {
                if (rel_x >= this.step / 2)
                {
                    if (rel_y < this.step / 2)
                    {
                        return this.children[1].GetCountry(point);
                    }
                    else
                    {
                        return this.children[3].GetCountry(point);
                    }
                }
                else
                {
                    if (rel_y < this.step / 2)
                    {
                        return this.children[0].GetCountry(point);
                    }
                    else
                    {
                        return this.children[2].GetCountry(point);
                    }
                }
            }
            else
            {
                rel_x = (int)(((float)rel_x / this.step) * WorldGridInfoChunk.Size);
                rel_y = (int)(((float)rel_y / this.step) * WorldGridInfoChunk.Size);
                return this.items[rel_x + rel_y * WorldGridInfoChunk.Size].Country;
            }
        }

        public float GetHeight(Point point)
        {
            int rel_x = point.X - this.X;
            int rel_y = point.Y - this.Y;

            if (this.children != null)
            {
                if (rel_x >= this.step / 2)
                {
                    if (rel_y < this.step / 2)
                    {
                        return this.children[1].GetHeight(point);
                    }
                    else
                    {
                        return this.children[3].GetHeight(point);
                    }
                }
                else
                {
                    if (rel_y < this.step / 2)
                    {
                        return this.children[0].GetHeight(point);
                    }
                    else
                    {
                        return this.children[2].GetHeight(point);
                    }
                }
            }
            else
            {
                rel_x = (int)(((float)rel_x / this.step) * WorldGridInfoChunk.Size);
                rel_y = (int)(((float)rel_y / this.step) * WorldGridInfoChunk.Size);
                return this.items[rel_x + rel_y * WorldGridInfoChunk.Size].Height;
            }
        }

        /// <summary>
        /// A node with children returns true without inspecting them; a leaf returns true only when
        /// its 64 items include both country 0, counted as water, and some other country.
        /// </summary>
        public bool HasWaterAndLand()
        {
            if (this.children != null) return true;
            else
            {
                bool water = false;
                bool land = false;

                for (int a = 0; a < this.items.Length; a++)
                {
                    if (this.items[a].Country == 0)
                    {
                        water = true;
                    }
                    else
                    {
                        land = true;
                    }
                }

                return water && land;
            }
        }

        /// <summary>
        /// Converts the node's middle from grid units to render units, scaling the 65536 grid to
        /// 400.75 across and 400.08 down, the same scaling Render uses for each item.
        /// </summary>
        public Vector2 GetCenter()
        {
            float size = 65536f;
            return new Vector2((this.X + this.step / 2) / size * 400.75f,
                (this.Y + this.step / 2) / size * 400.08f);
        }

        public void Render(DrawBatchLayer<Vertex, DrawTexture> layer, Camera3D camera)
        {
            if (this.children != null)
            {
                for (int a = 0; a < this.children.Length; a++)
                {
                    this.children[a].Render(layer, camera);
                }
            }
            else
            {
                // Skips leaves whose centre is more than 20 render units from the camera target,
                // measured against the target's X and Z.
                if(Vector2.Distance(this.GetCenter(), new Vector2(camera.Target.X, camera.Target.Z)) > 20d)
                {
                    return;
                }

                // One settings object is reused for every item; only its colours and corners
                // change on each pass.
                DrawSpriteSettings<Vertex, DrawTexture>  settings = new DrawSpriteSettings<Vertex, DrawTexture>();
                settings.texture = GameEngine.Last.Data.D_sprite_empty.Texture.GetDrawTexture(GameEngine.Last);
                float size_half = 0.01f;
                float size = 65536f;

                for (int a = 0; a < items.Length; a++)
                {
                    int x = a % WorldGridInfoChunk.Size;
                    int y = a / WorldGridInfoChunk.Size;
                    // Turns the cell index back into a rounded grid offset: in a leaf with step
                    // 2048, column 3 becomes 3/8 × 2048 = 768.
                    x = (int)((x / (float)WorldGridInfoChunk.Size) * this.step + 0.5f);
                    y = (int)((y / (float)WorldGridInfoChunk.Size) * this.step + 0.5f);
                    Vector2 position = new Vector2((this.X + x) / size * 400.75f,
                        (this.Y + y) / size * 400.08f);
                    // Country 0 is drawn aqua and any other country red, each as a 0.02-wide
                    // square at depth 0.
                    Color color = items[a].Country == 0 ? Color.Aqua : Color.Red;

                    settings.vert_lt.Color = color;
                    settings.vert_rt.Color = color;
                    settings.vert_lb.Color = color;
                    settings.vert_rb.Color = color;

                    settings.vert_lt.Position = new Microsoft.Xna.Framework.Vector3(position.X - size_half, position.Y - size_half, 0f);
                    settings.vert_rt.Position = new Microsoft.Xna.Framework.Vector3(position.X + size_half, position.Y - size_half, 0f);
                    settings.vert_lb.Position = new Microsoft.Xna.Framework.Vector3(position.X - size_half, position.Y + size_half, 0f);
                    settings.vert_rb.Position = new Microsoft.Xna.Framework.Vector3(position.X + size_half, position.Y + size_half, 0f);

                    layer.Add(settings);
                }
            }
        }
        /// <summary>
        /// Layout per node: X, Y, step, a leaf flag, then either 64 pairs of country byte and
        /// height float or the four children in index order, recursively.
        /// </summary>
        public void GetData(SavingStream stream)
        {
            stream += this.X;
            stream += this.Y;
            stream += this.step;
            stream += (children == null);

            if (this.children == null)
            {
                for (int a = 0; a < this.items.Length; a++)
                {
                    stream += (byte)this.items[a].Country;
                    stream += (float)this.items[a].Height;
                }
            }
            else
            {
                for (int a = 0; a < this.children.Length; a++)
                {
                    this.children[a].GetData(stream);
                }
            }
        }
        /// <summary>
        /// Must read fields in exactly the order GetData writes them; the flag read after step is
        /// true for a leaf.
        /// </summary>
        public void SetData(ReadingStream stream)
        {
            this.X = (int)stream;
            this.Y = (int)stream;
            this.step = (int)stream;
            if ((bool)stream)
            {
                this.items = new Item[WorldGridInfoChunk.Size * WorldGridInfoChunk.Size];
                for (int a = 0; a < this.items.Length; a++)
                {
                    this.items[a] = new Item((byte)stream, (float)stream);
                }
            } 
            else
            {
                // Each child constructor consumes its whole subtree from the stream before the
                // next one starts, so children are read depth-first.
                this.children = new WorldGridInfoChunk[4];
                this.children[0] = new WorldGridInfoChunk(stream);
                this.children[1] = new WorldGridInfoChunk(stream);
                this.children[2] = new WorldGridInfoChunk(stream);
                this.children[3] = new WorldGridInfoChunk(stream);
            }
        }
        /// <summary>
        /// Immutable cell value; changing a country or height needs a new Item.
        /// </summary>
        private struct Item
        {
            public byte Country { get; private set; }
            public float Height { get; private set; }
            public Item(byte country, float height)
            {
                this.Country = country;
                this.Height = height;
            }
        }
    }
}
