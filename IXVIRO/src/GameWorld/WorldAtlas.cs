/*
 * Keeps a large atlas texture of rendered map chunks plus a small lookup texture telling, per
 * lookup texel, which atlas slot and scale hold its image. Callers queue requests with AddRequest;
 * a background loop ages slot usage, filters and prioritises requests, fetches chunk textures on
 * workers and schedules uploads as graphics tasks. When no slot is free the longest-idle unlocked
 * one is evicted. A static instance is reused while quality settings match; Dispose stops the loop
 * and waits on the atlas texture's monitor before freeing it.
 */
using Microsoft.Xna.Framework;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.M3D;
using JALVOTRO.Utility;
using PriraVio.Threading;
using PriraVio.Utility;
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace IXVIRO.GameWorld
{
    /// <summary>
    /// World from far away.
    /// </summary>
    public class WorldAtlas : IDisposable
    {
        /// <summary>
        /// Atlas edge in pixels; the high preset gives 1024*16 = 16384, holding 16384/512 = 32
        /// slots per row.
        /// </summary>
        public int Size
        {
            get
            {
                return 1024 * atlas_size;
            }
        }
        public Texture2DR Texture
        {
            get
            {
                return target;
            }
        }
        public Texture2DR Lookup
        {
            get
            {
                return lookup;
            }
        }

        /// <summary>
        /// True when no scheduled graphics task is still pending.
        /// </summary>
        public bool Idle
        {
            get
            {
                return tasks.Count == 0;
            }
        }

        /// <summary>
        /// Instance Get reuses; each new instance replaces it.
        /// </summary>
        private static WorldAtlas last;

        /// <summary>
        /// Chosen quality settings; instances copy them when built so Get can tell whether they
        /// changed.
        /// </summary>
        public static int Atlas_size = 16;
        private int atlas_size;

        /// <summary>
        /// How many pixels each chunk is rendered to.
        /// </summary>
        public static int Resolution = 512;
        private int resolution;

        internal Camera3D draw_camera;
        internal int draw_width;
        internal int draw_height;

        /// <summary>
        /// Static stop flag for every update loop, set during Dispose and cleared before the
        /// textures are freed.
        /// </summary>
        private static bool kill;
        private bool ready_to_dispose;
        private Texture2DR target;
        private Texture2DR lookup;
        /// <summary>
        /// One entry per atlas slot, row by row; slot i sits at column i % width and row i / width.
        /// </summary>
        private LookupReference[] target_items;
        /// <summary>
        /// Slot indices sorted by ascending usage, the passes since last use, so eviction scans
        /// from the end.
        /// </summary>
        private int[] usage_sort;
        /// <summary>
        /// Per lookup texel, the size of the entry last recorded there, 0 when none.
        /// </summary>
        private byte[] target_sizes;
        private GrowArray<LookupRequest> unsorted_requests;
        private GrowArray<LookupRequest> requests;
        /// <summary>
        /// Worker jobs started by the current DoUpdate pass, filled from index 0 and completed
        /// before the pass ends.
        /// </summary>
        private ActionReference[] thread_references;
        private GrowArray<ActionReference> tasks;

        private WorldAtlas(GameEngine engine)
        {
            last = this;
            atlas_size = Atlas_size;
            resolution = Resolution;
            GenerateTextures(engine);
            tasks = new GrowArray<ActionReference>(8);
            CleanUp();
            thread_references = new ActionReference[16];
            // Update runs as a background task until kill is set or target becomes null.
            Main.Workers.background_tasks.Add(Update, true);
        }

        public static WorldAtlas Get(GameEngine engine)
        {
            // Settings are unchanged, so the textures are reused and only the contents are reset,
            // under the lock that the atlas's update loop holds while it reads them.
            if (last != null && last.resolution == Resolution && last.atlas_size == Atlas_size)
            {
                lock (last)
                    last.CleanUp();
                return last;
            }
            DisposeLast();
            return new WorldAtlas(engine);
        }
        /// <summary>
        /// Finishes outstanding worker jobs, then forgets every slot and request by reallocating
        /// the arrays. On the first call from the constructor thread_references is still null.
        /// </summary>
        public void CleanUp()
        {
            if (thread_references != null)
            {
                for (int i = 0; i < thread_references.Length; i++)
                {
                    if (thread_references[i] != null)
                    {
                        thread_references[i].Complete(Main.Workers.background_tasks.PerformAction);
                        thread_references[i] = null;
                    }
                }
            }

            // E.g. 16384/512 = 32 gives 1024 slots; the size grid is eight times finer per axis,
            // 256 by 256.
            target_items = new LookupReference[Size / resolution * (Size / resolution)];
            usage_sort = new int[target_items.Length];
            for (int i = 0; i < usage_sort.Length; i++)
            {
                usage_sort[i] = i;
            }
            target_sizes = new byte[(Size / resolution * 8) * (Size / resolution * 8)];

            requests = new GrowArray<LookupRequest>(8);
            unsorted_requests = new GrowArray<LookupRequest>(8);
        }

        public static void PresetHigh()
        {
            Atlas_size = 16;
            Resolution = 512;
        }
        public static void PresetMedium()
        {
            Atlas_size = 8;
            Resolution = 256;
        }
        public static void PresetLow()
        {
            Atlas_size = 4;
            Resolution = 128;
        }

        /// <summary>
        /// Requests past 2048 waiting are dropped until the next pass empties the queue.
        /// </summary>
        public void AddRequest(LookupRequest request)
        {
            lock (unsorted_requests)
                if (unsorted_requests.Count < 2048)
                    unsorted_requests.Add(request);
        }
        /// <summary>
        /// Runs as a graphics task: claims the first free slot or evicts one, uploads the chunk
        /// image into it and points the lookup texture at it. If every slot is recently used or
        /// locked, the image is dropped.
        /// </summary>
        public void AddTexture(TextureData texture, ushort x, ushort y, int size)
        {
            if (ready_to_dispose)
                return;
            int c = -1;
            for (int i = 0; i < target_items.Length; i++)
            {
                if (!target_items[i].valid)
                {
                    target_items[i].valid = true;
                    target_items[i].size = (byte)size;
                    target_items[i].x = x;
                    target_items[i].y = y;
                    target_items[i].usage = 0;
                    c = i;
                    break;
                }
            }
            if (c == -1)
            {
                // Scanning from the end picks the longest-idle slot first; it must have been idle
                // at least 100 passes.
                for (int i = usage_sort.Length - 1; i >= 0; i--)
                {
                    if (target_items[usage_sort[i]].usage >= 100 && !target_items[usage_sort[i]].Locked)
                    {
                        int a = usage_sort[i];
                        Discard(a);

                        target_items[a].valid = true;
                        target_items[a].size = (byte)size;
                        target_items[a].x = x;
                        target_items[a].y = y;
                        target_items[a].usage = 0;
                        c = a;
                        break;
                    }
                }
            }
            if (c == -1)
                return;

            // E.g. slot 70 with 32 per row sits at column 6, row 2, pixel origin (3072, 1024) at
            // resolution 512.
            int width = Size / resolution;
            int cx = c % width;
            int cy = c / width;
            if (ready_to_dispose)
                return;
            target.Texture2D.SetData(0, new Rectangle(cx * resolution, cy * resolution, resolution, resolution), texture.GetData(), 0, texture.GetData().Length);
            RenderLookup(c);
        }
        /// <summary>
        /// Before a slot is reused, another valid size-16 entry whose area contains the evicted
        /// entry's corner has the evicted area's lookup texels pointed at it, so a coarser image
        /// stays shown; then the evicted area's recorded sizes are cleared.
        /// </summary>
        private void Discard(int id)
        {
            for (int i = 0; i < target_items.Length; i++)
            {
                if (i != id && target_items[i].size == 16 && target_items[i].valid &&
                    target_items[i].x <= target_items[id].x && target_items[i].y <= target_items[id].y &&
                    target_items[i].x + target_items[i].size > target_items[id].x && target_items[i].y + target_items[i].size > target_items[id].y)
                {
                    RenderBackupLookup(id, i);
                    break;
                }
            }
            LookupReference e = target_items[id];
            int width = Size / resolution;
            DiscardSize(e.x + e.y * width * 8, e.size);
        }

        /// <summary>
        /// Stops the loop and blocks new uploads, waits for queued graphics tasks, then waits until
        /// no worker holds the target monitor, flushing graphics meanwhile. kill is reset so a
        /// later atlas's loop can run.
        /// </summary>
        public void Dispose()
        {
            if (target == null)
                return;
            kill = true;
            ready_to_dispose = true;
            FlushTasks();
            while (!Monitor.TryEnter(target))
            {
                GraphicsWrap.Flush(1, 0);
            }
            Monitor.Exit(target);
            kill = false;
            target.Dispose();
            lookup.Dispose();
            target = null;
            lookup = null;
        }
        public static void DisposeLast()
        {
            if (last != null)
            {
                last.Dispose();
            }
            last = null;
        }

        /// <summary>
        /// Blocks on each scheduled task; on the main thread it flushes graphics work while
        /// waiting, elsewhere it sleeps.
        /// </summary>
        private void FlushTasks()
        {
            for (int i = 0; i < tasks.Count; i++)
            {
                tasks[i].WaitForComplete(() =>
                {
                    if (GraphicsWrap.MainThread())
                        GraphicsWrap.Flush(1, 0);
                    else Thread.Sleep(1);
                });
            }
            tasks.Clear();
        }
        /// <summary>
        /// Iterates backwards so removal by index leaves unvisited entries in place.
        /// </summary>
        private void ClearTasks()
        {
            for (int i = tasks.Count - 1; i >= 0; i--)
            {
                if (tasks[i].Finished)
                {
                    lock (tasks)
                        tasks.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Holds the atlas lock each pass so Get's CleanUp cannot replace the arrays mid-pass;
        /// sleeps a millisecond when nothing is queued.
        /// </summary>
        private void Update()
        {
            while (target != null && !kill)
            {
                lock (this)
                {
                    ClearTasks();
                    DoUpdate();
                    SortUsage();
                    if (requests.Count == 0)
                        Thread.Sleep(1);
                }
            }
        }

        private void DoUpdate()
        {
            for (int i = 0; i < target_items.Length; i++)
            {
                // Capped so the counter cannot overflow.
                if (target_items[i].usage < 1000000)
                    target_items[i].usage++;
            }
            lock (unsorted_requests)
            {
                // At most 256 requests are queued; the rest of this batch is lost when the list is
                // cleared. Mark-only requests just refresh an existing slot's usage.
                for (int i = 0; i < unsorted_requests.Count && requests.Count < 256; i++)
                {
                    if(unsorted_requests[i].mark_only)
                        MarkUsage(unsorted_requests[i]);
                    else if (RequestIsValid(unsorted_requests[i]))
                        requests.Add(unsorted_requests[i]);
                }
                unsorted_requests.Clear();
            }
            // Each pass lowers every priority by one and drops requests reaching 0, so unrepeated
            // requests expire; repeats raise it in RequestIsValid.
            for (int i = requests.Count - 1; i >= 0; i--)
            {
                requests.Items[i].priority--;
                if (requests[i].priority == 0)
                    requests.RemoveAt(i);
            }
            requests.Sort((a, b) => a.priority < b.priority);
            // Up to 16 requests are taken from the end of the sorted list each pass.
            for (int i = 0; requests.Count > 0 && i < 16; i++)
            {
                // The final remaining request runs on this thread; others become worker jobs at
                // index i, which the loop below completes in order.
                if (requests.Count < 2)
                {
                    DoRequest(requests[requests.Count - 1]);
                }
                else
                {
                    var _request = requests[requests.Count - 1];
                    thread_references[i] = Main.Workers.background_tasks.Add(() => DoRequest(_request), true);
                }
                requests.RemoveAt(requests.Count - 1);
            }
            // Stops at the first empty entry since jobs are stored from index 0.
            for (int i = 0; i < thread_references.Length; i++)
            {
                if (thread_references[i] == null)
                    break;

                thread_references[i].Complete(Main.Workers.background_tasks.PerformAction);
                thread_references[i] = null;
            }
        }

        private void MarkUsage(LookupRequest request)
        {
            for (int i = 0; i < target_items.Length; i++)
            {
                if (target_items[i].valid && target_items[i].size == request.size && target_items[i].x == request.x && target_items[i].y == request.y)
                {
                    target_items[i].usage = 0;
                    return;
                }
            }
        }
        /// <summary>
        /// Runs on a worker or the update thread. An image already in the atlas only needs its
        /// lookup texels rewritten on the graphics thread; otherwise the chunk renders a texture at
        /// the requested size and the upload is queued while holding the target monitor, so Dispose
        /// cannot free the textures in between.
        /// </summary>
        private void DoRequest(LookupRequest request)
        {
            for (int j = 0; j < target_items.Length; j++)
            {
                if (target_items[j].valid && target_items[j].size == request.size && target_items[j].x == request.x && target_items[j].y == request.y)
                {
                    target_items[j].usage = 0;
                    lock (tasks)
                        if (target != null)
                            tasks.Add(GraphicsWrap.AddTask(() => { if (!ready_to_dispose) RenderLookup(j); }, true));
                    return;
                }
            }

            TextureData texture = null;
            // Sizes other than 1, 2, 4, 8 and 16 leave texture null.
            if (request.size == 1)
                texture = request.chunk.GetTexture1(request.offset);
            else if (request.size == 2)
                texture = request.chunk.GetTexture2(request.offset);
            else if (request.size == 4)
                texture = request.chunk.GetTexture4(request.offset);
            else if (request.size == 8)
                texture = request.chunk.GetTexture8(request.offset);
            else if (request.size == 16)
                texture = request.chunk.GetTexture16(request.offset);
            if (target != null && !ready_to_dispose)
            {
                //Do this as soon as possible.
                while (target != null && !Monitor.TryEnter(target))
                {
                    // On the main thread graphics work is flushed while waiting, otherwise the
                    // thread yields; disposal ends the wait.
                    if (GraphicsWrap.MainThread())
                        GraphicsWrap.Flush(5, 0);
                    else Thread.Sleep(0);
                    if (ready_to_dispose)
                        return;
                }
                if (ready_to_dispose)
                {
                    Monitor.Exit(target);
                    return;
                }
                lock (tasks)
                    tasks.Add(GraphicsWrap.AddTask(() => AddTexture(texture, request.x, request.y, request.size), true));
                Monitor.Exit(target);
            }
        }
        /// <summary>
        /// Writes the lookup texels of the evicted entry 'from' to sample slot 'to' at scale type
        /// 1, and refreshes that slot's usage.
        /// </summary>
        private void RenderBackupLookup(int from, int to)
        {
            target_items[to].usage = 0;
            LookupReference f = target_items[from];
            int width = (Size / resolution);
            int cx = to % width;
            int cy = to / width;
            int type = 1;

            int l = f.size * f.size * 4;
            byte[] d = new byte[l];
            for (int i = 0; i < l; i += 4)
            {
                d[i + 0] = (byte)cx;
                d[i + 1] = (byte)cy;
                d[i + 2] = (byte)type;
                d[i + 3] = 1;
            }
            lookup.Texture2D.SetData(0, new Rectangle(f.x, f.y, f.size, f.size), d, 0, d.Length);
        }
        /// <summary>
        /// Points the entry's square of lookup texels at its slot: each texel stores slot column,
        /// row, a scale type of 16/size (size 16 gives 1, size 1 gives 16) and 1. Skipped when
        /// target_sizes already records this size over the whole square.
        /// </summary>
        private void RenderLookup(int id)
        {
            target_items[id].usage = 0;
            LookupReference e = target_items[id];
            int width = Size / resolution;
            if (LookupIsValid(e.x + e.y * width * 8, e.size))
                return;
            int cx = id % width;
            int cy = id / width;
            int type = 1;
            if (e.size == 8)
                type = 2;
            if (e.size == 4)
                type = 4;
            else if (e.size == 2)
                type = 8;
            else if (e.size == 1)
                type = 16;

            int l = e.size * e.size * 4;
            byte[] d = new byte[l];
            for (int j = 0; j < l; j += 4)
            {
                d[j + 0] = (byte)cx;
                d[j + 1] = (byte)cy;
                d[j + 2] = (byte)type;
                d[j + 3] = 1;
            }
            lookup.Texture2D.SetData(0, new Rectangle(e.x, e.y, e.size, e.size), d, 0, d.Length);
        }
        private void DiscardSize(int id, byte size)
        {
            int twidth = Size / resolution * 8;
            for (int a = 0; a < size; a++)
            {
                for (int b = 0; b < size; b++)
                {
                    target_sizes[id + b + a * twidth] = 0;
                }
            }
        }
        /// <summary>
        /// Records size wherever a texel differs; returns true only if nothing had to change.
        /// </summary>
        private bool LookupIsValid(int id, byte size)
        {
            bool valid = true;
            int twidth = Size / resolution * 8;
            for (int i = 0; i < size; i++)
            {
                for (int j = 0; j < size; j++)
                {
                    if (target_sizes[id + j + i * twidth] != size)
                    {
                        target_sizes[id + j + i * twidth] = size;
                        valid = false;
                    }
                }
            }
            return valid;
        }
        /// <summary>
        /// Read-only variant; a fully covered request also refreshes the matching slot's usage.
        /// </summary>
        private bool LookupIsValidCheckOnly(int id, LookupRequest request)
        {
            int twidth = Size / resolution * 8;
            for (int i = 0; i < request.size; i++)
            {
                for (int j = 0; j < request.size; j++)
                {
                    if (target_sizes[id + j + i * twidth] != request.size)
                    {
                        return false;
                    }
                }
            }
            MarkUsage(request);
            return true;
        }
        /// <summary>
        /// Rejects a request already queued for the same chunk, offset and size, raising that one's
        /// priority up to 255, and one whose area is already shown at that size.
        /// </summary>
        private bool RequestIsValid(LookupRequest request)
        {
            for (int i = 0; i < requests.Count; i++)
            {
                if (requests[i].size == request.size && requests[i].offset == request.offset && requests[i].chunk == request.chunk)
                {
                    if (requests[i].priority < byte.MaxValue)
                        requests.Items[i].priority++;
                    return false;
                }
            }
            return !LookupIsValidCheckOnly(request.x + request.y * (Size / resolution * 8), request);
        }

        private void GenerateTextures(GameEngine engine)
        {
            if (target != null)
                return;
            // One lookup texel per eighth of a slot per axis, e.g. 256 by 256 for 32 slots per
            // row.
            target = new Texture2DR(engine.Device, Size, Size, false);
            lookup = new Texture2DR(engine.Device, Size / resolution * 8, Size / resolution * 8, false);
        }
        private void SortUsage()
        {
            QuickSort.Sort(usage_sort, 0, usage_sort.Length - 1, Compare);
        }
        /// <summary>
        /// Orders slots by ascending usage counter.
        /// </summary>
        private bool Compare(int a, int b)
        {
            return target_items[a].usage < target_items[b].usage;
        }
    }
}
