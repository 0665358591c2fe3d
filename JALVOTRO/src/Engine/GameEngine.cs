/*
 * Sets up and runs a MonoGame-based engine. GameEngine owns the window control, input, graphics
 * device manager, UI, sound, metrics and a list of scenes. GameEngineData holds every loaded asset
 * list and the per-frame hooks. GameEngineLoader walks a data path and its mods, reads .define
 * files into definitions, and turns them into assets or load data. Calls must come in order: the
 * constructor, then Initialise, then Load, which runs Data.Initialise and then LoadEnd. Until both
 * have run, Update returns at once and Draw only flushes GraphicsWrap; scene index 0 is the main
 * scene and each scene's ID equals its list position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriraVio.Utility;
using JALVOTRO.UI;
using JALVOTRO.Utility;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PriraVio.DefReader;
using PriraVio.Threading;
using JALVOTRO.Drawing.FreeType;
using JALVOTRO.Drawing;
using Microsoft.Xna.Framework.Content;
using System.Security.Cryptography;
using System.Collections.Concurrent;

namespace JALVOTRO.Engine
{
    /// <summary>
    /// Game engine tool that holds all game information.
    /// </summary>
    public class GameEngine : IDisposable
    {
        /// <summary>
        /// Every constructor overwrites this, so it refers to the most recently constructed engine.
        /// </summary>
        public static GameEngine Last
        {
            get; private set;
        }

        public PlatformWindowControl Window_control
        {
            get; private set;
        }

        public GameEngineData Data
        {
            get; private set;
        }

        /// <summary>
        /// Static and shared by all engines; only the first constructor creates it, with -1.
        /// GameEngineData queues atlas updates on it during Draw.
        /// </summary>
        public static ThreadWorkers Workers
        {
            get;
            private set;
        }

        public InputMouse Mouse
        {
            get; private set;
        }

        public InputKey Keys
        {
            get; private set;
        }

        public InputTouch Touch
        {
            get; private set;
        }

        /// <summary>
        /// Reads through Keys, so it is only usable after Initialise has assigned Keys.
        /// </summary>
        public InputGamePadManager Gamepad
        {
            get
            {
                return Keys.Game_pad;
            }
        }

        public GraphicsDeviceManager Graphics
        {
            get; private set;
        }

        public GraphicsDevice Device
        {
            get
            {
                return Graphics.GraphicsDevice;
            }
        }

        public UIHandler UI
        {
            get; private set;
        }

        public SoundSystem Sound_system
        {
            get; private set;
        }

        public GameMetrics Metrics
        {
            get; private set;
        }

        public string Data_path
        {
            get; private set;
        }

        public string[] Constants
        {
            get; private set;
        }

        /// <summary>
        /// True once Initialise has created Window_control. Dispose does not clear Window_control,
        /// so a disposed engine still reports Initialized.
        /// </summary>
        public bool Initialized
        {
            get
            {
                return Window_control != null;
            }
        }

        /// <summary>
        /// Also needs UI, which LoadEnd creates and Dispose sets back to null; Update and Draw test
        /// this flag.
        /// </summary>
        public bool Loaded
        {
            get
            {
                return Initialized && UI != null;
            }
        }

        // Fields
        private GrowArray<Scene> scenes;


        /// <summary>
        /// Returns 0 while the scene list is null, which is before LoadEnd and after Dispose.
        /// </summary>
        public int Scenes
        {
            get
            {
                if (scenes == null)
                {
                    return 0;
                }

                return scenes.Count;
            }
        }

        /// <summary>
        /// Unlike Scenes, this reads the list without a null check, so it is valid only between
        /// LoadEnd and Dispose.
        /// </summary>
        public Scene Main_scene
        {
            get {
                if (scenes.Count <= 0)
                {
                    return null;
                }

                return scenes[0];
            }
        }


        /// <summary> Point represinting width and height of game window. </summary>
        public Point Size
        {
            // Built from the preferred back buffer values rather than the device's current size.
            // Update compares it with size_buffer to detect a resize.
            get
            {
                return new Point(Graphics.PreferredBackBufferWidth, Graphics.PreferredBackBufferHeight);
            }
        }

        /// <summary>
        /// The last size pushed to Data, UI and scenes. It starts at (0,0), so the first loaded
        /// Update triggers UpdateSizeChange whenever the preferred size is non-zero.
        /// </summary>
        private Point size_buffer;

        /// <summary>
        /// Touches no graphics device; the engine stays unusable until Initialise and Load have
        /// been called.
        /// </summary>
        public GameEngine(string[] constants = null)
        {
            GraphicsWrap.Initialise();
            Constants = constants;
            if (Workers == null)
            {
                Workers = new ThreadWorkers(-1);
            }
            Last = this;
        }

        /// <summary>
        /// A second call returns here, because Window_control is already set. The keys argument
        /// must be non-null, since InitialiseTyping is called on it.
        /// </summary>
        public void Initialise(GraphicsDeviceManager graphics, Game game, InputKey keys, ContentManager content)
        {
            if (Initialized)
            {
                return;
            }

            FreeFontSystem.TryLoadFreeType6();
            StateLog.Initialize();
            JALVOTRO.UI.Utility.PointerControl.Initialiaze(game);

            Graphics = graphics;
            Window_control = new PlatformWindowControl(Graphics, game.Window);
            Mouse = new InputMouse();
            // Here GameEngineData only stores the engine and content manager; assets are loaded
            // later by Load.
            Data = new GameEngineData(this, content);
            Keys = keys;
            Keys.InitialiseTyping(game);
            Touch = new InputTouch();
            Metrics = new GameMetrics();
        }
        /// <summary>
        /// Wraps the path in an EngineLoadSettings and takes the full load path.
        /// </summary>
        public void Load(string data_path)
        {
            Load(new EngineLoadSettings(data_path));
        }

        /// <summary>
        /// Ignored before Initialise. Data_path is assigned before Data.Initialise because that
        /// method reads engine.Data_path, both for debug.ini and as the loader's start path.
        /// </summary>
        public void Load(EngineLoadSettings settings)
        {
            if (!Initialized) return;

            Data_path = settings.data_path;
            Data.Initialise(this, settings);

            LoadEnd(Data_path);

            GraphicsWrap.FullFlush();
        }

        /// <summary>
        /// Runs once: a second call returns because UI is already set. It creates the scene list,
        /// with capacity 2, and gives the UI its starting size.
        /// </summary>
        public void LoadEnd(string data_path)
        {
            if (UI != null)
            {
                return;
            }

            Data_path = data_path;
            scenes = new GrowArray<Scene>(2);

            UI = new UIHandler(Device, Keys);
            UI.SizeChange(new Point(Graphics.PreferredBackBufferWidth, Graphics.PreferredBackBufferHeight));

            Sound_system = new SoundSystem();
            GraphicsWrap.Flush(1);
        }

        /// <summary>
        /// Releases resources used by GameEngine.
        /// </summary>
        public void Dispose()
        {
            // Does nothing unless Loaded. After it runs, UI is null, so Update and Draw return
            // early again. Initialise will not run again, because Initialized stays true.
            if (!Loaded)
            {
                return;
            }

            UI.Dispose();
            UI = null;
            for (int i = 0; i < scenes.Count; i++)
            {
                scenes[i].Dispose();
            }

            scenes = null;
            Data.Dispose();
            Data = null;
        }

        /// <summary>
        /// Update game logic
        /// </summary>
        /// <param name="game_time">Time since last update step.</param>
        public void Update(GameTime game_time, bool active, bool block_input = false)
        {
            // The steps run in this order: start hooks, resize check, sound, input, UI, scenes,
            // end hooks. Running the resize check first lets input and UI see the new bounds
            // within the same frame.
            if (!Loaded) return;

            //F2 debug stats toggle
            if (Keys.GetKey(Microsoft.Xna.Framework.Input.Keys.F2, Utility.KeyState.Pressed))
            {
                GameEngineStats.Toggle(this);
            }

            Metrics.StartUpdateLoop(game_time);

            Data.UpdateStart(this);

            if (size_buffer != Size)
            {
                UpdateSizeChange();
            }

            // TimeSpan.Milliseconds is only the millisecond part (0–999) of the elapsed time. A 16
            // ms frame gives 16 / 60 ≈ 0.267.
            Sound_system.Update(game_time.ElapsedGameTime.Milliseconds / 60.0f, Data);

            // Mouse, keys and touch read input only while the window is active and input is not
            // blocked.
            Mouse.Update(Window_control.current_bounds, active && !block_input);
            // Scales elapsed seconds by 60, so a frame of 1/60 s passes 1.0 and a frame of 1/30 s
            // passes 2.0.
            Keys.Update(active && !block_input, (float)game_time.ElapsedGameTime.TotalSeconds * 60);
            Touch.Update(Window_control.current_bounds, active && !block_input);

            // The UI receives input when there is no main scene, or when the main scene shows UI,
            // and in both cases only if input is not blocked.
            UI.Update(Mouse, game_time, ((Main_scene == null || Main_scene.show_ui) && !block_input));

            // Every scene is updated in index order, main scene first, even though Draw renders
            // only the main scene.
            for (int i = 0; i < scenes.Count; i++)
            {
                scenes[i].Update(game_time);
            }

            Data.UpdateEnd(this);
            Metrics.EndUpdateLoop();
        }

        public void Draw()
        {
            // Runs before the Loaded check, so it also runs during loading. The first argument is
            // 12 minus Fps_ms and Ups_ms: with 5 and 3 it is 4. The int cast truncates, and the
            // value goes negative when the two sum above 12.
            GraphicsWrap.Flush((int)(12.0f - Metrics.Fps_ms - Metrics.Ups_ms), 4);

            if (!Loaded) return;

            // The back buffer is selected before and after drawing, so a render target left set by
            // a scene or by the UI does not carry into the next frame.
            Device.SetRenderTarget(null);
            Metrics.StartDrawLoop(this);

            Data.DrawStart(this);

            // Only scene 0 is drawn. The UI draws over it only when show_ui is set, and it always
            // draws when there is no scene.
            if (Main_scene != null)
            {
                Main_scene.Draw();
                if (Main_scene.show_ui)
                {
                    UI.Draw();
                }
            }
            else
            {
                UI.Draw();
            }

            Data.DrawEnd(this);
            Metrics.EndDrawLoop(this);
            Device.SetRenderTarget(null);
        }

        /// <summary>
        /// CreateScene has already initialised the new scene and numbered it last. After the loop,
        /// the final UpdateScenesID makes its ID 0. Example: three scenes plus the new one make
        /// four; removing index 0 three times leaves only the new scene, with ID 0.
        /// </summary>
        public Scene CreateSceneAndClear(Scene scene)
        {
            CreateScene(scene);
            // The newly created scene sits last, so removing index 0 until one remains leaves only
            // it. Removed scenes are disposed here.
            while (scenes.Count > 1)
            {
                scenes[0].Dispose();
                scenes.RemoveAt(0);
            }

            UpdateScenesID();
            return scene;
        }


        /// <summary>
        /// Appends, so the new scene becomes main only when the list was empty. Its ID already
        /// equals its index when Initialise runs. The scene list must exist, so this needs LoadEnd.
        /// </summary>
        public Scene CreateScene(Scene scene)
        {
            scenes.AddSingle(scene);

            UpdateScenesID();

            scene.Initialise(this);

            return scene;
        }

        /// <summary>
        /// Set the main scene to a different scene
        /// </summary>
        /// <param name="id">Id of the scene.</param>
        public void SetMainScene(int id)
        {
            // Ids outside the range are ignored. The chosen scene moves to index 0 and the scenes
            // before it shift up one place, keeping their order. Example: [A,B,C] with id 2
            // becomes [C,A,B]; id 0 changes nothing.
            if (id >= 0 && id < scenes.Count)
            {
                var temp = scenes[id];
                for (int i = id; i > 0; i--)
                {
                    scenes[i] = scenes[i - 1];
                }
                scenes[0] = temp;
                UpdateScenesID();
            }
        }

        /// <summary>
        /// Delete a scene.
        /// </summary>
        public void DeleteScene(Scene scene)
        {
            // Removes and disposes only the first entry equal to the scene. A scene not in the
            // list is left untouched and is not disposed. Removing index 0 makes the next scene
            // the main one.
            for (int i = 0; i < scenes.Count; i++)
            {
                if (scenes[i] == scene)
                {
                    scenes.RemoveAt(i);
                    scene.Dispose();
                    UpdateScenesID();
                    return;
                }
            }
        }

        /// <summary>
        /// Keeps every scene's ID equal to its index. Each add, remove and reorder above calls it.
        /// </summary>
        private void UpdateScenesID()
        {
            for (int i = 0; i < scenes.Count; i++)
            {
                scenes[i].ID = i;
            }
        }

        /// <summary>
        /// Pushes the size to Data, UI and scenes even when it has not changed.
        /// </summary>
        public void ForceUpdateSizeChange()
        {
            UpdateSizeChange();
        }

        private void UpdateSizeChange()
        {
            // Stored first, so the next Update sees no difference and does not fire again. The
            // size then goes to Data, which does nothing, then to the UI, then to each scene.
            size_buffer = Size;
            Data.SizeChange();
            UI.SizeChange(size_buffer);
            scenes.Invoke(s => s.UpdateSizeChange());
        }
    }

    public class GameEngineData : IDisposable
    {
        /// <summary>
        /// Builds a new 0.1.1 value on each read. Save passes it to DataSavingHeader.
        /// </summary>
        public static PriraVio.Utility.Version Version
        {
            get
            {
                return new PriraVio.Utility.Version(0, 1, 1);
            }
        }

        /// <summary>
        /// Parent engine.
        /// </summary>
        public GameEngine Engine
        {
            get; private set;
        }

        public LoadCache Cache
        {
            get; private set;
        }

        /// <summary>
        /// Holds the ILoadData objects created by GameEngineLoader. Their names are unique, because
        /// the loader throws on a duplicate name.
        /// </summary>
        public GrowArray<ILoadData> load_data;
        internal GrowArray<GameFont> fonts;
        internal GrowArray<GameShader> shaders;
        readonly internal GrowArray<IGameTexture> textures;
        readonly internal GrowArray<ISpriteUI> sprites;
        /// <summary>
        /// Maps sprite names to indexes in sprites. LoadDefautls or GenerateSpritesHashset creates
        /// it; while it is null, GetSprite falls back to a linear scan.
        /// </summary>
        private HashSet<SpriteRef> sprites_hash;
        readonly internal GrowArray<GameMesh> meshes;
        internal GrowArray<SpriteAtlas> atlases;

        public DebugVariables Debug
        {
            get; private set;
        }

        public ContentManager Content
        {
            get; private set;
        }


        public GrowArray<IUpdateStart> Update_start
        {
            get;
            private set;
        }

        public GrowArray<IUpdateEnd> Update_end
        {
            get;
            private set;
        }

        /// <summary>
        /// The fixed slots filled by LoadDefautls are font 0, shaders 0 and 1, texture 0 and sprite
        /// 0. Save starts its loops past these slots so they are not written.
        /// </summary>
        public GameFont D_font
        {
            get
            {
                return fonts[0];
            }
        }

        public GameShader D_shader
        {
            get
            {
                return shaders[0];
            }
        }

        public GameShader D_shader_multi
        {
            get
            {
                return shaders[1];
            }
        }

        public ISpriteUI D_sprite_empty
        {
            get
            {
                return sprites[0];
            }
        }

        public int Textures
        {
            get
            {
                return textures.Count;
            }
        }
        public int Atlases
        {
            get
            {
                return atlases.Count;
            }
        }
        public int Meshes
        {
            get
            {
                return meshes.Count;
            }
        }

        /// <summary>
        /// Equality uses Name only. The hash comes from SpriteRef.GetHashCode, which is the Name
        /// hash, so the two agree. When two refs share a name, HashSet.Add keeps the first one
        /// added.
        /// </summary>
        private class SameSpriteComparer<T> : IEqualityComparer<T> where T : SpriteRef
        {
            public bool Equals(T a, T b)
            {
                return a.Name == b.Name;
            }

            public int GetHashCode(T node)
            {
                return node.GetHashCode();
            }
        }

        public class SpriteRef
        {
            public string Name
            {
                get; private set;
            }
            public int ID
            {
                get; private set;
            }

            public SpriteRef(string name, int id)
            {
                Name = name;
                ID = id;
            }

            /// <summary>
            /// Leaves ID at 0. It is used only as a lookup key, because the comparer ignores ID.
            /// </summary>
            public SpriteRef(string name)
            {
                Name = name;
            }

            public override int GetHashCode()
            {
                return Name.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                return Name == ((SpriteRef)obj).Name;
            }
        }

        /// <summary>
        /// Every list starts empty with capacity 8. The default assets and the sprite hash set are
        /// added later, when Initialise calls LoadDefautls.
        /// </summary>
        public GameEngineData(GameEngine engine, ContentManager content)
        {
            Content = content;
            Engine = engine;
            load_data = new GrowArray<ILoadData>(8);
            fonts = new GrowArray<GameFont>(8);
            shaders = new GrowArray<GameShader>(8);
            textures = new GrowArray<IGameTexture>(8);
            sprites = new GrowArray<ISpriteUI>(8);
            meshes = new GrowArray<GameMesh>(8);
            atlases = new GrowArray<SpriteAtlas>(8);
            Update_start = new GrowArray<IUpdateStart>(8);
            Update_end = new GrowArray<IUpdateEnd>(8);
        }

        /// <summary>
        /// Writes static state on DrawBatchSystem and DrawBatch for that vertex and draw type pair.
        /// The setting is therefore shared by every engine using the same pair.
        /// </summary>
        public void SetDefaultShader<T,D>(GameEngine engine, Effect effect) where T : struct, IVertexType where D : IDrawTexture
        {
            DrawBatchSystem<T,D>.SetUp(effect, engine.Device);
            DrawBatch<T, D>.device = engine.Device;
        }

        public void Dispose()
        {
            // Each list is disposed item by item and then cleared; sprites are only cleared.
            load_data.Invoke(f => f.Dispose());
            load_data.Clear();

            fonts.Invoke(f => f.Dispose());
            fonts.Clear();

            shaders.Invoke(s => s.Dispose());
            shaders.Clear();

            textures.Invoke(t => t.Dispose());
            textures.Clear();

            sprites.Clear();

            meshes.Invoke(m => m.Dispose());
            meshes.Clear();

            atlases.Invoke(a => a.Dispose());
            atlases.Clear();
        }

        /// <summary>
        /// A linear search that returns the first font with this name, or null if none matches.
        /// </summary>
        public GameFont GetFont(string name)
        {
            for (int i = 0; i < fonts.Count; i++)
            {
                if (fonts[i].Name == name)
                {
                    return fonts[i];
                }
            }
            return null;
        }

        public GrowArrayRead<ISpriteUI> GetSprites()
        {
            return sprites.GetReadOnly();
        }

        /// <summary>
        /// The check is for the exact runtime type, so subclasses such as panels are left out;
        /// GetPanels gathers those. Sprites with Block_gather set are skipped. Each call returns a
        /// new array.
        /// </summary>
        public GameSprite[] GetGameSprites()
        {
            var game_sprites = new GrowArray<GameSprite>(8);
            for (int i = 0; i < sprites.Count; i++)
            {
                if (sprites[i].GetType() == typeof(GameSprite))
                {
                    if (!((GameSprite)sprites[i]).Block_gather)
                    {
                        game_sprites.Add(sprites[i] as GameSprite);
                    }
                }
            }
            return game_sprites.ToArray();
        }

        public GamePanel[] GetPanels()
        {
            var game_panels = new GrowArray<GamePanel>(8);
            for (int i = 0; i < sprites.Count; i++)
            {
                if (sprites[i].GetType() == typeof(GamePanel))
                {
                    if (!((GamePanel)sprites[i]).Block_gather)
                    {
                        game_panels.Add(sprites[i] as GamePanel);
                    }
                }
            }
            return game_panels.ToArray();
        }

        /// <summary>
        /// Leaves out textures with Block_gather set. Each call returns a new array.
        /// </summary>
        public IGameTexture[] GetTextures()
        {
            var game_textures = new GrowArray<IGameTexture>(8);
            for (int i = 0; i < textures.Count; i++)
            {
                if (!textures[i].Block_gather)
                {
                    game_textures.Add(textures[i]);
                }
            }
            return game_textures.ToArray();
        }

        /// <summary>
        /// Needs sprites_hash to exist. Unlike GetSprite, it has no linear-scan fallback.
        /// </summary>
        public SpriteRef GetSpriteRef(string name)
        {
            SpriteRef sprite_ref;
            if (sprites_hash.TryGetValue(new SpriteRef(name), out sprite_ref))
            {
                return sprite_ref;
            }
            return null;
        }

        public void AddSprite(ISpriteUI sprite)
        {
            // The ref takes the current count as its ID, which is the slot the sprite is about to
            // fill: with 5 sprites, the new one gets ID 5. With a duplicate name, the hash keeps
            // the earlier ref, but the sprite is still appended.
            sprites_hash.Add(new SpriteRef(sprite.Name, sprites.Count));
            sprites.Add(sprite);
        }

        public void ReplaceSprite(ISpriteUI sprite, SpriteRef sprite_ref)
        {
            // Only the slot changes; the hash is left as it was. The new sprite is found under the
            // ref's name even if its own Name differs.
            sprites[sprite_ref.ID] = sprite;
        }

        public ISpriteUI GetSprite(string name)
        {
            if (sprites_hash != null)
            {
                SpriteRef sprite_ref;
                // With the hash present, a miss returns null without scanning the list.
                if (sprites_hash.TryGetValue(new SpriteRef(name), out sprite_ref))
                {
                    return sprites[sprite_ref.ID];
                }
                return null;
            }

            for (int i = 0; i < sprites.Count; i++)
            {
                if (sprites[i].Name == name)
                {
                    return sprites[i];
                }
            }
            return null;
        }

        public GameShader GetShader(string name)
        {
            for (int i = 0; i < shaders.Count; i++)
            {
                if (shaders[i].Name == name)
                {
                    return shaders[i];
                }
            }
            return null;
        }

        public GameMesh GetMesh(string name)
        {
            for (int i = 0; i < meshes.Count; i++)
            {
                if (meshes[i].Name == name)
                {
                    return meshes[i];
                }
            }
            return null;
        }

        public GameMesh[] GetMeshes()
        {
            return meshes.ToArray();
        }

        /// <summary>
        /// A null name gives null, but a name with no match throws FileNotFoundException.
        /// GetMesh(string) returns null in both cases.
        /// </summary>
        public GameMesh GetMeshCheck(string name)
        {
            if (name == null)
            {
                return null;
            }

            for (int i = 0; i < meshes.Count; i++)
            {
                if (meshes[i].Name == name)
                {
                    return meshes[i];
                }
            }

            throw new System.IO.FileNotFoundException("Mesh not found: " + name);
        }

        /// <summary>
        /// An index lookup; bounds handling is left to the GrowArray indexer.
        /// </summary>
        public GameMesh GetMesh(int id)
        {
            return meshes[id];
        }

        /// <summary>
        /// Returns the first matching index, or -1 when no mesh has the name.
        /// </summary>
        public int GetMeshID(string name)
        {
            for (int i = 0; i < meshes.Count; i++)
            {
                if (meshes[i].Name == name)
                {
                    return i;
                }
            }
            return -1;
        }

        public SpriteAtlas GetAtlas(string name)
        {
            for (int i = 0; i < atlases.Count; i++)
            {
                if (atlases[i].Name == name)
                {
                    return atlases[i];
                }
            }
            return null;
        }
        public SpriteAtlas GetAtlas(int id)
        {
            return atlases[id];
        }
        /// <summary>
        /// Returns the first atlas with this name, or -1 if none.
        /// </summary>
        public int GetAtlasID(string name)
        {
            for (int i = 0; i < atlases.Count; i++)
            {
                if (atlases[i].Name == name)
                {
                    return i;
                }
            }
            return -1;
        }

        public ILoadData GetLoadData(string name)
        {
            for (int i = 0; i < load_data.Count; i++)
            {
                if (load_data[i].Name == name)
                {
                    return load_data[i];
                }
            }
            return null;
        }
        public ILoadData GetLoadData(int id)
        {
            return load_data[id];
        }
        /// <summary>
        /// Returns the first index in load_data with this name, or -1 if none.
        /// </summary>
        public int GetLoadDataID(string name)
        {
            for (int i = 0; i < load_data.Count; i++)
            {
                if (load_data[i].Name == name)
                {
                    return i;
                }
            }
            return -1;
        }

        public IGameTexture GetTexture(string name)
        {
            for (int i = 0; i < textures.Count; i++)
            {
                if (textures[i].Name == name)
                {
                    return textures[i];
                }
            }
            return null;
        }

        /// <summary>
        /// A null name gives null, and an unknown name throws FileNotFoundException.
        /// </summary>
        public IGameTexture GetTextureCheck(string name)
        {
            if (name == null)
            {
                return null;
            }

            for (int i = 0; i < textures.Count; i++)
            {
                if (textures[i].Name == name)
                {
                    return textures[i];
                }
            }

            throw new System.IO.FileNotFoundException("Texture not found: " + name);
        }

        public IGameTexture GetTexture(int id)
        {
            return textures[id];
        }

        public int GetTextureID(string name)
        {
            for (int i = 0; i < textures.Count; i++)
            {
                if (textures[i].Name == name)
                {
                    return i;
                }
            }
            return -1;
        }

        public void TryReloadMeshes()
        {
            for (int i = 0; i < meshes.Count; i++)
            {
                meshes[i].TryReload();
            }
        }

        /// <summary>
        /// This rewrites each matching entity's ID to its position among entities of type T.
        /// Example: with load_data [A:T, B:other, C:T], A.ID becomes 0 and C.ID becomes 1. Calling
        /// it with another type that also matches these entities renumbers them again.
        /// </summary>
        public T[] GetEntities<T>() where T : ILoadData
        {
            var entities = new GrowArray<T>(8);
            for (int i = 0; i < load_data.Count; i++)
            {
                if (load_data[i] is T)
                {
                    T entity = (T)load_data[i];
                    entity.ID = entities.Count;
                    entities.Add(entity);
                }
            }
            return entities.ToArray();
        }

        /// <summary>
        /// Rebuilds from the whole sprite list in index order. When names repeat, the lowest index
        /// is the one kept.
        /// </summary>
        public void GenerateSpritesHashset()
        {
            if (sprites_hash == null)
            {
                sprites_hash = new HashSet<SpriteRef>(new SameSpriteComparer<SpriteRef>());
            } 
            else
            {
                sprites_hash.Clear();
            }

            for (int i = 0; i < sprites.Count; i++)
            {
                sprites_hash.Add(new SpriteRef(sprites[i].Name, i));
            }
        }

        /// <summary>
        /// Runs the hooks in the order they were registered, before any input or scene update.
        /// </summary>
        internal void UpdateStart(GameEngine engine)
        {
            for (int i = 0; i < Update_start.Count; i++)
            {
                Update_start[i].UpdateStart(engine);
            }
        }

        internal void UpdateEnd(GameEngine engine)
        {
            for (int i = 0; i < Update_end.Count; i++)
            {
                Update_end[i].UpdateEnd(engine);
            }
        }

        internal void DrawStart(GameEngine engine)
        {
            for (int i = 0; i < atlases.Count; i++)
            {
                // The index is copied into a local so that each queued closure keeps its own atlas
                // index instead of sharing the loop variable.
                int _i = i;
                GameEngine.Workers.background_tasks.Add(() => atlases[_i].Update(engine), false);
            }
            GameEngine.Workers.Run();

            // The shaders update on the calling thread after the queued atlas work has been handed
            // to Workers.Run.
            shaders.Invoke(s => s.Update(engine));
        }

        internal void DrawEnd(GameEngine engine)
        {
            for (int i = 0; i < atlases.Count; i++)
            {
                int _i = i;
                GameEngine.Workers.background_tasks.Add(() => atlases[_i].EndUpdate(engine), false);
            }
            GameEngine.Workers.Run();
        }

        /// <summary>
        /// Order matters here. The defaults are loaded first so they keep slots 0 and 1.
        /// Definitions are read and built before atlases and load data finish. The settings hooks
        /// run at the start, middle and end. The cache is saved last.
        /// </summary>
        internal void Initialise(GameEngine engine, EngineLoadSettings settings)
        { 
            StateLog.SetState("Started Data Loading", true);
            Cache = new LoadCache(this);

            LoadDefautls(engine);
            // The file name is appended directly to the path, so Data_path must end with a
            // separator.
            Debug = new DebugVariables($"{engine.Data_path}debug.ini");

            var loader = new GameEngineLoader(engine, settings, GetConstants(engine.Constants));
            settings.LoadStart(this);
            loader.StartLoad(engine.Data_path);
            loader.EndLoad();
            settings.LoadMiddle(this);
            atlases.Invoke(a => a.EndLoad(engine));

            for (int i = 0; i < load_data.Count; i++)
            {
                // Each entry gets its definition by its index and name; when the index path
                // misses, the definition is found by name in the merged list.
                load_data[i].EndLoad(loader.GetLoadDataDefinition(i, load_data[i].Name), this);
            }
            sprites.Invoke(s => s.EndLoad(this));
            settings.LoadEnd(this);

            Cache.Save(this);

            StateLog.SetState("Finished Data Loading", true);
            GraphicsWrap.Flush(1);
            
        }

        /// <summary>
        /// Replaces a null constants array with an empty one, so the loader never receives null.
        /// </summary>
        private string[] GetConstants(string[] engine)
        {
            if (engine != null)
            {
                return engine;
            }

            return new string[0];
        }

        /// <summary>
        /// Returns a new array with add appended: ["a"] and "b" give ["a","b"]; a null items gives
        /// ["b"].
        /// </summary>
        private string[] Combine(string[] items, string add)
        {
            if (items == null)
            {
                return new string[] { add };
            }

            string[] temp = new string[items.Length + 1];
            items.CopyTo(temp, 0);
            temp[items.Length] = add;
            return temp;
        }

        /// <summary>
        /// The hash set is created even on a repeat call. The early return on an existing font
        /// stops the defaults being added twice. LoadDefautls expects GetDefault and
        /// GetDefaultMulti to fill shaders 0 and 1 before the batches use them. The empty sprite is
        /// built over texture 0.
        /// </summary>
        public void LoadDefautls(GameEngine engine)
        {
            if (sprites_hash == null)
            {
                sprites_hash = new HashSet<SpriteRef>(new SameSpriteComparer<SpriteRef>());
            }

            if (fonts.Count > 0)
            {
                return;
            }

            fonts.Add(GameFont.GetDefault());

            GameShader.GetDefault(engine);
            GameShader.GetDefaultMulti(engine);
            SetDefaultShader<VertexPositionColorTexture, DrawTexture>(engine, shaders[0].Effect);
            SetDefaultShader<VertexPositionColor2Texture, DrawMultiTexture>(engine, shaders[1].Effect);

            GameTexture.GetEmpty(engine, Color.White, "texture_empty");

            new GameSprite(textures[0], engine, "sprite_empty");
        }

        /// <summary>
        /// GameEngine calls this on every resize; it does nothing.
        /// </summary>
        internal void SizeChange()
        {
        }

        public void Save(GameEngine engine, string path, ThreadWorkers workers)
        {
            if (!System.IO.Directory.Exists(path)) System.IO.Directory.CreateDirectory(path);

            DataSavingHeader header = new(engine, Version);

            // The loops start at 1 or 2 to skip the default slots. Textures are saved only if they
            // implement IDataSave. Atlases, meshes and load data are saved in full.
            for (int i = 1; i < fonts.Count; i++)
            {
                header.RegisterSection(fonts[i]);
            }
            for (int i = 2; i < shaders.Count; i++)
            {
                header.RegisterSection(shaders[i]);
            }
            for (int i = 0; i < atlases.Count; i++)
            {
                header.RegisterSection(atlases[i]);
            }
            for (int i = 1; i < textures.Count; i++)
            {
                if (textures[i] is IDataSave x)
                {
                    header.RegisterSection(x);
                }
            }
            // GameSprite entries, panels among them, reach the header; other ISpriteUI entries are
            // not saved here.
            for (int i = 1; i < sprites.Count; i++)
            {
                if (sprites[i] is GameSprite x)
                {
                    header.RegisterSection(x);
                }
            }
            for (int i = 0; i < meshes.Count; i++)
            {
                header.RegisterSection(meshes[i]);
            }
            for (int i = 0; i < load_data.Count; i++)
            {
                header.RegisterSection(load_data[i]);
            }
            header.Save(path, workers);
        }

        public void Load(GameEngine engine, string path, GameEngineLoader loader)
        {
            // Its whole effect comes from the DataSavingHeader constructor; the instance is not
            // kept. StartLoad calls this for the base path and for each mod.
            DataSavingHeader header = new(engine, path, loader);
        }

        public static bool FileExists(string path)
        {
            return System.IO.File.Exists(path);
        }

        public static System.IO.Stream GetStream(string path)
        {
            // Opens the file read-only; the caller owns the stream and must dispose it.
            return System.IO.File.OpenRead(path);
        }
    }

    public class GameEngineLoader
    {
        private readonly GameEngine engine;
        private EngineLoadSettings settings;
        /// <summary>
        /// Collects every top-level definition from the base path and the mods, in read order.
        /// Nothing is built from them until EndLoad.
        /// </summary>
        private GrowArray<DefValueArray> definitions;
        private GrowArray<DefValueArray> loaded_definitions;

        private string[] constants;
        private string[] mods;
        private EquationVariable[] variables;

        internal GameEngineLoader(GameEngine engine, EngineLoadSettings settings, string[] constants = null)
        {
            this.engine = engine;
            definitions = new GrowArray<DefValueArray>(8);
            loaded_definitions = new GrowArray<DefValueArray>(8);
            this.settings = settings;
            this.constants = constants;
            mods = settings.GetMods();
        }

        /// <summary>
        /// The index path applies only when id is above 0 and the name matches. Otherwise it
        /// returns the first definition with that name, or null if there is none.
        /// </summary>
        public DefValueArray GetLoadDataDefinition(int id, string name)
        {
            if (id > 0 && id < loaded_definitions.Count && loaded_definitions[id].Name == name)
            {
                return loaded_definitions[id];
            }

            for (int i = 0; i < definitions.Count; i++)
            {
                if (definitions[i].Name == name)
                {
                    return definitions[i];
                }
            }
            return null;
        }
        /// <summary>
        /// Merges into the first entry that has the same name, with both replace flags set. It
        /// appends only when no entry has that name.
        /// </summary>
        private void AddDefinition(DefValueArray definition)
        {
            for (int i = 0; i < definitions.Count; i++)
            {
                if (definitions[i].Name == definition.Name)
                {
                    definitions[i].AddOrReplaceInformation(definition, true, true);
                    return;
                }
            }
            definitions.Add(definition);
        }

        internal void StartLoad(string data_path, bool full = true)
        {
            // The variables are read before any parsing so that the definitions can use them. A
            // path that is not a directory is loaded as one file, and LoadFromFile throws
            // IOException if no such file exists.
            GetVariables(data_path);
            if (System.IO.Directory.Exists(data_path))
            {
                StateLog.SetState("Found Data Path", true);
                LoadFromPath(data_path, data_path);
            }
            else
            {
                StateLog.SetState("Invalid Data Path", true);
                LoadFromFile(data_path, data_path);
            }
            StateLog.SetState("Started Engine Load", true);
            engine.Data.Load(engine, data_path, this);
            StateLog.SetState("Finished Engine Load", true);
            if (full && mods.Length > 0)
            {
                StateLog.SetState("Started Mods Load", true);
                for (int i = 0; i < mods.Length; i++)
                {
                    StateLog.SetState(mods[i], true);
                    // Mods load with full set to false, so a mod's own path never starts a further
                    // round of mods. Each mod resets variables to its own files.
                    StartLoad(mods[i], false);
                }
                StateLog.SetState("Ended Mods Load", true);
            }
        }
        private void GetVariables(string path)
        {
            // Resets on every StartLoad call. Entries from variables.define come first, then the
            // "variables" child of header.define: 3 and 2 entries give 5, in that order. Both
            // paths are built by concatenation, so the path needs a trailing separator.
            variables = new EquationVariable[0];
            if (System.IO.File.Exists($"{path}variables.define"))
            {
                variables = DefValueParser.Get($"{path}variables.define", true).Variables;
            }
            if (System.IO.File.Exists($"{path}header.define"))
            {
                DefValueArray temp = DefValueParser.Get($"{path}header.define", true).GetChild("variables");
                if (temp != null)
                {
                    GrowArray<EquationVariable> temp_array = new GrowArray<EquationVariable>(variables.Length + temp.Variables.Length);
                    temp_array.Add(variables);
                    temp_array.Add(temp.Variables);
                    variables = temp_array.ToArrayOrSelf();
                }
            }
        }
        /// <summary>
        /// Files are read before subdirectories, recursing depth first. Origin stays the top-level
        /// path passed to StartLoad.
        /// </summary>
        private void LoadFromPath(string path, string origin)
        {
            string[] paths = System.IO.Directory.GetFiles(path);
            for (int i = 0; i < paths.Length; i++)
            {
                LoadFromFile(paths[i], origin);
            }

            paths = System.IO.Directory.GetDirectories(path);
            for (int i = 0; i < paths.Length; i++)
            {
                LoadFromPath(paths[i], origin);
            }
        }
        private void LoadFromFile(string path, string origin)
        {
            if (!System.IO.File.Exists(path))
            {
                throw new System.IO.IOException("Invalid path. " + path);
            }

            // The extension check is an exact, case-sensitive match, so any other file, including
            // ".DEFINE", is skipped silently.
            if (System.IO.Path.GetExtension(path) == ".define")
            {
                ReadDefinition(path, origin, engine);
            }
        }
        private void ReadDefinition(string path, string origin, GameEngine engine)
        {
            var collection = DefValueParser.GetChildren(path, true, null, constants, variables, false);
            for (int i = 0; i < collection.Length; i++)
            {
                // Each definition records the root path it came from as path_origin.
                collection[i].Values.Add(new DefValue() { name = "path_origin", value = origin });
                definitions.Add(collection[i]);
            }
        }

        internal void EndLoad()
        {
            // Every definition completes FinishLoading against the whole list before any of them
            // is built. This lets a definition refer to one that appears later.
            for (int i = 0; i < definitions.Count; i++)
            {
                definitions[i].FinishLoading(definitions);
            }
            for (int i = 0; i < definitions.Count; i++)
            {
                LoadDefinition(definitions[i]);
            }
        }
        private void LoadDefinition(DefValueArray definition)
        {
            string type = definition.GetString("type");
            // Built-in asset types stop here. Other types, or a missing type, go to the settings.
            // Objects that are not ILoadData are dropped.
            if (type != null && GetAsset(definition, type)) return;

            object data = settings.TryGetObject(type);
            if (data is ILoadData load_data)
            {
                AddDefinition(definition);
                load_data.Load(definition, engine.Data);
                // Load data with no name is loaded but not registered. A repeated name throws
                // after the second object has already loaded.
                if (load_data.Name != null)
                {
                    if (engine.Data.load_data.Contains(d => d.Name == load_data.Name))
                    {
                        throw new System.Exception("Data with name " + load_data.Name + " already exists.");
                    }

                    engine.Data.load_data.Add(load_data);
                }
            }
        }

        /// <summary>
        /// Built-in types return their parameterless constructor with load_data false. Any other
        /// type is looked up in the settings with load_data true.
        /// </summary>
        public System.Reflection.ConstructorInfo TryGetConstructor(string type, out bool load_data)
        {
            load_data = false;
            var temp = GetType(type);
            if (temp != null)
            {
                return temp.GetConstructor(Array.Empty<Type>());
            }
            load_data = true;
            return settings.TryGetConstructor(type);
        }

        private bool GetAsset(DefValueArray definition, string type)
        {
            Type temp = GetType(type);
            if (temp != null)
            {
                // The object is built through its (DefValueArray, GameEngine) constructor and is
                // not stored here. Any registration with the engine happens inside that
                // constructor.
                System.Object value = temp.GetConstructor(new Type[] { typeof(DefValueArray), typeof(GameEngine) }).Invoke(new object[] { definition, engine });
                return true;
            }

            return false;
        }
        private Type GetType(string type)
        {
            // Type names must match exactly, case included. Any other name returns null and falls
            // through to the settings.
            switch (type)
            {
                case "font":
                    return typeof(GameFont);
                case "sprite":
                    return typeof(GameSprite);
                case "panel":
                    return typeof(GamePanel);
                case "mesh":
                    return typeof(GameMesh);
                case "shader":
                    return typeof(GameShader);
                case "texture":
                    return typeof(GameTexture);
                case "atlas":
                    return typeof(SpriteAtlas);
                case "spritemassload":
                    return typeof(MassSpriteLoad);
                default:
                    return null;
            }
        }
    }
}
