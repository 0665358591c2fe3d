/*
 * Collects the vertices of many batches into one array, uploads them to the shared vertex buffer
 * in one SetData call and draws them batch by batch. Callbacks are stored with the vertex offset
 * current when they were inserted. During Draw they fire when playback reaches that offset:
 * new-batch ones before a batch and draw-end ones after it. AddBatch flushes by drawing and partly
 * clearing when the next batch would not fit.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PriraVio.Utility;

namespace JALVOTRO.Drawing
{
    public class DrawBuffer<T, D> where T : struct, IVertexType where D : IDrawTexture
    {
        private GrowArray<DrawBatch<T, D>> batches;
        private GrowArray<Tuple<Action<D>, int>> on_new_batch;
        private GrowArray<Tuple<Action, int>> on_draw_end;
        private T[] vertices;
        private int count;

        public DrawBuffer()
        {
            batches = new GrowArray<DrawBatch<T, D>>(8);
            // Vertex capacity of the staging array; AddBatch flushes before it would be exceeded.
            vertices = new T[43688];
            on_new_batch = new GrowArray<Tuple<Action<D>, int>>(8);
            on_draw_end = new GrowArray<Tuple<Action, int>>(8);
        }

        public void Draw(Effect effect)
        {
            if (count == 0)
            {
                return;
            }

            lock (DrawBatch<T, D>.device)
            {
                // Only the first count vertices are uploaded, from the buffer's start, which is
                // why batch offsets begin at zero.
                DrawBatch<T, D>.vertex_buffer.SetData(vertices, 0, count);
                DrawBatch<T, D>.device.SetVertexBuffer(DrawBatch<T, D>.vertex_buffer);
                DrawBatch<T, D>.PrepareDraw();

                int buffer_index = 0;
                int new_batch_index = 0;
                int draw_end_index = 0;

                for (int i = 0; i < batches.Count; i++)
                {

                    int vertice_count = batches[i].vertices.Count;

                    // Every new-batch callback registered at this offset runs before the texture
                    // is applied; the index only moves forward, since entries were added in offset
                    // order.
                    while (on_new_batch.Count > new_batch_index && on_new_batch[new_batch_index].Item2 == buffer_index)
                    {
                        on_new_batch[new_batch_index].Item1(batches[i].texture);
                        new_batch_index++;
                    }
                    batches[i].texture.Apply(DrawBatch<T, D>.device, effect);
                    // Indexing assumes quads of four vertices and six indices: at buffer_index 8
                    // drawing starts at index 12, and 12 vertices give 6 triangles.
                    DrawBatch<T, D>.device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, buffer_index / 4 * 6, vertice_count / 2);

                    buffer_index += vertice_count;

                    while (on_draw_end.Count > draw_end_index && on_draw_end[draw_end_index].Item2 == buffer_index)
                    {
                        on_draw_end[draw_end_index].Item1();
                        draw_end_index++;
                    }
                }
            }
        }

        public void Clear()
        {
            Clear(true);
        }

        private void Clear(bool full)
        {
            batches.Clear();
            on_draw_end.Clear();

            if (full)
            {
                on_new_batch.Clear();
            }
            else
            {
                // A partial clear keeps new-batch entries registered at or after the flushed count
                // and rebases them by count. For example, a PrepareShader queued at 40000 just
                // before the overflowing batch moves to offset 0.
                GetUnusedNewBatches();
            }
            count = 0;
        }


        private void GetUnusedNewBatches()
        {
            int first_used = -1;
            for (int i = 0; i < on_new_batch.Count; i++)
            {
                if (on_new_batch[i].Item2 >= count)
                {
                    first_used = i;
                    break;
                }
            }

            if (first_used == -1)
            {
                on_new_batch.Clear();
            }
            else
            {
                on_new_batch.MoveLeft(first_used);
            }

            for (int i = 0; i < on_new_batch.Count; i++)
            {
                on_new_batch[i] = new Tuple<Action<D>, int>(on_new_batch[i].Item1, on_new_batch[i].Item2 - count);
            }

        }

        public void InsertAction(Action action)
        {
            // The texture argument is ignored, so a parameterless action can share the new-batch
            // list.
            on_new_batch.Add(new Tuple<Action<D>, int>((D) => { action(); }, count));
        }

        internal void InsertOnNewBatch(Action<D> action)
        {
            on_new_batch.Add(new Tuple<Action<D>, int>(action, count));
        }

        internal void InsertOnDrawEnd(Action action)
        {
            on_draw_end.Add(new Tuple<Action, int>(action, count));
        }

        internal void AddBatch(DrawBatch<T, D> batch, Effect effect)
        {
            // With 43000 vertices stored, a 1000-vertex batch exceeds 43688, so the stored ones
            // are drawn first and the new batch starts at offset 0.
            if (count + batch.vertices.Count > vertices.Length)
            {
                Draw(effect);
                Clear(false);
            }

            batches.Add(batch);
            Array.Copy(batch.vertices.Items, 0, vertices, count, batch.vertices.Count);
            count += batch.vertices.Count;
        }



    }
}
