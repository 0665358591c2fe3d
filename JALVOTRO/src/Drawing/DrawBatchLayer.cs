/*
 * Builds and plays back the draw batches of one layer. Sprites or raw quads come in through Add
 * and are grouped into batches that share a texture and fit the batch's free space. They are later
 * drawn with the layer's effect, or with the static default when the layer has none. GetNextBatch
 * reuses current_batch while texture and space allow, and ForceNextBatch takes the next slot from
 * batches. The threaded Add splits a settings array into per-batch ranges, fills some inline and
 * hands others to workers. DrawBatchAddReference counts the ranges still open and receives each
 * filled batch with its position. Drawing locks the shared device per batch and raises OnNewBatch
 * and OnDrawEnd.
 */
using System;
using PriraVio.Utility;
using Microsoft.Xna.Framework.Graphics;
using PriraVio.Threading;

namespace JALVOTRO.Drawing
{
    /// <summary>
    /// Draws one layer's batches with a certain shader.
    /// </summary>
    public class DrawBatchLayer<T, D> where T : struct, IVertexType where D : IDrawTexture
    {
        public DynamicArray<DrawBatch<T, D>> batches { get; protected set; }
        public DrawBatch<T, D> current_batch { get; protected set; }

        public int Batches_count { get => batches.Count; }
        public static Effect effect_default;
        public Effect effect;

        public Effect Effect
        {
            get
            {
                // A layer without its own effect falls back to the static default that
                // DrawBatchSystem.SetUp assigns.
                return effect ?? effect_default;
            }
        }


        //Events
        public event Action<D> OnNewBatch;
        public event Action OnDrawEnd;


        public DrawBatchLayer()
        {
            batches = new DynamicArray<DrawBatch<T, D>>(1);
            batches.Populate = true;
        }

        public void Clear()
        {
            batches.Clear();
            // Dropping current_batch makes the next GetNextBatch call force a fresh batch instead
            // of appending to one from before the clear.
            current_batch = null;
        }

        public void PrepareShader()
        {
            // ApplyIfNew skips the pass when it was the last one applied through
            // EffectPassUtility.
            if (effect != null)
            {
                effect.CurrentTechnique.Passes[0].ApplyIfNew();
            }
            else
            {
                effect_default.CurrentTechnique.Passes[0].ApplyIfNew();
            }
        }




        public void Add(D texture, T[] vertices)
        {
            // Space is asked in quads, four vertices per sprite, so 8 vertices need 2 free slots;
            // a batch with another texture or too little room is replaced.
            GetNextBatch(texture, vertices.Length / 4);
            current_batch.Add(vertices);
        }

        public void Add(D texture, ReadOnlySpan<T> vertices)
        {
            GetNextBatch(texture, vertices.Length / 4);
            current_batch.Add(vertices);
        }

        public void Add(DrawSpriteSettings<T, D> settings)
        {
            GetNextBatch(settings.texture, 1);
            current_batch.Add(settings);
        }

        public void Add(DynamicArray<DrawSpriteSettings<T, D>> settings)
        {

            GetNextBatch(settings[0].texture); //Applying the correct texture and creating an empty batch
            int start; //now works on the start of each new range
            for (start = 0; ;)
            {
                // GetBatchScope stops at the first texture change or when the batch is full. For
                // textures A,A,B starting at 0 with 10 free slots it returns 2, so the next pass
                // starts a batch for B.
                int end = GetBatchScope(settings, start, start + current_batch.Space_left);
                Add(current_batch, settings, start, end);

                // Once a range reaches the array end every sprite is placed; otherwise a new batch
                // is forced, even for the same texture when the old batch is full.
                if (end >= settings.Count)
                {
                    break;
                }

                start = end;
                ForceNextBatch(settings[start].texture);
            }
        }



        /// <summary>
        /// Splits settings into per-batch ranges like the plain overload, but may fill them on
        /// other threads. Each range gets a running position and is counted on thread_reference
        /// before it is filled, and the filling Add records the batch and lowers the count.
        /// </summary>
        public void Add(DynamicArray<DrawSpriteSettings<T, D>> settings, DrawBatchAddReference thread_reference, ThreadWorkers workers)
        {
            GetNextBatch(settings[0].texture); //Applying the correct texture and creating an empty batch
            int start = 0; //now works on the start of each new range
            int thread_pos = 0;

            Action last_task = null;

            for (; ; )
            {
                int end = GetBatchScope(settings, start, start + current_batch.Space_left);

                // Copies of start, the position and the batch let each closure keep this range's
                // values after the loop moves on and current_batch changes.
                int _thread_last = start;
                int _thread_pos = thread_pos++;
                DrawBatch<T, D> _batch = current_batch;
                // The count is raised before the range is filled or queued, so it covers the range
                // until its Add lowers it again.
                thread_reference.IncrementLock(1);

                if (end >= settings.Count)
                {
                    // The last range runs inline when nothing has been deferred; otherwise it goes
                    // to the workers while the calling thread takes the deferred task.
                    if (last_task == null)
                    {
                        Add(current_batch, settings, start, end, _thread_pos, thread_reference);
                    }
                    else
                    {
                        workers.tasks.Add(() =>
                        {
                            Add(_batch, settings, _thread_last, end, _thread_pos, thread_reference);
                        }, true);
                    }
                    break;
                }
                else
                {
                    // Ranges under 5000 sprites are filled inline as long as no task is deferred;
                    // the first larger range becomes last_task, and every range after it is
                    // queued.
                    if (last_task == null && end - _thread_last < 5000)
                    {
                        Add(_batch, settings, _thread_last, end, _thread_pos, thread_reference);
                    }
                    else
                    {
                        Action new_task = () => { Add(_batch, settings, _thread_last, end, _thread_pos, thread_reference); };

                        if (last_task == null)
                        {
                            last_task = new_task;
                        }
                        else
                        {
                            workers.tasks.Add(new_task, true);
                        }
                    }

                    start = end;
                    ForceNextBatch(settings[start].texture);
                }
            }

            // The deferred range runs on the calling thread after the others are queued, so this
            // thread works alongside the workers.
            if (last_task != null)
            {
                last_task.Invoke();
            }
        }

        private void Add(DrawBatch<T, D> batch, DynamicArray<DrawSpriteSettings<T, D>> settings, int start, int end, int pos, DrawBatchAddReference thread_reference)
        {

            int count = end - start;
            // Room for four vertices per sprite is reserved before the AddFastFour calls; for
            // example, 1000 sprites reserve 4000 vertices.
            batch.EnsureCapacity(count * 4);

            for (; start < end; start++)
            {
                batch.AddFastFour(settings[start]);
            }

            // The batch is handed over with its position before the count drops, so it is already
            // recorded when the count falls.
            thread_reference.Add(batch, pos);
            thread_reference.IncrementLock(-1);
        }

        private void Add(DrawBatch<T, D> batch, DynamicArray<DrawSpriteSettings<T, D>> settings, int start, int end)
        {

            int count = end - start;
            batch.EnsureCapacity(count * 4);

            for (; start < end; start++)
            {
                batch.AddFastFour(settings[start]);
            }
        }


        /// <summary>
        /// Returns the exclusive end of the run from start whose textures Compare equal to
        /// settings[start].texture, capped at end and at settings.Count.
        /// </summary>
        private int GetBatchScope(DynamicArray<DrawSpriteSettings<T, D>> settings, int start, int end)
        {

            if (end > settings.Count)
            {
                end = settings.Count;
            }

            //Finding same range
            D texture = settings[start].texture;
            for (; start < end && settings[start].texture.Compare(texture); start++)
            {
            }

            return start;

        }




        public void GetNextBatch(D texture)
        {
            // A batch is reused only if it exists, has the same texture and still has a free slot.
            if (current_batch == null || current_batch.texture.Compare(texture) == false || current_batch.Space_left == 0)
            {
                ForceNextBatch(texture);
            }
        }

        public int GetNextBatch(D texture, int space_needed)
        {
            if (current_batch == null || current_batch.texture.Compare(texture) == false || current_batch.Space_left < space_needed)
            {
                ForceNextBatch(texture);
            }

            // Returns the free space of whichever batch is current after the check.
            return current_batch.Space_left;
        }

        public void ForceNextBatch(D texture)
        {
            current_batch = batches.GetNext();
            // The slot from GetNext is cleared and given the texture here, so it starts fresh
            // whatever it held before.
            current_batch.Clear();
            current_batch.texture = texture;
        }



        public void ClearEvents()
        {
            OnNewBatch = null;
            OnDrawEnd = null;
        }

        public void Draw()
        {
            PrepareShader();

            for (int i = 0; i < batches.Count; i++)
            {
                // The device lock is taken per batch, so other threads can use the device between
                // batches; OnNewBatch sees each texture before its batch draws.
                lock (DrawBatch<T, D>.device)
                {
                    OnNewBatch?.Invoke(batches[i].texture);
                    batches[i].Draw(Effect);
                }
            }

            OnDrawEnd?.Invoke();
        }

        public void DrawWithoutShader()
        {
            for (int i = 0; i < batches.Count; i++)
            {
                lock (DrawBatch<T, D>.device)
                {
                    OnNewBatch?.Invoke(batches[i].texture);
                    batches[i].Draw(Effect);
                }
            }

            OnDrawEnd?.Invoke();
        }

        public void DrawOnlyShape()
        {
            for (int i = 0; i < batches.Count; i++)
            {
                lock (DrawBatch<T, D>.device)
                {
                    OnNewBatch?.Invoke(batches[i].texture);
                    batches[i].DrawOnlyShape();
                }
            }

            OnDrawEnd?.Invoke();
        }

        public void FillBufferOrDraw(DrawBuffer<T, D> buffer)
        {
            // An empty layer returns before queueing PrepareShader, so it adds nothing to the
            // buffer.
            if (Batches_count == 0)
            {
                return;
            }

            // PrepareShader is queued at the buffer's current vertex offset, so it runs during
            // buffer playback just before this layer's first batch, not now.
            buffer.InsertAction(PrepareShader);
            for (int i = 0; i < batches.Count; i++)
            {

                if (OnNewBatch != null)
                {
                    // The handler is queued once per batch, each time at the buffer's offset at
                    // that moment.
                    buffer.InsertOnNewBatch(OnNewBatch);
                }
                batches[i].FillBufferOrDraw(buffer, Effect);
            }

            if (OnDrawEnd != null)
            {
                // OnDrawEnd is queued at the buffer offset reached after every batch was passed
                // on.
                buffer.InsertOnDrawEnd(OnDrawEnd);
            }
        }


    }
}
