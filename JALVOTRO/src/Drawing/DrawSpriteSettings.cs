/*
 * One sprite to be batched: a texture, four corner vertices and a sort key. Weight and CompareTo
 * both expose the key, so arrays of these can be sorted by it.
 */
using System;
using PriraVio.Utility;
using Microsoft.Xna.Framework.Graphics;

namespace JALVOTRO.Drawing
{
    public class DrawSpriteSettings<T, D> : IWeightSort, IComparable<DrawSpriteSettings<T, D>> where  T : struct, IVertexType where D : IDrawTexture
    {
        public D texture;
        public T vert_lt;
        public T vert_rt;
        public T vert_lb;
        public T vert_rb;
        public float sort_position;

        public float Weight { get => sort_position; }

        public DrawSpriteSettings()
        {

        }

        /// <summary>
        /// Create new DrawSettings, prepared for drawing.
        /// </summary>
        public DrawSpriteSettings(D texture, T[] vertices, float sort_position)
        {
            this.texture = texture;
            // Needs at least four vertices, read in the order vert_lt, vert_rt, vert_lb, vert_rb.
            this.vert_lt = vertices[0];
            this.vert_rt = vertices[1];
            this.vert_lb = vertices[2];
            this.vert_rb = vertices[3];
            this.sort_position = sort_position;
        }

        public int CompareTo(DrawSpriteSettings<T, D> item)
        {
            return this.sort_position.CompareTo(item.sort_position);
        }
    }
}
