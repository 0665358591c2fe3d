using Microsoft.Xna.Framework.Graphics;
using PriraVio.Utility;
using System;
using System.Linq;

namespace JALVOTRO.Drawing
{
    /// <summary>Spritebatch with single draw type per batch. And no blend advnatages of the standard SpriteBatch.
    /// Does not make any effort to avoid bad API usage, incorrectly will most likely result in engine crashing without debugging enhanced API
    /// </summary>
    public class DrawBatch<T, D> : IDrawBatch where T : struct, IVertexType where D : IDrawTexture
    {
        internal GrowArray<T> vertices;

        internal D texture;
        public IDrawTexture Texture => texture;
        public D Texture_type => texture;

        internal const ushort index_max_size = 32766 * 2;
        internal const ushort vertex_max_size = index_max_size / 3 * 2;

        internal static GraphicsDevice device;

        private static ushort[] indices;
        internal static IndexBuffer index_buffer;
        internal static DynamicVertexBuffer vertex_buffer;
        public const int Max_sprites = index_max_size / 6;

        public int Space_left => (indices.Length)/6 - vertices.Count/4;
        public int Pos => vertices.Count;

        public DrawBatch()
        {
            vertices = new GrowArray<T>(32);

            if (indices == null)
            {
                FillIndices();
            }
        }

        public GrowArray<T> GetVertices()
        {
            return vertices;
        }

        static void FillIndices()
        {
            indices = new ushort[index_max_size];
            int max_s = indices.Length / 6;
            for (ushort a = 0; a < max_s; a++)
            {
                indices[a * 6 + 0] = (ushort)(a * 4 + 0);
                indices[a * 6 + 1] = (ushort)(a * 4 + 1);
                indices[a * 6 + 2] = (ushort)(a * 4 + 2);

                indices[a * 6 + 3] = (ushort)(a * 4 + 1);
                indices[a * 6 + 4] = (ushort)(a * 4 + 3);
                indices[a * 6 + 5] = (ushort)(a * 4 + 2);
            }

            if (index_buffer == null)
            {
                index_buffer = new IndexBuffer(device, IndexElementSize.SixteenBits, index_max_size, BufferUsage.WriteOnly);
            }

            index_buffer.SetData(indices, 0, indices.Length);

            if (vertex_buffer == null)
            {
                vertex_buffer = new DynamicVertexBuffer(device, new T().VertexDeclaration, vertex_max_size, BufferUsage.WriteOnly);
            }
        }

        public void Add(T[] vertices)
        {
#if DEBUG
            if (vertices.Length % 4 != 0)
                throw new Exception("Debug: SpriteBatch can only use increments of 4");
#endif
            this.vertices.Add(vertices, vertices.Length);
        }
        public void Add(ReadOnlySpan<T> vertices)
        {
#if DEBUG
            if (vertices.Length % 4 != 0)
                throw new Exception("Debug: SpriteBatch can only use increments of 4");
#endif
            this.vertices.Add(vertices);
        }
        public void Add(DrawSpriteSettings<T, D> settings)
        {
            vertices.Add(settings.vert_lt);
            vertices.Add(settings.vert_rt);
            vertices.Add(settings.vert_lb);
            vertices.Add(settings.vert_rb);
        }
        public void AddFastFour(DrawSpriteSettings<T, D> settings)
        {
            vertices[vertices.Count++] = settings.vert_lt;
            vertices[vertices.Count++] = settings.vert_rt;
            vertices[vertices.Count++] = settings.vert_lb;
            vertices[vertices.Count++] = settings.vert_rb;
        }
        public void EnsureCapacity(int amount) => vertices.EnsureCapacity(vertices.Count + amount);

        public static void PrepareDraw()
        {
            if (indices != null)
            {
                if (device.Indices != index_buffer)
                {
                    device.Indices = index_buffer;
                }
            }
        }
        public void Draw(Effect effect)
        {
            if (vertices.Count == 0)
            {
                return;
            }

            vertex_buffer.SetData(vertices.Items, 0, vertices.Count);
            device.SetVertexBuffer(vertex_buffer);

            PrepareDraw();
            texture?.Apply(device, effect);
            device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, vertices.Count / 2);
        }

        public void DrawOnlyShape()
        {
            if (vertices.Count == 0) return;

            vertex_buffer.SetData(vertices.Items, 0, vertices.Count);
            device.SetVertexBuffer(vertex_buffer);

            PrepareDraw();
            device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, vertices.Count / 2);
        }

        internal void FillBufferOrDraw(DrawBuffer<T, D> buffer, Effect effect)
        {
            if (vertices.Count == 0) return;

            buffer.AddBatch(this, effect);
        }

        public void Clear()
        {
            vertices.Clear();
        }
    }
}
