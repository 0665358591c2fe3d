/*
 * Hands out draw batches in slot order while other threads fill the slots. Add stores a batch at a
 * given position under a lock on the slot array and counts it. Get returns the batch at the read
 * position only when that slot is filled, then moves on. Loaded depends on a separate step counter
 * that IncrementLock changes, and Finished means that counter is zero and no batch is waiting.
 */
using PriraVio.Utility;

namespace JALVOTRO.Drawing
{
    public class DrawBatchAddReference
    {
        public int Thread_lock_steps { get; private set; }
        int current_draw;
        int total_draws;

        internal GrowArray<IDrawBatch> available_draws;

        /// <summary>
        /// total_draws counts adds, not positions: if only slot 2 has been added, the count is 1
        /// and slot 0 is empty, so Get returns null.
        /// </summary>
        public bool Available => current_draw < total_draws && available_draws[current_draw] != null;
        public bool Loaded => Thread_lock_steps == 0;
        public bool Finished => Loaded && !Available;

        public DrawBatchAddReference()
        {
            available_draws = new GrowArray<IDrawBatch>(1);
        }

        public void IncrementLock(int amount)
        {
            lock (available_draws)
            {
                Thread_lock_steps += amount;
            }
        }

        internal void Add(IDrawBatch draw, int pos)
        {
            lock (available_draws)
            {
                available_draws.EnsureCapacity(pos + 1);
                available_draws.ForceInsert(draw, pos);
                total_draws++;
            }
        }

        public void Clear()
        {
            Thread_lock_steps = 0;
            total_draws = 0;
            current_draw = 0;

            for (int a = 0; a < available_draws.Items.Length; a++)
            {
                available_draws[a] = null;
            }
        }

        public IDrawBatch Get()
        {
            IDrawBatch res = null;
            lock (available_draws)
            {
                if (Available)
                    res = available_draws[current_draw];
            }

            if (res == null)
                return null;

            current_draw++;
            return res;
        }
    }
}
