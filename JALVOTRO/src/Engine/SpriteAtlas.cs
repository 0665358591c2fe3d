/*
 * Packs many sprite images into one square render target that is divided into a row-major grid of
 * square chunks. Sprites register for a slot, and Insert places one by trying each chunk's Insert,
 * then each chunk's HardInsert, then growing the texture by one chunk width when allowed, and
 * finally clearing the lowest-weight chunk and placing the evicted sprites again. Placing a sprite
 * queues a graphics task that uploads its pixels; pending tasks are kept in a list and completed
 * before unloading, reloading or disposing. Update decays each sprite's usage, and EndUpdate
 * places up to 20 used sprites that have no position yet. Settings come from a definition, from
 * the name constructor's defaults, or from a saved stream, and a second atlas with an already
 * registered name only re-initializes the existing one.
 */
using JALVOTRO.Drawing;
using JALVOTRO.Utility;
using PriraVio.DefReader;
using PriraVio.Image;
using PriraVio.Threading;
using PriraVio.Utility;
using System;
using System.Linq;
using System.Reflection.Emit;
using System.Threading;

namespace JALVOTRO.Engine
{
    public class SpriteAtlas : IDisposable, IDataSave
    {
        /// <summary>
        /// Sparse store of registered sprites; Register returns the slot index.
        /// </summary>
        SpacedArray<AtlasSpriteTexture> items;
        /// <summary>
        /// Grid of chunks in row-major order: index = x + y * (Width / Chunk_size).
        /// </summary>
        AtlasChunk[] chunks;

        /// <summary>
        /// Texture side length in chunks when loading; Resize receives initial_size * Chunk_size
        /// pixels.
        /// </summary>
        int initial_size;
        bool resize;
        int padding;

        /// <summary>
        /// Upload tasks queued by Load, drained by FlushTasks.
        /// </summary>
        GrowArray<ActionReference> tasks;

        public int Max_size { get; private set; }
        public string Name { get; private set; }
        public int Chunk_size { get; private set; }
        public TextureData Texture_data { get; private set; }
        public DrawTexture Draw_texture { get; private set; }

        public string Saving_section => "Atlas";
        public string Type_name => "atlas";

        public int Width => Texture_data.Width;
        public int Height => Texture_data.Height;
        /// <summary>
        /// Size of one pixel in texture coordinates, for example 1/1024 on each axis for a
        /// 1024-pixel texture.
        /// </summary>
        public Microsoft.Xna.Framework.Vector2 Texel => new Microsoft.Xna.Framework.Vector2(1f / Width, 1f / Height);


        /// <summary>
        /// Leaves items and settings unset; SetData fills them.
        /// </summary>
        public SpriteAtlas()
        {
            tasks = new GrowArray<ActionReference>(8);
        }
        /// <summary>
        /// If an atlas with this name is already registered, that atlas takes the new settings and
        /// this instance stays unregistered, with items left null.
        /// </summary>
        public SpriteAtlas(DefValueArray definition, GameEngine engine)
        {
            Name = definition.Name;
            tasks = new GrowArray<ActionReference>(8);

            lock (engine.Data.atlases)
            {
                for (int a = 0; a < engine.Data.atlases.Count; a++)
                {
                    if (engine.Data.atlases[a].Name == definition.Name)
                    {
                        engine.Data.atlases[a].Initialize(definition);
                        return;
                    }
                }

                engine.Data.atlases.Add(this);
            }

            items = new SpacedArray<AtlasSpriteTexture>(8);

            Initialize(definition);
        }
        /// <summary>
        /// Defaults match those read in Initialize. This constructor registers the atlas without
        /// checking for an existing name.
        /// </summary>
        public SpriteAtlas(string name, GameEngine engine)
        {
            tasks = new GrowArray<ActionReference>(8);
            Name = name;

            Chunk_size = 512;
            initial_size = 1;
            resize = false;
            padding = 1;
            items = new SpacedArray<AtlasSpriteTexture>(8);

            Max_size = GetPlatformMaxSize();

            lock (engine.Data.atlases)
            {
                engine.Data.atlases.Add(this);
            }
        }

        /// <summary>
        /// Halves each positive usage, removing at least 1, so usage goes 10, 5, 3, 2, 1, 0. If
        /// another thread holds the items lock, this frame's decay is skipped.
        /// </summary>
        public void Update(GameEngine engine)
        {
            if (Monitor.TryEnter(items))
            {
                for (int a = 0; a < items.Count; a++)
                {
                    if (items[a] != null && items[a].usage > 0)
                    {
                        items[a].usage -= Math.Max(1, (items[a].usage / 2));
                    }
                }

                Monitor.Exit(items);
            }
        }
        /// <summary>
        /// Returns without work when another thread holds the atlas, as Reload and Unload do while
        /// they run.
        /// </summary>
        public void EndUpdate(GameEngine engine)
        {
            if (Monitor.TryEnter(this))
            {
                lock (this)
                {
                    EndUpdateThread(engine);
                }

                Monitor.Exit(this);
            }
        }

        public void OverrideInitialSize(int initial_size_override) => initial_size = initial_size_override;
        /// <summary>
        /// Pending uploads are completed first, so no queued write lands in a texture that is about
        /// to be replaced. Force makes Resize rebuild the texture even when the width is unchanged.
        /// </summary>
        public void Reload(GameEngine engine, int initial_size_override = -1)
        {
            FlushTasks();
            Monitor.Enter(this);

            Unload(engine);

            if (initial_size_override != -1) initial_size = initial_size_override; 
            Resize(initial_size * Chunk_size, engine, true);

            Preload(engine);
            Monitor.Exit(this);
        }

        /// <summary>
        /// Queues the initial resize and the preload as graphics tasks. On the main thread each
        /// task is completed with a flush callback; any other thread blocks until both tasks are
        /// done.
        /// </summary>
        public void EndLoad(GameEngine engine)
        {
            var task = Utility.GraphicsWrap.AddTask(() =>
            {
                Resize(initial_size * Chunk_size, engine);
            }, true);

            if (Utility.GraphicsWrap.MainThread())
                task.Complete(() => Utility.GraphicsWrap.Flush(1, 0));

            var task2 = Utility.GraphicsWrap.AddTask(() =>
            {
                Preload(engine);
            }, true);

            if (Utility.GraphicsWrap.MainThread())
                task2.Complete(() => Utility.GraphicsWrap.Flush(1, 0));
            if (!Utility.GraphicsWrap.MainThread())
            {
                task.WaitForComplete();
                task2.WaitForComplete();
            }
        }
        /// <summary>
        /// Clears every chunk's placements, each under that chunk's own lock; the texture itself is
        /// kept.
        /// </summary>
        public void Unload(GameEngine engine)
        {
            FlushTasks();
            Monitor.Enter(this);

            if (chunks != null)
            {
                for (int a = 0; a < chunks.Length; a++)
                {
                    lock (chunks[a])
                    {
                        chunks[a].Clear();
                    }
                }
            }

            Monitor.Exit(this);
        }

        public int Register(AtlasSpriteTexture item)
        {
            return items.Add(item);
        }
        /// <summary>
        /// Ignores sprites owned by another atlas, and calls made while no texture exists.
        /// </summary>
        public void Unregister(AtlasSpriteTexture item)
        {
            if (item.Atlas != this || Texture_data == null)
                return;

            items.RemoveAt(item.ID);
            Unload(item);
        }
        /// <summary>
        /// Finds the chunk from the sprite's offset: with Chunk_size 512 and Width 1024 there are 2
        /// chunks per row, so offset (600, 700) gives 1 + 1 * 2 = 3.
        /// </summary>
        public void Unload(AtlasSpriteTexture item)
        {
            if (!item.Loaded) return;

            int c_id = (item.Offset.X / Chunk_size) + ((item.Offset.Y / Chunk_size) * (Width / Chunk_size));
            lock (chunks[c_id])
            {
                chunks[c_id].Unload(item);
            }
        }
        /// <summary>
        /// A null items field marks the atlas as disposed, so later calls return at once. Queued
        /// uploads are completed before the texture is disposed.
        /// </summary>
        public void Dispose()
        {
            if (items == null)
                return;

            FlushTasks();
            Texture_data?.Dispose();
            Texture_data = null;

            for (int a = 0; a < items.Count; a++)
            {
                items[a]?.Dispose();
            }

            items = null;
        }

        /// <summary>
        /// Walks backward so RemoveAt does not shift unvisited entries.
        /// </summary>
        void ClearTasks()
        {
            for (int a = tasks.Count - 1; a >= 0; a--)
            {
                if (tasks[a].Finished)
                    tasks.RemoveAt(a);
            }
        }
        void FlushTasks()
        {
            for (int a = 0; a < tasks.Count; a++)
            {
                tasks[a].Complete(() => Utility.GraphicsWrap.Flush(1, 0));
            }
            tasks.Clear();
        }

        /// <summary>
        /// Returns true once a position is found and the upload is queued, not when the pixels are
        /// written. Sprites larger than a chunk on either side, already placed, or mid-upload are
        /// rejected. The full flag is false in the eviction pass's own calls, so placing evicted
        /// sprites again never clears another chunk.
        /// </summary>
        bool Insert(AtlasSpriteTexture item, GameEngine engine, bool full = true)
        {
            if (item.Real_width > Chunk_size || item.Real_height > Chunk_size || item.Loaded || item.loading)
                return false;

            for (int a = 0; a < chunks.Length; a++)
            {
                lock (chunks[a])
                {
                    var need = chunks[a].Insert(item, padding);

                    if (!need.HasValue)
                        continue;

                    Load(item, need.Value.x, need.Value.y);
                    return true;
                }
            }

            // Pending uploads are completed before the HardInsert pass and again before growing.
            FlushTasks();
            for (int a = 0; a < chunks.Length; a++)
            {
                lock (chunks[a])
                {
                    var need = chunks[a].HardInsert(item, padding);
                    if (!need.HasValue)
                        continue;

                    Load(item, need.Value.x, need.Value.y);
                    return true;
                }
            }

            FlushTasks();

            // Growth adds one chunk per side: 1024 + 512 = 1536 gives a 3 by 3 grid. The resize
            // runs as a graphics task, and the retry then sees the new empty chunks; growth stops
            // at Max_size or 16384.
            int new_size = Width + Chunk_size;
            if (resize && new_size <= Math.Min(Max_size, 16384))
            {
                var task = Utility.GraphicsWrap.AddTask(() =>
                {
                    Resize(new_size, engine);
                }, true);

                task.WaitForComplete(Utility.GraphicsWrap.FlushOrIgnore);

                return Insert(item, engine, true);
            }

            // Last resort: empty the lowest-weight chunk, put the new sprite there, then place
            // evicted sprites with positive usage in other chunks without eviction, falling back
            // to this chunk. Evicted sprites with zero usage are not placed again.
            if (chunks.Length > 1 & full)
            {
                var chunk = GetWorstChunk();
                lock (chunk)
                {
                    var items = chunk.GetItemsAndClear();
                    var res = chunk.Insert(item, padding);

                    if (res.HasValue)
                    {
                        Load(item, res.Value.x, res.Value.y);
                    }

                    for (int a = 0; a < items.Length; a++)
                    {
                        if (items[a].usage > 0 && !Insert(items[a], engine, false))
                        {
                            var save = chunk.Insert(items[a], padding);
                            if (save.HasValue)
                            {
                                Load(items[a], save.Value.x, save.Value.y);
                            }
                        }
                    }

                    return res.HasValue;
                }
            }

            return false;
        }
        /// <summary>
        /// Lowest Weight wins; on a tie the earlier chunk is kept.
        /// </summary>
        AtlasChunk GetWorstChunk()
        {
            AtlasChunk chunk = chunks[0];
            for (int a = 1; a < chunks.Length; a++)
            {
                if (chunk.Weight > chunks[a].Weight)
                    chunk = chunks[a];
            }

            return chunk;
        }

        /// <summary>
        /// Pixels are read and premultiplied on the calling thread. The loading flag makes Insert
        /// reject this sprite until LoadMainThread clears it.
        /// </summary>
        void Load(AtlasSpriteTexture item, int x, int y)
        {
            var data = item.GetFromFile();
            data.Premultiply();

            item.loading = true;
            tasks.Add(Utility.GraphicsWrap.AddTask(() => LoadMainThread(item, data, x, y), true));
        }
        /// <summary>
        /// Writes the pixels into the sprite's rectangle, then records the offset that Unload uses
        /// to find its chunk.
        /// </summary>
        void LoadMainThread(AtlasSpriteTexture item, TextureData data, int x, int y)
        {
            Texture_data.Texture_safe.SetData(0, new Microsoft.Xna.Framework.Rectangle(x, y, item.Real_width, item.Real_height), data.GetData(), 0, data.GetData().Length);
            item.SetOffset(new Microsoft.Xna.Framework.Point(x, y));
            item.loading = false;
        }

        /// <summary>
        /// Does nothing when the width already matches and force is false, or when size exceeds
        /// 16384. The new texture is bound as the render target so InsertOld can draw into it, and
        /// the previous targets are restored afterward. When the new grid has fewer slots than the
        /// old one, the old chunks are dropped. Empty slots then get fresh chunks: with size 1536
        /// and Chunk_size 512, c_l is 3 and slot 5 becomes x 2, y 1, at pixel (1024, 512).
        /// </summary>
        void Resize(int size, GameEngine engine, bool force = false)
        {
            if ((Texture_data != null && Texture_data.Texture_safe.Width == size && !force) || size > 16384)
                return;

            int c_l = size / Chunk_size;
            lock (engine.Device)
            {
                TextureData old_texture = Texture_data;
                Texture_data = new TextureData(new Microsoft.Xna.Framework.Graphics.RenderTarget2D(engine.Device, size, size));
                Draw_texture = new DrawTexture(Texture_data);

                var targets = engine.Device.GetRenderTargets();

                engine.Device.SetRenderTarget(Draw_texture.Render_target);
                engine.Device.Clear(Microsoft.Xna.Framework.Color.Transparent);

                AtlasChunk[] old_chunks = chunks;
                chunks = new AtlasChunk[(size / Chunk_size) * (size / Chunk_size)];

                if (old_chunks != null && old_chunks.Length <= chunks.Length)
                {
                    InsertOld(old_chunks, old_texture, engine);
                }

                old_texture?.Dispose();
                engine.Device.SetRenderTargets(targets);
            }

            for (int a = 0; a < chunks.Length; a++)
            {
                if (chunks[a] == null)
                {
                    int x = a % c_l;
                    int y = a / c_l;

                    chunks[a] = new AtlasChunk(new AtlasRectangle(x * Chunk_size, y * Chunk_size, Chunk_size, Chunk_size));
                }
            }
        }
        /// <summary>
        /// Remaps old grid indices to the new row width: in a 2 by 2 to 3 by 3 grow, old slot 3 (x
        /// 1, y 1) moves to 1 + 1 * 3 = 4. The old texture is then drawn as two triangles at the
        /// origin with a projection sized to the new texture, so every pixel keeps its coordinates
        /// and stored offsets stay valid.
        /// </summary>
        void InsertOld(AtlasChunk[] old, TextureData old_texture, GameEngine engine)
        {
            int final_chunk_length = Width / Chunk_size;
            int old_chunk_length = (int)Math.Sqrt(old.Length);

            for (int a = 0; a < old.Length; a++)
            {
                int x = a % old_chunk_length;
                int y = a / old_chunk_length;

                chunks[x + y * final_chunk_length] = old[a];
            }

            engine.Data.D_shader.SetMatrix(Microsoft.Xna.Framework.Matrix.CreateOrthographicOffCenter(0, Width, Height, 0, 0f, 100f));
            engine.Data.D_shader.Effect.CurrentTechnique.Passes[0].ApplyNew();

            engine.Device.RasterizerState = Microsoft.Xna.Framework.Graphics.RasterizerState.CullNone;
            engine.Device.Textures[0] = old_texture.Texture_safe;

            var bounds = new Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture[]
            {
                    new Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture(new Microsoft.Xna.Framework.Vector3(0, 0, 0), Microsoft.Xna.Framework.Color.White, new Microsoft.Xna.Framework.Vector2(0, 0)),
                    new Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture(new Microsoft.Xna.Framework.Vector3(old_texture.Width, 0, 0), Microsoft.Xna.Framework.Color.White, new Microsoft.Xna.Framework.Vector2(1, 0)),
                    new Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture(new Microsoft.Xna.Framework.Vector3(old_texture.Width, old_texture.Height, 0), Microsoft.Xna.Framework.Color.White, new Microsoft.Xna.Framework.Vector2(1, 1)),
                    new Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture(new Microsoft.Xna.Framework.Vector3(0, 0, 0), Microsoft.Xna.Framework.Color.White, new Microsoft.Xna.Framework.Vector2(0, 0)),
                    new Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture(new Microsoft.Xna.Framework.Vector3(old_texture.Width, old_texture.Height, 0), Microsoft.Xna.Framework.Color.White, new Microsoft.Xna.Framework.Vector2(1, 1)),
                    new Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture(new Microsoft.Xna.Framework.Vector3(0, old_texture.Height, 0), Microsoft.Xna.Framework.Color.White, new Microsoft.Xna.Framework.Vector2(0, 1))
            };
            engine.Device.DrawUserPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList, bounds, 0, bounds.Length / 3, Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture.VertexDeclaration);
        }
        /// <summary>
        /// Defaults here match the name constructor.
        /// </summary>
        void Initialize(DefValueArray definition)
        {
            Chunk_size = definition.GetInt("chunk_size", 512);
            initial_size = definition.GetInt("size", 1);
            resize = definition.GetBool("resize", false);
            padding = definition.GetInt("padding", 1);
            Max_size = definition.GetInt("max_size", GetPlatformMaxSize());
        }
        /// <summary>
        /// Scans from the highest slot down, including empty capacity slots. Only used sprites with
        /// a negative X offset are tried, and each attempt counts toward the limit of 20 per call,
        /// whether or not it succeeds.
        /// </summary>
        void EndUpdateThread(GameEngine engine)
        {
            for (int a = items.Capacity - 1, b = 20; a >= 0 && b > 0; a--)
            {
                if (items[a] != null && items[a].usage > 0 && items[a].Offset.X < 0)
                {
                    Insert(items[a], engine);
                    b--;
                }
            }
        }
        /// <summary>
        /// Collects preload sprites that are not yet placed, orders them by pixel area through
        /// GrowArray's Sort comparer, then inserts them in that order.
        /// </summary>
        void Preload(GameEngine engine)
        {
            GrowArray<AtlasSpriteTexture> sort = new GrowArray<AtlasSpriteTexture>(8);

            for (int a = 0; a < items.Count; a++)
            {
                if (items[a] != null && items[a].Preload && !items[a].Loaded)
                    sort.Add(items[a]);
            }

            if (sort.Count > 1)
            {
                sort.Sort((a, b) => a.Width * a.Height > b.Width * b.Height);
            }

            for (int a = 0; a < sort.Count; a++)
            {
                Insert(sort[a], engine);
            }
        }

        /// <summary>
        /// Same value as the fixed caps in Insert and Resize.
        /// </summary>
        int GetPlatformMaxSize()
        {
            return 16384;
        }

        /// <summary>
        /// Field order here must match the reads in SetData and Initialize: name first, then chunk
        /// size, initial size, resize, padding, max size.
        /// </summary>
        public void GetData(DataSavingHeader header, DataSavingSection section)
        {
            var s_stream = section.S_Stream;

            s_stream += Name;
            s_stream += Chunk_size;
            s_stream += initial_size;
            s_stream += resize;
            s_stream += padding;
            s_stream += Max_size;
        }
        /// <summary>
        /// Works like the definition constructor: when the name is already registered, the existing
        /// atlas reads the rest of the stream and this one stays unregistered.
        /// </summary>
        public void SetData(DataSavingHeader header, DataSavingSection section)
        {
            var r_stream = section.R_Stream;

            Name = (string)r_stream;

            lock (header.Engine.Data.atlases)
            {
                for (int a = 0; a < header.Engine.Data.atlases.Count; a++)
                {
                    if (header.Engine.Data.atlases[a].Name == Name)
                    {
                        header.Engine.Data.atlases[a].Initialize(header, section);
                        return;
                    }
                }

                header.Engine.Data.atlases.Add(this);
            }

            items = new SpacedArray<AtlasSpriteTexture>(8);

            Initialize(header, section);
        }
        void Initialize(DataSavingHeader header, DataSavingSection section)
        {
            var r_stream = section.R_Stream;

            Chunk_size = (int)r_stream;
            initial_size = (int)r_stream;
            resize = (bool)r_stream;
            padding = (int)r_stream;
            Max_size = (int)r_stream;
        }
    }
}
