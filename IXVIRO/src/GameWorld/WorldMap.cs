/*
 * Draws the game's world map each frame, and answers colour and height queries against the same
 * terrain atlas. The public Render sets the per-call state (output targets, the static height, the
 * camera matrix) and queues worker tasks that split the visible latitude range into bands, each
 * band filling one ThreadDrawLayer. It then adds world names and logos on the calling thread and
 * runs a fixed pass order: terrain chunks into targets.Target, roads and rails into Target_game, a
 * full-screen composite into the output target, then cities, vehicles, particles and text. The
 * passes that read worker output first spin until each layer reports Completed.
 * SetCountryVisibility refreshes a small per-country texture that the terrain shader reads, and
 * RenderUIBlur derives a quarter-resolution blurred copy of the composite for UI overlays.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using IXVIRO.UI.Floating;
using JALVOTRO.Drawing;
using JALVOTRO.Drawing.FreeType;
using JALVOTRO.Engine;
using JALVOTRO.M3D;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using System.IO;

namespace IXVIRO.GameWorld
{
    /// <summary>
    /// Owns the GPU resources created here (render targets, the country texture, the colour lookup,
    /// the blend state and both sprite instances) and releases them in Dispose. Render must run
    /// before RenderUIBlur in a frame, because the blur composites whatever the targets hold from
    /// the last Render call.
    /// </summary>
    public class WorldMap : IDisposable
    {

        /// <summary>
        /// Base parallax scale. GetHeight and GetHeightCost multiply it by 4, and RenderWorld
        /// passes it to the shader multiplied by the static height, so it drops to zero at world
        /// quality 0.
        /// </summary>
        public const float Parallax_height = 0.0005f;
        /// <summary>Earth's radius in km; the map's projection width is the circumference in 100 km units.</summary>
        public const double Radius = Coordinates.World_radius_width * 100;

        /// <summary>
        /// Null until the first RenderUIBlur call with a non-zero back buffer. After that it is
        /// replaced only when the quarter-resolution size changes.
        /// </summary>
        public RenderTarget2D Fast_blur { get; private set; }
        /// <summary>
        /// Set on every RenderWorld call. It is 0 when the layers have no scene, and otherwise lies
        /// between 0.6 and 1 as returned by GetSnow.
        /// </summary>
        public float Snow_coverage { get; private set; }
        /// <summary>
        /// Forwards the atlas state directly.
        /// </summary>
        public bool Idle { get { return atlas.Idle; } }

        /// <summary>
        /// Filled lazily by GetDemoCountries on its first call and kept afterwards, so the first
        /// scene passed in decides its contents.
        /// </summary>
        private int[] demo_countries;

        /// <summary>
        /// Holds the single full-screen quad for the composite and blur passes. Every user clears
        /// it right after drawing, so the next pass starts empty.
        /// </summary>
        private DrawBatch<VertexPositionTexture, DrawTexture> batch;
        /// <summary>
        /// The default target set. Render can swap it for an override for the duration of one call.
        /// Dispose sets it to null, which also serves as the disposed marker.
        /// </summary>
        private WorldMapTargets targets;
        /// <summary>
        /// Loaded from Lookup.dat in the constructor. Its CPU copy is cleared once the texture
        /// exists, and only Texture_safe is used afterwards, as the shader's ColorsTexture.
        /// </summary>
        private TextureData color_lookup;
        /// <summary>
        /// A default-constructed BlendState, applied only while the terrain chunks are drawn.
        /// </summary>
        private BlendState blend_state;

        /// <summary>
        /// Obtained from WorldAtlas.Get(engine). Dispose only drops this reference and does not
        /// dispose the atlas itself.
        /// </summary>
        private WorldAtlas atlas;
        /// <summary>
        /// A 4x4 grid of terrain chunks built in the constructor. RenderWorld renders each one
        /// every frame with the same area and zoom level.
        /// </summary>
        private WorldMapChunk[] chunks;
        /// <summary>
        /// One draw layer per worker band, twice the worker thread count and at least one. Workers
        /// fill them during CalculateChunks, and the render thread reads them only after each
        /// reports Completed.
        /// </summary>
        private ThreadDrawLayer[] layers;

        /// <summary>
        /// The merge target for single-colour vertices. The per-thread layers transfer their
        /// batches into the layer with the same index here, and the result is drawn through
        /// draw_buffer.
        /// </summary>
        private DrawBatchSystem<VertexPositionColorTexture, DrawTexture> draw_system;
        /// <summary>
        /// A staging buffer that FillBufferOrDraw fills for one layer. RenderLayer then draws it
        /// with that layer's effect and clears it.
        /// </summary>
        private DrawBuffer<VertexPositionColorTexture, DrawTexture> draw_buffer;
        /// <summary>
        /// The same merge scheme as draw_system, for the two-colour vehicle and plane vertices.
        /// </summary>
        private DrawBatchSystem<VertexPosition2Color2Texture, DrawTexture> draw_system_multi;
        private DrawBuffer<VertexPosition2Color2Texture, DrawTexture> draw_buffer_multi;
        /// <summary>
        /// The unblurred quarter-resolution composite that the blur pass samples. It is always
        /// recreated together with Fast_blur, so both have the same size.
        /// </summary>
        private RenderTarget2D fast_blur_prep;

        /// <summary>
        /// Starts as a 3x3 texture and is resized by SetCountryVisibility to one column per country
        /// plus one. The terrain shader reads it as CountryTexture.
        /// </summary>
        private Texture2D countries;

        /// <summary>
        /// Rebuilt only when Render targets the main targets. It holds every layer's collision
        /// entries in layer order, with the hovered user moved to the end.
        /// </summary>
        public GrowArray<CollisionUser> collisions;
        /// <summary>
        /// Draws particles and the round road and rail caps as instances.
        /// </summary>
        public SpriteInstance sprite_instance;
        /// <summary>
        /// Draws the straight road and rail segments as instances.
        /// </summary>
        public SpriteDataInstance sprite_data_instance;

        /// <summary>
        /// The base technique name that GetPass starts from. Only "Color" can be switched to "Demo"
        /// or "Region", and a quality suffix is then appended.
        /// </summary>
        public string pass = "Color";
        /// <summary>
        /// When set, the Debug draw layer is also drawn, but only for the main targets.
        /// </summary>
        public bool debug = false;
        /// <summary>
        /// Shared by every WorldMap and by the static GetHeight. The constructor sets it to 1, and
        /// each Render call resets it to 0 or 1 from the world quality setting.
        /// </summary>
        public static float height;

        /// <summary>
        /// Multiplies the colour of every sea, country and other name. At 0, Render skips adding
        /// names altogether.
        /// </summary>
        public float world_text;    //visibility level
        /// <summary>
        /// Passed to the composite shader unchanged as the borders parameter.
        /// </summary>
        public float borders;       //visibility level
        /// <summary>
        /// Restored from UIHistory in the constructor with a default of 1.
        /// </summary>
        public float competitors;   //visibility level
        /// <summary>
        /// Restored from UIHistory under the key visibility_vehicles, with a default of 1.
        /// </summary>
        public float vehicles;      //visibility level
        /// <summary>
        /// Zero is the normal view. Any other value selects the Grayscale terrain pass, halves
        /// game_opacity in the composite, and draws company logos over dominated countries instead
        /// of their names.
        /// </summary>
        public int view;

        /// <summary>
        /// The order matters. The static shader setups come first, and the thread layers are
        /// created before the draw systems, because the systems take their layer counts from
        /// layers[0]. The country placeholder and the shared chunk mesh come last.
        /// </summary>
        public WorldMap(GameEngine engine, string path, GameScene scene)
        {

            //shader
            DrawBatchSystem<VertexPositionTexture, DrawTexture>.SetUp(engine.Data.GetShader("shader_landmass").Effect, engine.Device);
            // This static setup binds the vehicle shader to the two-colour vertex type used by
            // draw_system_multi.
            DrawBatchSystem<VertexPosition2Color2Texture, DrawTexture>.SetUp(MainData.Shader_vehicles.Effect, engine.Device);

            //data
            targets = new WorldMapTargets(true);
            // The quad batch used by the composite and blur passes.
            batch = new DrawBatch<VertexPositionTexture, DrawTexture>();


            //process
            layers = new ThreadDrawLayer[Math.Max(Main.Workers.Threads_in_use * 2, 1)];
            // Each layer is built with the scene, which RenderWorld, GatherCollisions and the sun
            // calculations later read back through layers[0].Scene.
            for (int i = 0; i < layers.Length; i++) layers[i] = new ThreadDrawLayer(scene);

            // Sized from the number of per-thread draw layers, so that an index cast from
            // ThreadDrawLayer.DrawLayer means the same layer in both places.
            draw_system = new DrawBatchSystem<VertexPositionColorTexture, DrawTexture>(layers[0].Layers.Length);
            draw_buffer = new DrawBuffer<VertexPositionColorTexture, DrawTexture>();

            // Sized from the number of per-thread multi layers, so that the DrawMultiLayer indices
            // line up in the same way.
            draw_system_multi = new DrawBatchSystem<VertexPosition2Color2Texture, DrawTexture>(layers[0].LayersMulti.Length);
            draw_buffer_multi = new DrawBuffer<VertexPosition2Color2Texture, DrawTexture>();

            // The initial capacity is 8. GatherCollisions clears and refills it every main frame.
            collisions = new GrowArray<CollisionUser>(8);
            sprite_instance = new SpriteInstance(engine.Device, MainData.Icon_particle);
            sprite_data_instance = new SpriteDataInstance(engine.Device, MainData.Icon_particle);


            // Full height until the first Render call applies the quality setting.
            height = 1;


            // These layers draw with the yz-switching shader, whose MatrixTransform
            // RenderStaticUsers sets every frame.
            GameShader shader;
            shader = MainData.Shader_switch_yz;
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.Cities].effect = shader.Effect;
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.CitiesBellow].effect = shader.Effect;
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.Smoke].effect = shader.Effect;
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.Text].effect = shader.Effect;
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.RoadsTop].effect = shader.Effect;
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.RailsTop].effect = shader.Effect;
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.VehicleIcons].effect = shader.Effect;
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.Route].effect = shader.Effect;

            // The road shader serves both the batched road and building layers assigned here and
            // the instanced passes in RenderRoads and RenderRoadsRound.
            shader = MainData.Shader_roads;
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.RoadsTopRound].effect = shader.Effect;
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.RailsTopRound].effect = shader.Effect;
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.RoadsBottomRound].effect = shader.Effect;
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.RoadsBottom].effect = shader.Effect;
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.RailsBottom].effect = shader.Effect;
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.RBuildAO].effect = shader.Effect;
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.RBuildAOTop].effect = shader.Effect;
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.CitiesAO].effect = shader.Effect;
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.RBuildTopRound].effect = shader.Effect;
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.RBuildTop].effect = shader.Effect;
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.RoadRailNew].effect = shader.Effect;
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.RoadRailShadow].effect = shader.Effect;

            // Arrow lines get their own shader, whose matrix is also set in RenderStaticUsers.
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.ArrowLines].effect = MainData.Shader_arrow_line.Effect;

            // The selected-vehicle shader's tint is fixed once here, at the midpoint between white
            // and the positive label colour, and is not updated per frame.
            shader = MainData.Shader_vehicles_selected;
            Color tint = Color.Lerp(Color.White, LabelPresets.Color_positive, 0.5f);
            shader.Effect.Parameters["tint"].SetValue(tint.ToVector3());


            //color lookup
            Stream s = GameEngineData.GetStream(path + "Lookup.dat");
            // The stream is disposed once the data is read, before the texture is generated.
            color_lookup = TextureLoader.Load(s);
            s.Dispose();
            // GenerateTexture2D must run before ClearData, or there would be no CPU data left to
            // upload.
            color_lookup.GenerateTexture2D(engine.Device);
            color_lookup.ClearData();


            //meta
            float chunk_width = 100.0f + 0.1875f;
            // Each chunk cell is 100.1875 wide and 100.02 high, so the four columns span 400.75
            // and the four rows span 400.08.
            float chunk_height = 100 + 0.02f;
            // Default construction, so terrain draws with the BlendState defaults.
            blend_state = new BlendState();
            // The atlas comes from the engine rather than being created here, which is why Dispose
            // does not release it.
            atlas = WorldAtlas.Get(engine);


            //chunks
            string resolution = ".dat";
            // The file suffix follows the atlas resolution. 256 loads "_medium", 128 loads "_low",
            // and any other value loads the base file.
            if (WorldAtlas.Resolution == 256)
            {
                resolution = "_medium.dat";
            }
            else if (WorldAtlas.Resolution == 128)
            {
                resolution = "_low.dat";
            }

            // Each visibility level is restored from UIHistory, falling back to 1 when no value is
            // stored.
            world_text = UIHistory.Get("world_text", 1.0f);
            borders = UIHistory.Get("borders", 1.0f);
            competitors = UIHistory.Get("competitors", 1.0f);
            vehicles = UIHistory.Get("visibility_vehicles", 1f);

            // Every map starts in the normal view.
            view = 0;

            GraphicsDevice device = engine.Device;
            // The letter in each file name is the column, passed as the first integer, and the
            // digit is the row plus one, passed as the second. The rectangle runs from column
            // times width to the next column edge and the same for rows. Example: C3 spans x
            // 200.375 to 300.5625 and y 200.04 to 300.06.
            chunks = new WorldMapChunk[]{
                new WorldMapChunk(new VectorRectangle(0, 0, chunk_width, chunk_height),                 path + "A1" + resolution, atlas, 0, 0, device),
                new WorldMapChunk(new VectorRectangle(0, chunk_height, chunk_width, chunk_height * 2),  path + "A2" + resolution, atlas, 0, 1, device),
                new WorldMapChunk(new VectorRectangle(0, chunk_height * 2, chunk_width, chunk_height * 3), path + "A3" + resolution, atlas, 0, 2, device),
                new WorldMapChunk(new VectorRectangle(0, chunk_height * 3, chunk_width, chunk_height * 4), path + "A4" + resolution, atlas, 0, 3, device),

                new WorldMapChunk(new VectorRectangle(chunk_width, 0, chunk_width * 2, chunk_height),                   path + "B1" + resolution, atlas, 1, 0, device),
                new WorldMapChunk(new VectorRectangle(chunk_width, chunk_height, chunk_width * 2, chunk_height * 2),    path + "B2" + resolution, atlas, 1, 1, device),
                new WorldMapChunk(new VectorRectangle(chunk_width, chunk_height * 2, chunk_width * 2, chunk_height * 3), path + "B3" + resolution, atlas, 1, 2, device),
                new WorldMapChunk(new VectorRectangle(chunk_width, chunk_height * 3, chunk_width * 2, chunk_height * 4), path + "B4" + resolution, atlas, 1, 3, device),

                new WorldMapChunk(new VectorRectangle(chunk_width * 2, 0, chunk_width * 3, chunk_height),                   path + "C1" + resolution, atlas, 2, 0, device),
                new WorldMapChunk(new VectorRectangle(chunk_width * 2, chunk_height, chunk_width * 3, chunk_height * 2),    path + "C2" + resolution, atlas, 2, 1, device),
                new WorldMapChunk(new VectorRectangle(chunk_width * 2, chunk_height * 2, chunk_width * 3, chunk_height * 3), path + "C3" + resolution, atlas, 2, 2, device),
                new WorldMapChunk(new VectorRectangle(chunk_width * 2, chunk_height * 3, chunk_width * 3, chunk_height * 4), path + "C4" + resolution, atlas, 2, 3, device),

                new WorldMapChunk(new VectorRectangle(chunk_width * 3, 0, chunk_width * 4, chunk_height),                   path + "D1" + resolution, atlas, 3, 0, device),
                new WorldMapChunk(new VectorRectangle(chunk_width * 3, chunk_height, chunk_width * 4, chunk_height * 2),    path + "D2" + resolution, atlas, 3, 1, device),
                new WorldMapChunk(new VectorRectangle(chunk_width * 3, chunk_height * 2, chunk_width * 4, chunk_height * 3), path + "D3" + resolution, atlas, 3, 2, device),
                new WorldMapChunk(new VectorRectangle(chunk_width * 3, chunk_height * 3, chunk_width * 4, chunk_height * 4), path + "D4" + resolution, atlas, 3, 3, device),
            };

            // This is a 3x3 placeholder until SetCountryVisibility sizes the texture to the real
            // country count. In a demo, the unknown visibility row is black.
            countries = GraphicsWrap.Get(engine.Device, 3, 3);
            // The scene may be null here, in which case the unknown visibility row is white.
            Color unknown = scene == null || !scene.Demo ? Color.White : Color.Black;
            // Grey 100 fills the secondary-colour row and grey 153 the main-colour row.
            // SetCountryVisibility uses the same two values for its fallback column, and
            // RenderWorld passes grey 100 as the water greyscale.
            Color Unknown = new Color(100, 100, 100);
            Color UnknowN = new Color(153, 153, 153);
            // The data is row-major, so each group of three entries fills one row of the 3x3
            // texture.
            GraphicsWrap.SetData(countries, [Unknown, Unknown, Unknown, UnknowN, UnknowN, UnknowN, unknown, unknown, unknown]);

            // Builds the mesh shared by all chunks once the chunks exist.
            WorldMapChunk.GenerateMesh(engine.Device);
        }

        /// <summary>
        /// Call this whenever country dominance, city visibility or the mod region selection
        /// changes, because the texture is only rebuilt here. It does nothing when the scene has no
        /// countries yet.
        /// </summary>
        public void SetCountryVisibility(GameScene scene)
        {
            if (scene.Countries == null) return;

            // The texture holds one column per country plus a last column for unknown or water.
            // Its rows are: 0 the secondary colour, 1 the main colour, 2 visibility, where white
            // means visible.
            if (countries.Width != scene.Countries.Length + 1)
            {
                // The texture is recreated only when the country count changes. Its height is
                // always 3.
                GraphicsWrap.Dispose(countries);
                countries = GraphicsWrap.Get(scene.Engine.Device, scene.Countries.Length + 1, 3);
            }

            // Row-major layout: a pixel sits at column plus row times width. Example: with 10
            // countries the width is 11, so country 3's main colour in row 1 is at index 14.
            Color[] data = new Color[countries.Width * countries.Height];
            Color Unknown = new Color(100, 100, 100);
            Color UnknowN = new Color(153, 153, 153);
            // The last column of each row holds the fallback values for pixels outside any
            // country.
            data[countries.Width - 1] = Unknown;
            // The fallback column of the main-colour row.
            data[countries.Width * 2 - 1] = UnknowN;
            // The fallback column of the visibility row is always visible.
            data[countries.Width * 3 - 1] = Color.White;

            // In mod mode only the visibility row is written. The colour rows stay at the array's
            // default transparent black, apart from the fallback column.
            if (scene.Settings.Game_mode == GameMode.Mod)
            {
                if (ModRegionUI.Instance != null)
                {
                    // The mod region UI keeps one flag per country. A set flag makes that country
                    // visible.
                    for (int i = 0; i < countries.Width - 1; i++)
                    {
                        data[i + countries.Width * 2] = ModRegionUI.Instance.Countries[i] ? Color.White : Color.Black;
                    }
                }
                else
                {
                    // Without the mod region UI, every country is shown.
                    for (int i = 0; i < countries.Width - 1; i++)
                    {
                        data[i + countries.Width * 2] = Color.White;
                    }
                }
            }
            else
            {
                // In other modes each country gets its dominating company's colours, scaled to 80
                // percent. Color multiplication scales all four channels, alpha included.
                for (int i = 0; i < countries.Width - 1; i++)
                {
                    // ushort.MaxValue marks a country that no company dominates.
                    if (scene.Countries[i].Dominated == ushort.MaxValue)
                    {
                        data[i] = Unknown;
                        data[i + countries.Width] = UnknowN;
                    }
                    else
                    {
                        // Dominated is used directly as an index into the session's company array.
                        Company company = scene.Session.Companies[scene.Countries[i].Dominated];
                        data[i] = company.Color_secondary * 0.8f;
                        data[i + countries.Width] = company.Color_main * 0.8f;
                    }

                    //visibility
                    data[i + countries.Width * 2] = scene.Countries[i].HasVisibleCities(scene) ? Color.White : Color.Black;
                }
            }

            // Uploads all three rows in one call, replacing the whole texture.
            GraphicsWrap.SetData(countries, data);
        }

        /// <summary>
        /// It leaves the device render target set to null and updates the overlay shader's
        /// BackBlur, which is set only if that parameter exists.
        /// </summary>
        public void RenderUIBlur(GameEngine engine, Camera3D camera)
        {
            // A zero-sized back buffer, such as a minimised window, would create zero-sized render
            // targets, so the method returns early.
            if (engine.Graphics.PreferredBackBufferWidth == 0 || engine.Graphics.PreferredBackBufferHeight == 0) return;

            // The blur is rendered at quarter resolution. Example: a 1920x1080 back buffer gives a
            // 480x270 blur.
            int width = engine.Graphics.PreferredBackBufferWidth / 4;
            // This local variable hides the static height field for the rest of this method.
            int height = engine.Graphics.PreferredBackBufferHeight / 4;

            // The targets are recreated only when the size changes. Both are disposed first to
            // release GPU memory.
            if (Fast_blur == null || Fast_blur.Width != width || Fast_blur.Height != height)
            {
                Fast_blur?.Dispose();
                // Both targets use the default RenderTarget2D settings for the given size.
                Fast_blur = new RenderTarget2D(engine.Device, width, height);

                fast_blur_prep?.Dispose();
                fast_blur_prep = new RenderTarget2D(engine.Device, width, height);
            }

            // The blur pass needs both targets to exist, which the check above guarantees.
            DoRenderFastBlur(engine, camera);
            MainData.Shader_overlay_with_back.Effect.Parameters["BackBlur"]?.SetValue(Fast_blur);
        }

        /// <summary>
        /// This is the per-frame entry point. With a null target the output goes to the back
        /// buffer. With a null scene only terrain and composite are drawn: no worker bands, names,
        /// particles from users or collisions.
        /// </summary>
        public void Render(GameEngine engine, Camera3D camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, GameScene scene = null, RenderTarget2D target = null, WorldMapTargets targets_override = null)
        {
            // Without a camera nothing is drawn and the targets are not swapped.
            if (camera == null) return;

            // Saved so that every exit, early or normal, can put the default targets back.
            var targets_orig = targets;
            // The override applies only for this call. The original targets are restored at the
            // end and before any early return.
            targets = targets_override ?? targets;

            // Quality 0 flattens the terrain for this call and for every GetHeight call until the
            // next Render.
            if (Main.Settings.world_quality == 0) height = 0;
            else height = 1;


            //get back buffer
            if (target == null)
            {
                // Sizes the targets to the engine's back buffer.
                targets.UpdateSize(engine);
            }
            else
            {
                // Sizes the targets to the explicit output target instead.
                targets.UpdateSize(engine, target.Width, target.Height);
            }

            // There is nothing to draw into until UpdateSize has produced a target.
            if (targets.Target == null)
            {
                // Restores the targets before the early return, so an override does not leak into
                // later calls.
                targets = targets_orig;
                return;
            }

            // The camera matrix has to be built for the current target size before the
            // screen-to-world conversions in CalculateChunks.
            camera.GetMatrix(new Point(targets.Texture.Width, targets.Texture.Height));

            //chunks
            if (scene != null)
            {
                // The worker chunk fill is started before the world names are added to
                // draw_system. RenderWorldName writes into the shared Cities layer on this thread.
                CalculateChunks(scene.Chunks, engine, camera);

                //text
                if (world_text > 0) RenderWorldNames(scene, engine, camera);
            }

            //layers
            Render(engine, camera, target, scene == null ? null : scene.pbr);

            //clear
            VectorRectangle bounds = new VectorRectangle(targets.Texture.Width, targets.Texture.Height);
            bounds.Offset(targets.Texture.Width / 2f, targets.Texture.Height / 2f);
            // Leaves the shared quad batch empty for the next caller.
            batch.Clear();

            //return
            targets = targets_orig;
        }

        /// <summary>
        /// Draws a 512-pixel square in the bottom-right corner of bounds: first a half-transparent
        /// black backdrop with the empty sprite, then the atlas texture over it, so the whole atlas
        /// can be inspected.
        /// </summary>
        private void RenderDebug(GameEngine engine, VectorRectangle bounds, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
        {
            VertexPositionColorTexture[] v_back = new VertexPositionColorTexture[]{
                new VertexPositionColorTexture(
                    new Vector3(bounds.x2 - 512, bounds.y2 - 512, 0),
                    Color.Black * 0.5f,
                    new Vector2(0.0f, 0.0f)),
                new VertexPositionColorTexture(
                    new Vector3(bounds.x2, bounds.y2 - 512, 0),
                    Color.Black * 0.5f,
                    new Vector2(1.0f, 0.0f)),
                new VertexPositionColorTexture(
                    new Vector3(bounds.x2 - 512, bounds.y2, 0),
                    Color.Black * 0.5f,
                    new Vector2(0.0f, 1.0f)),
                new VertexPositionColorTexture(
                    new Vector3(bounds.x2, bounds.y2, 0),
                    Color.Black * 0.5f,
                    new Vector2(1.0f, 1.0f)),
            };

            // The backdrop quad uses the empty sprite's atlas.
            layer.Add(new DrawTexture(engine.Data.D_sprite_empty.Atlas), v_back);

            v_back = new VertexPositionColorTexture[]{
                
                new VertexPositionColorTexture(
                    new Vector3(bounds.x2 - 512, bounds.y2 - 512, 0),
                    Color.White,
                    new Vector2(0.0f, 0.0f)),
                new VertexPositionColorTexture(
                    new Vector3(bounds.x2, bounds.y2 - 512, 0),
                    Color.White,
                    new Vector2(1.0f, 0.0f)),
                new VertexPositionColorTexture(
                    new Vector3(bounds.x2 - 512, bounds.y2, 0),
                    Color.White,
                    new Vector2(0.0f, 1.0f)),
                new VertexPositionColorTexture(
                    new Vector3(bounds.x2, bounds.y2, 0),
                    Color.White,
                    new Vector2(1.0f, 1.0f))
            };

            // The second quad samples the whole terrain atlas with untinted vertices.
            layer.Add(new DrawTexture(atlas.Texture), v_back);
        }

        /// <summary>
        /// Releases only the members listed below. The chunks, thread layers and draw systems are
        /// left as they are.
        /// </summary>
        public void Dispose()
        {
            // targets being null marks the map as already disposed, so a second call does nothing.
            if (targets == null) return;

            // Every release below relies on the constructor having completed, since none of them
            // checks for null except the blur targets.
            color_lookup.Dispose();
            targets.Dispose();
            targets = null;
            // Clearing the atlas reference makes SamplePixel return transparent afterwards,
            // instead of reading the atlas.
            atlas = null;
            blend_state.Dispose();
            Fast_blur?.Dispose();
            fast_blur_prep?.Dispose();
            countries.Dispose();
            sprite_instance.Dispose();
            sprite_data_instance.Dispose();
        }

        /// <summary>
        /// The screen position goes through the camera's current matrix, so call this only after
        /// the camera matrix has been built for the present target size.
        /// </summary>
        public Color SamplePixel(Camera3D camera, int x, int y)
        {
            Vector2 position = camera.ToWorld2D(new Vector2(x, y));
            return SamplePixel(position);
        }

        /// <summary>
        /// Takes world map units directly, the same space that the camera overload converts into.
        /// </summary>
        public Color SamplePixel(int x, int y)
        {
            return SamplePixel(new Vector2(x, y));
        }

        public Color SamplePixel(Coordinates coordinates)
        {
            // The Mercator Y is used, so the input matches the layout of the chunk grid.
            return SamplePixel(new Vector2((float)coordinates.GetPositionX(), (float)coordinates.GetPositionYMercator()));
        }

        /// <summary>
        /// Terrain height scaled to camera setting.
        /// </summary>
        public static float GetHeight(float amount)
        {
            // This is scaled by the static height, which is 0 when world quality is 0, so parallax
            // height drops to zero. GetHeightCost ignores that setting.
            return amount * Parallax_height * height * 4;
        }

        /// <summary>
        /// Height as a cost, independent of world quality. Example: an amount of 10 gives 10 ×
        /// 0.0005 × 4 = 0.02.
        /// </summary>
        public static float GetHeightCost(float amount)
        {
            return amount * Parallax_height * 4;
        }

        /// <summary>
        /// Gets the unscaled terrain height of location in m.
        /// </summary>
        public float GetHeight(DVector location)
        {
            // DVector holds longitude in X and latitude in Y, while Coordinates takes latitude
            // first, hence the swap.
            return GetHeight(new Coordinates((double)location.Y, (double)location.X));
        }

        /// <summary>
        /// Gets the unscaled terrain height of location in m.
        /// </summary>
        public float GetHeight(Coordinates coordinates)
        {
            // Each call performs two GPU readbacks, one for the lookup texel and one for the atlas
            // texel.
            Color end = SamplePixel(coordinates);
            // The height is derived from the sampled terrain pixel channels. Example: R=10, G=5,
            // A=0 gives 12 + 0 + 1.5 = 13.5.
            return end.R * 1.2f + end.A * 0.02f + (end.R + end.G) * 0.1f;
        }

        /// <summary>
        /// Renders users in background threads.
        /// </summary>
        private void CalculateChunks(ChunkCollection user_chunks, GameEngine engine, Camera3D camera)
        {
            // Everything merged in the previous frame is cleared before the workers start adding
            // new batches.
            draw_system.Clear();
            draw_system_multi.Clear();
            draw_buffer.Clear();
            draw_buffer_multi.Clear();

            // Each layer is reset and started with this frame's camera and with whether the main
            // targets are in use.
            for (int i = 0; i < layers.Length; i++)
            {
                layers[i].Clear();
                // Start runs before any task is queued, so each worker writes into a prepared
                // layer.
                layers[i].Start(camera, targets.Main);
            }

            // The four screen corners are projected to map coordinates, giving the visible area as
            // longitude and latitude.
            Coordinates[] coordinates = new Coordinates[]{
                GetCoordinatesFromScreen(new Vector2(0, 0), camera),
                GetCoordinatesFromScreen(new Vector2(targets.Texture.Width, 0), camera),
                GetCoordinatesFromScreen(new Vector2(0, targets.Texture.Height), camera),
                GetCoordinatesFromScreen(new Vector2(targets.Texture.Width, targets.Texture.Height), camera),
            };

            // Each helper takes the extreme latitude and longitude over all four corners. The top
            // and left pair therefore shares its longitude with the bottom and left pair, and
            // likewise on the right.
            Coordinates tl = GetTopLeft(coordinates);
            Coordinates tr = GetTopRight(coordinates);
            Coordinates bl = GetBottomLeft(coordinates);
            Coordinates br = GetBottomRight(coordinates);
            // Counts the bands handed out, and doubles as the id of the layer each band writes
            // into.
            int index = 0;
            // Splits the visible latitude span, padded by 2 degrees on each side, into one band
            // per layer. Example: a span from 40 to 10 with 4 layers gives ceil((42 - 8) / 4) = 9
            // degrees per band. The result is at least 1 so the loop below always makes progress.
            int height = Math.Max((int)Math.Ceiling((tl.Latitude + 2 - (bl.Latitude - 2)) / layers.Length), 1);
            // Bands run from the top of the padded span downwards. Example: top 40, bottom 10, 4
            // layers gives a band height of 9 and starts of 42, 33 and 24. The fourth band ends at
            // 8. With a span of 34 and 8 layers the height is 5, so only seven bands are issued.
            for (int y = (int)tl.Latitude + 2; y >= bl.Latitude - 2; y -= height)
            {
                // Taken after the post-increment, so the first task gets id 0, matching layers[0].
                int _id = index++;
                int _y = y;
                // The last worker band is stretched to reach the bottom of the padded span, which
                // absorbs any rounding from the ceiling. Setting y below the limit also ends the
                // loop after this task.
                if (index == layers.Length)
                {
                    // Example: for a bottom latitude of 10, y becomes 0, below the limit of 8, so
                    // this iteration is the last one.
                    y = (int)bl.Latitude - 10;
                    // Example: a last band starting at 24 with a bottom latitude of 10 gets a
                    // height of 16, so its lower bound is 8.
                    height = _y - (int)(bl.Latitude - 2);
                }
                // The band's lower bound, which is exclusive in the worker loop.
                int _h = _y - height;

                // The captures _id, _y and _h are copied per iteration so each task sees its own
                // band. Capturing the loop variable y directly would let every task share its
                // final value.
                Main.Workers.tasks.Add(() => CalculateChunks(user_chunks, engine, _id, tl, tr, bl, br, _y, _h));
            }
            // The render passes that follow wait on each layer's Completed flag before reading it,
            // whether or not this call has already finished every task.
            Main.Workers.Run();

            // Layers that got no band still have to be marked completed, because the render code
            // spins until every layer reports Completed.
            for (int i = index; i < layers.Length; i++) layers[i].MarkCompleted();
        }

        /// <summary>
        /// Returns the largest latitude and the smallest longitude over all items. The result is a
        /// bounding corner, not necessarily one of the input points, and an empty array yields the
        /// starting extremes.
        /// </summary>
        private Coordinates GetTopLeft(Coordinates[] items)
        {
            double Longitude = double.MaxValue;
            double Latitude = double.MinValue;

            for (int i = 0; i < items.Length; i++)
            {
                if (items[i].Longitude < Longitude) Longitude = items[i].Longitude;
                if (items[i].Latitude > Latitude) Latitude = items[i].Latitude;
            }

            return new Coordinates(Latitude, Longitude);
        }

        /// <summary>
        /// Returns the largest latitude and the largest longitude over all items.
        /// </summary>
        private Coordinates GetTopRight(Coordinates[] items)
        {
            double Longitude = double.MinValue;
            double Latitude = double.MinValue;

            for (int i = 0; i < items.Length; i++)
            {
                if (items[i].Longitude > Longitude) Longitude = items[i].Longitude;
                if (items[i].Latitude > Latitude) Latitude = items[i].Latitude;
            }

            return new Coordinates(Latitude, Longitude);
        }

        /// <summary>
        /// Returns the smallest latitude and the smallest longitude over all items.
        /// </summary>
        private Coordinates GetBottomLeft(Coordinates[] items)
        {
            double Longitude = double.MaxValue;
            double Latitude = double.MaxValue;

            for (int i = 0; i < items.Length; i++)
            {
                if (items[i].Longitude < Longitude) Longitude = items[i].Longitude;
                if (items[i].Latitude < Latitude) Latitude = items[i].Latitude;
            }

            return new Coordinates(Latitude, Longitude);
        }

        /// <summary>
        /// Returns the smallest latitude and the largest longitude over all items.
        /// </summary>
        private Coordinates GetBottomRight(Coordinates[] items)
        {
            double Longitude = double.MinValue;
            double Latitude = double.MaxValue;

            for (int i = 0; i < items.Length; i++)
            {
                if (items[i].Longitude > Longitude) Longitude = items[i].Longitude;
                if (items[i].Latitude < Latitude) Latitude = items[i].Latitude;
            }

            return new Coordinates(Latitude, Longitude);
        }

        /// <summary>
        /// Runs on the render thread while the workers are filling their own layers. It writes
        /// names into draw_system's Cities layer and logos into its CitiesBellow layer.
        /// </summary>
        private void RenderWorldNames(GameScene scene, GameEngine engine, Camera3D camera)
        {
            Coordinates[] coordinates = new Coordinates[]{
                GetCoordinatesFromScreen(new Vector2(0, 0), camera),
                GetCoordinatesFromScreen(new Vector2(targets.Texture.Width, 0), camera),
                GetCoordinatesFromScreen(new Vector2(0, targets.Texture.Height), camera),
                GetCoordinatesFromScreen(new Vector2(targets.Texture.Width, targets.Texture.Height), camera),
            };

            Coordinates tl = GetTopLeft(coordinates);
            Coordinates br = GetBottomRight(coordinates);
            // The visible area in projected map units, which every name's Valid check tests
            // against.
            VectorRectangle bounds = new VectorRectangle((float)tl.GetPositionX(), (float)tl.GetPositionYMercator(), (float)br.GetPositionX(), (float)br.GetPositionYMercator());
            // The view is padded by 90 degrees on each side. The loops count how many 360-degree
            // world copies the padded range crosses so that names repeat across the wrap seam.
            double left = tl.Longitude - 90;
            double right = br.Longitude + 90;

            // Example: a left edge of -150 pads to -240, one wrap down, so i_left becomes -1. A
            // right edge of 100 pads to 190, one wrap, so i_right becomes 2. Names are then drawn
            // at offsets -360, 0 and 360.
            int i_left = 0;
            while (left < -180)
            {
                left += 360;
                i_left--;
            }

            // Starts at 1, so the unshifted copy at offset 0 is always included.
            int i_right = 1;
            while (right > 180)
            {
                right -= 360;
                i_right++;
            }

            // The camera distance doubles as the zoom for name validity and opacity.
            float zoom = Vector3.Distance(camera.Target, camera.Position);
            // Names are drawn once per world copy in the range, shifted by a multiple of 360
            // degrees.
            for (; i_left < i_right; i_left++) RenderWorldNames(scene, engine, camera, i_left * 360, zoom, bounds);
        }

        /// <summary>
        /// Adds the seas, then the countries, then the other names for one world copy shifted by
        /// offset degrees of longitude. Each name is added only if Valid accepts the bounds, offset
        /// and zoom.
        /// </summary>
        private void RenderWorldNames(GameScene scene, GameEngine engine, Camera3D camera, float offset, float zoom, VectorRectangle bounds)
        {
            //seas
            if (scene.Sea_names != null)
            {
                for (int i = 0; i < scene.Sea_names.Length; i++)
                {
                    if (scene.Sea_names[i].Valid(bounds, offset, zoom))
                    {
                        // Sea names use the shared sea colour, faded by their zoom-dependent
                        // opacity and by world_text.
                        RenderWorldName(engine, scene.Sea_names[i], scene.Sea_names[i].Localized, camera, WorldName.GetSeaColor() * scene.Sea_names[i].GetOpacity(zoom) * world_text, offset);
                    }
                }
            }

            //countries
            if (scene.Country_names != null)
            {
                // With a non-zero view, dominated countries show company logos in place of their
                // names.
                if (view > 0)
                {
                    for (int i = 0; i < scene.Country_names.Length; i++)
                    {
                        if (scene.Country_names[i].Has_country && scene.Country_names[i].Valid(bounds, offset, zoom))
                        {
                            //render competitors
                            Country country = scene.Countries[scene.Country_names[i].Country];
                            // ushort.MaxValue means no company dominates, so such countries fall
                            // through to the name branches below.
                            if (country.Dominated != ushort.MaxValue)
                            {
                                Company company = scene.Session.Companies[country.Dominated];

                                DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer = draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.CitiesBellow];
                                // The same scale formula that RenderWorldName uses for text.
                                float scale = scene.Country_names[i].Zoom * 0.025f * scene.Country_names[i].Loc_zoom;
                                // The offset shifts only the longitude, moving the logo onto this
                                // world copy.
                                Coordinates coordinates = new Coordinates((double)scene.Country_names[i].Location.Y, (double)scene.Country_names[i].Location.X + offset);
                                Vector2 pos = new Vector2((float)coordinates.GetPositionX(), (float)coordinates.GetPositionYMercator());

                                // The logo index wraps around the number of logo sprites, so any
                                // logo value selects a sprite. The back layer takes the secondary
                                // colour and the front layer the main colour. Logos fade by name
                                // opacity only, not by world_text.
                                MainData.Logos_back[company.Info.Logo % MainData.Logos_back.Length].DrawCenter(layer, pos, company.Color_secondary * scene.Country_names[i].GetOpacity(zoom), scale);
                                MainData.Logos_front[company.Info.Logo % MainData.Logos_front.Length].DrawCenter(layer, pos, company.Color_main * scene.Country_names[i].GetOpacity(zoom), scale);
                            }
                            else if (scene.Settings.Game_mode == GameMode.Discover)
                            {
                                // In discover mode each country name gets its own colour from the
                                // scene.
                                Color color = scene.Country_names[i].GetCountryColor(scene);

                                // The country under the cursor that has no visible cities is
                                // tinted 20 percent towards the positive label colour.
                                if (scene.Country_names[i].Country == scene.Cursor_country && scene.Countries[scene.Cursor_country].HasVisibleCities(scene) == false)
                                {
                                    color = Color.Lerp(color, LabelPresets.Color_positive, 0.2f);
                                }

                                RenderWorldName(engine, scene.Country_names[i], scene.Country_names[i].Localized, camera, color * scene.Country_names[i].GetOpacity(zoom) * world_text, offset);
                            }
                            else
                            {
                                RenderWorldName(engine, scene.Country_names[i], scene.Country_names[i].Localized, camera, scene.Country_names[i].GetCountryColor(scene) * scene.Country_names[i].GetOpacity(zoom) * world_text, offset);
                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < scene.Country_names.Length; i++)
                    {
                        if (scene.Country_names[i].Has_country && scene.Country_names[i].Valid(bounds, offset, zoom))
                        {
                            if (scene.Settings.Game_mode == GameMode.Discover)
                            {
                                Color color = scene.Country_names[i].GetCountryColor(scene);

                                if (scene.Country_names[i].Country == scene.Cursor_country && scene.Countries[scene.Cursor_country].HasVisibleCities(scene) == false)
                                {
                                    color = Color.Lerp(color, LabelPresets.Color_positive, 0.2f);
                                }

                                RenderWorldName(engine, scene.Country_names[i], scene.Country_names[i].Localized, camera, color * scene.Country_names[i].GetOpacity(zoom) * world_text, offset);
                            }
                            else
                            {
                                // Outside discover mode, in the normal view, every country name
                                // uses the same shared country colour.
                                RenderWorldName(engine, scene.Country_names[i], scene.Country_names[i].Localized, camera, WorldCountryName.GetCountryColor() * scene.Country_names[i].GetOpacity(zoom) * world_text, offset);
                            }
                        }
                    }
                }
            }

            //others
            if (scene.Other_names != null)
            {
                for (int i = 0; i < scene.Other_names.Length; i++)
                {
                    if (scene.Other_names[i].Valid(bounds, offset, zoom))
                    {
                        // Other names reuse the shared country colour.
                        RenderWorldName(engine, scene.Other_names[i], scene.Other_names[i].Localized, camera, WorldCountryName.GetCountryColor() * scene.Other_names[i].GetOpacity(zoom) * world_text, offset);
                    }
                }
            }
        }

        /// <summary>
        /// Text is laid out at the origin in the Cities layer's current batch. Only the vertices
        /// this call appended are then moved into place, which is why the batch position is
        /// captured before drawing.
        /// </summary>
        private void RenderWorldName(GameEngine engine, WorldName item, string name, Camera3D camera, Color color, float offset)
        {
            // Fully transparent names are skipped so that they add no vertices.
            if (color.A == 0) return;
            Coordinates coordinates = new Coordinates((double)item.Location.Y, (double)item.Location.X + offset);
            Vector2 position = new Vector2((float)coordinates.GetPositionX(), (float)coordinates.GetPositionYMercator());

            // The world text font is fetched from the engine on every call.
            FreeFontSystem font = MainData.Font_world_text.Get(engine);
            // Example: Zoom 2 and Loc_zoom 1.5 give a scale of 2 × 0.025 × 1.5 = 0.075.
            float scale = item.Zoom * 0.025f * item.Loc_zoom;
            DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer = draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.Cities];
            // Kept so that a batch replaced during drawing can be detected below.
            DrawBatch<VertexPositionColorTexture, DrawTexture> batch = layer.current_batch;
            // Remembers where this name's vertices begin in the current batch, so that only those
            // vertices are moved afterwards.
            int pos = batch == null ? 0 : layer.current_batch.Pos;

            // Draws centred on the origin. The world placement is applied afterwards, per vertex.
            font.DrawStringCenter(layer, name, Vector2.Zero, color, scale, true);

            // If drawing flushed and replaced the batch, the new vertices start at 0.
            if (batch != layer.current_batch) pos = 0; //if flushed
            // Read after drawing, so it includes the vertices this call appended.
            GrowArray<VertexPositionColorTexture> vertices = layer.current_batch.GetVertices();
            for (int i = pos; i < vertices.Count; i++)
            {
                // The text is laid out at the origin and then moved to the name's world position
                // and scale.
                vertices.Items[i] = item.Transform(vertices.Items[i], position, scale);
            }
        }

        /// <summary>
        /// Runs on a worker thread and writes only into layers[id], the layer assigned to this
        /// band. It also reads layers[0]'s Road and Zoom, so every band takes the same decision
        /// about roads.
        /// </summary>
        private void CalculateChunks(ChunkCollection user_chunks, GameEngine engine, int id, Coordinates tl, Coordinates tr, Coordinates bl, Coordinates br, int y, int height)
        {
            // Clamps the band's lower bound to the padded bottom so that the stretched last band
            // stops there.
            if (height < bl.Latitude - 2) height = (int)bl.Latitude - 2;

            // Walks whole-degree latitude rows from y down to, but not including, the band's lower
            // bound.
            for (; y > height; y--)
            {
                // Rows at or beyond the poles are skipped because those chunk rows cannot be
                // fetched.
                if (y >= 90 || y <= -90) continue;

                // This is the fraction of the way from the bottom to the top latitude. It is used
                // to interpolate the left and right longitude edges of the view trapezoid, padded
                // by 2 on each side. If tl and bl share the same latitude, this divides by zero.
                double lerp = 1d / (tl.Latitude - bl.Latitude) * (y - bl.Latitude);
                // Example: corners spanning longitudes -20 to 40 give a left of -22 and a right of
                // 42 on every row, because the top and bottom edge longitudes come from the same
                // minimum and maximum.
                int left = (int)(((tl.Longitude - bl.Longitude) * lerp) + bl.Longitude) - 2;
                int right = (int)(((tr.Longitude - br.Longitude) * lerp) + br.Longitude) + 2;

                // Each whole longitude step between left and right is one chunk column.
                for (int i_x = left; i_x < right; i_x++)
                {
                    // The offset returned with each chunk is passed on to every user's Draw.
                    Chunk chunk = user_chunks.GetWithOffset(i_x, y, out int offset);

                    //draw users
                    for (int i = 0; i < chunk.Users.Count; i++)
                    {
                        // Dynamic users are drawn for every visible chunk, whatever the zoom.
                        chunk.Users[i].Draw(offset, layers[id], engine);
                    }

                    //draw roads
                    if (layers[0].Road || layers[0].Zoom < 100) //road || user referencing zoom
                    {
                        if (chunk.Static_users != null)
                        {
                            for (int i = 0; i < chunk.Static_users.Count; i++)
                            {
                                chunk.Static_users[i].Draw(offset, layers[id], engine);
                            }
                        }
                    }
                }
            }

            // Without this, the render thread would spin forever in its wait loops.
            layers[id].MarkCompleted();
        }

        /// <summary>
        /// Feeds the camera target's X and Z through ToWorld2D and converts the result to Mercator
        /// map coordinates.
        /// </summary>
        public Coordinates GetCoordinatesFromScreen(Camera3D camera)
        {
            Vector2 position = camera.ToWorld2D(new Vector2(camera.Target.X, camera.Target.Z));
            return Coordinates.GetMercator(position.X, position.Y);
        }

        /// <summary>
        /// Projects a screen position through the camera and converts it to Mercator latitude and
        /// longitude.
        /// </summary>
        public Coordinates GetCoordinatesFromScreen(Vector2 position, Camera3D camera)
        {
            position = camera.ToWorld2D(position);
            return Coordinates.GetMercator(position.X, position.Y);
        }

        /// <summary>
        /// The pass order is fixed: terrain into targets.Target, static users into Target_game, a
        /// composite of both into render_target, then users drawn over the composite in the same
        /// target.
        /// </summary>
        private void Render(GameEngine engine, Camera3D camera, RenderTarget2D render_target, PBRScene pbr = null)
        {
            RenderWorld(engine, camera);

            RenderStaticUsers(engine, camera);

            RenderWorldFinal(engine, camera, render_target);

            RenderUsers(engine, camera);

            // PBR models render forward only when the scene has at least one model.
            if (pbr != null && pbr.Models.Count > 0)
            {
                pbr.RenderForward(camera, null, true);
            }

            // Collisions are gathered only for the main targets, so off-screen renders leave the
            // previous list intact.
            if (targets.Main) GatherCollisions();

            // The debug layer is drawn only when debug is set and the main targets are active.
            if (debug && targets.Main) DrawDebug(engine);
        }

        private void RenderWorld(GameEngine engine, Camera3D camera)
        {
            // Clears to transparent, so areas with no terrain stay empty in the composite.
            engine.Device.SetRenderTarget(targets.Target);
            engine.Device.Clear(Color.Transparent);
            engine.Device.RasterizerState = RasterizerState.CullCounterClockwise;
            engine.Device.DepthStencilState = DepthStencilState.Default;
            // The map's own blend state applies only while the chunks draw and is swapped out at
            // the end.
            engine.Device.BlendState = blend_state;

            GameShader shader = MainData.Shader_landmass;

            float cam_dist = Vector3.Distance(camera.Target, camera.Position);
            // The scene comes from the thread layers, so it matches the scene the map was
            // constructed with.
            GameScene scene = layers[0].Scene;

            // The time is wrapped at 100000 to keep float precision in the shader over long
            // sessions.
            float time = (float)engine.Metrics.Time_played.TotalSeconds * 100 % 100000;

            // The default of 1 uses both day and night. Setting 1 selects day only with 0, and
            // setting 2 selects night only with 2.
            float shadow_amount = 1;
            if (Main.Settings.day_night == 1) shadow_amount = 0;   //day only
            else if (Main.Settings.day_night == 2) shadow_amount = 2;    //night only

            // Every parameter is set with ?., so a technique that lacks one of them is skipped
            // silently.
            shader.Effect.Parameters["CameraViewProj"]?.SetValue(camera.GetMatrix());
            shader.Effect.Parameters["AtlasTexture"]?.SetValue(atlas.Texture);
            shader.Effect.Parameters["LookupTexture"]?.SetValue(atlas.Lookup);
            shader.Effect.Parameters["ColorsTexture"]?.SetValue(color_lookup.Texture_safe);
            shader.Effect.Parameters["WaterTexture"]?.SetValue(MainData.Texture_water.GetDrawTexture(engine).Texture);
            shader.Effect.Parameters["CausticsTexture"]?.SetValue(MainData.Texture_caustics.GetDrawTexture(engine).Texture);
            shader.Effect.Parameters["DetailsTexture"]?.SetValue(MainData.Texture_terrain_color.GetDrawTexture(engine).Texture);
            shader.Effect.Parameters["NormalsTexture"]?.SetValue(MainData.Texture_terrain_normal.GetDrawTexture(engine).Texture);
            shader.Effect.Parameters["CountryTexture"]?.SetValue(countries);

            shader.Effect.Parameters["details_resolution"]?.SetValue(300f);
            shader.Effect.Parameters["details_middle"]?.SetValue(new Vector3(0.5f, 0.53f, 0.5f));
            // Detail textures fade in below zoom 30. Example: zoom 15 gives end = 0.5.
            if (layers[0].Zoom < 30)
            {
                // Detail strength grows linearly as the zoom drops from 30 towards 0.
                float end = 1 - layers[0].Zoom / 30;
                shader.Effect.Parameters["details_power"]?.SetValue(new Vector3(0.3f, 0.4f, 0) * end);
                shader.Effect.Parameters["details_normals"]?.SetValue(end * 0.5f);
            }
            else
            {
                // At zoom 30 or more the detail textures contribute nothing.
                shader.Effect.Parameters["details_power"]?.SetValue(new Vector3(0));
                shader.Effect.Parameters["details_normals"]?.SetValue(0);
            }

            // The size of one atlas pixel in UV units.
            shader.Effect.Parameters["atlas_texel"]?.SetValue(new Vector2(1f / atlas.Size, 1f / atlas.Size));
            // Example: Resolution 256 gives Atlas_size × 2.
            shader.Effect.Parameters["atlas_size"]?.SetValue(WorldAtlas.Atlas_size * 512 / WorldAtlas.Resolution);
            shader.Effect.Parameters["chunk_resolution"]?.SetValue(WorldAtlas.Resolution);
            shader.Effect.Parameters["pi"]?.SetValue(3.14159f);
            shader.Effect.Parameters["time"]?.SetValue(time);
            shader.Effect.Parameters["shadow_amount"]?.SetValue(shadow_amount);
            shader.Effect.Parameters["light"]?.SetValue(GetLight(engine));
            shader.Effect.Parameters["light_b"]?.SetValue(GetLightB(engine));
            shader.Effect.Parameters["light_c"]?.SetValue(GetLightC(engine));
            shader.Effect.Parameters["sun"]?.SetValue(GetSun(engine));
            shader.Effect.Parameters["p_step"]?.SetValue(1f);
            shader.Effect.Parameters["p_height"]?.SetValue(0.4f);
            shader.Effect.Parameters["v_displ"]?.SetValue(height);
            shader.Effect.Parameters["camera"]?.SetValue(camera.Position);
            shader.Effect.Parameters["camera_target"]?.SetValue(camera.Target);
            // Example: Resolution 256 gives 0.5, and 128 gives 0.25.
            shader.Effect.Parameters["upscale"]?.SetValue(WorldAtlas.Resolution / 512f);
            // Equivalent to 0.03125 × Resolution / Atlas_size. Example: Resolution 256 with an
            // Atlas_size of 16 gives 0.5.
            shader.Effect.Parameters["ph"]?.SetValue(0.03125f / (WorldAtlas.Atlas_size / (float)WorldAtlas.Resolution));
            // Example: a 1920x1080 target at camera distance 10 gives 0.1 × 1.778 × 0.5 ≈ 0.089.
            shader.Effect.Parameters["pd"]?.SetValue((1f / cam_dist) * targets.Texture.Width / targets.Texture.Height * 0.5f);
            shader.Effect.Parameters["parallax_height"]?.SetValue(Parallax_height * height);
            shader.Effect.Parameters["test"]?.SetValue(-0.15f);

            //terrain details
            shader.Effect.Parameters["d_texel"]?.SetValue(0f);

            //country
            shader.Effect.Parameters["countries"]?.SetValue(countries.Width + 1);
            // The same grey 100 as the Unknown colour in the country texture.
            shader.Effect.Parameters["color_water_grayscale"]?.SetValue(new Color(100, 100, 100).ToVector3());

            // Snow is computed only when a scene exists, because GetSnow reads the session date
            // through the layers' scene.
            if (scene == null) Snow_coverage = 0;
            else Snow_coverage = GetSnow();
            shader.Effect.Parameters["snow_coverage"]?.SetValue(Snow_coverage);

            // The "demo" rectangle limits the visible area. The order is demo area, then game
            // region, then mod region, then a rectangle larger than the world that does not limit
            // anything.
            if (scene != null && scene.Demo && scene.Settings.Game_mode != GameMode.Discover)
            {
                // The demo area applies only to demo scenes outside discover mode.
                shader.Effect.Parameters["demo"]?.SetValue(GetDemoArea(scene));
            }
            else if (scene != null && scene.Settings.Region != null)
            {
                shader.Effect.Parameters["demo"]?.SetValue(GetRegionArea(scene));
            }
            else if (scene != null && ModRegionUI.Instance != null)
            {
                shader.Effect.Parameters["demo"]?.SetValue(GetModRegionArea(scene));
            }
            else
            {
                // In the normalised map space a rectangle from -10 to 10 contains the whole 0 to 1
                // map.
                shader.Effect.Parameters["demo"]?.SetValue(new Vector4(-10, -10f, 10, 10));
            }

            //frustum planes
            atlas.draw_camera = camera;
            atlas.draw_width = targets.Texture.Width;
            atlas.draw_height = targets.Texture.Height;
            // The screen corners are padded, with extra at the bottom, so that chunks just
            // off-screen or raised by parallax are still rendered.
            Vector3[] coordinates = new Vector3[]{
                camera.ToWorld3D(new Vector2(-100, -100)),
                camera.ToWorld3D(new Vector2(targets.Texture.Width + 100, -100)),
                camera.ToWorld3D(new Vector2(-100, targets.Texture.Height + 300)),
                camera.ToWorld3D(new Vector2(targets.Texture.Width + 100, targets.Texture.Height + 300)),
            };
            // The area covers the X and Z bounding box of the four padded corners.
            Vector3 tl = GetTopLeft(coordinates);
            Vector3 br = GetBottomRight(coordinates);
            VectorRectangle area = new VectorRectangle(tl.X, tl.Z, br.X, br.Z);

            //draw
            EffectPassUtility.ApplyNew(shader.Effect.CurrentTechnique.Passes[GetPass(camera)]);
            DrawBatch<VertexPositionTexture, DrawTexture>.PrepareDraw();
            // Every chunk receives the same zoom level, computed once from the camera distance.
            int level = GetZoomLevel(camera);
            for (int i = 0; i < chunks.Length; i++)
            {
                chunks[i].Render(engine, shader, area, level);
            }

            //finish
            WorldMapChunk.FinishRender(engine, level);

            //reset
            engine.Device.DepthStencilState = DepthStencilState.None;
            engine.Device.BlendState = BlendState.AlphaBlend;
        }

        /// <summary>
        /// Example: with view 1 at camera distance 100 and a quality other than 0 or 1, this
        /// returns "GrayscaleParallaxAO". A distance of 200 at the same settings gives
        /// "GrayscaleParallax".
        /// </summary>
        private string GetPass(Camera3D camera)
        {
            string pass = this.pass;
            if (view != 0)
            {
                pass = "Grayscale";
            }
            else if (pass == "Color")
            {
                // The mode switch reads the last engine's main scene, not the scene held by the
                // draw layers.
                if (GameEngine.Last.Main_scene is GameScene scene)
                {
                    // Demo scenes, discover mode, and mod mode with an open region UI all use the
                    // Demo pass.
                    if (scene.Demo || scene.Settings.Game_mode == GameMode.Discover || (scene.Settings.Game_mode == GameMode.Mod && ModRegionUI.Instance != null))
                    {
                        pass = "Demo";
                    }
                    else if (scene.Settings.Region != null)
                    {
                        pass = "Region";
                    }
                }
            }

            // The same distance measure that GetZoomLevel and RenderWorldFinal use.
            float cam_dist = Vector3.Distance(camera.Position, camera.Target);

            // The pass suffix rises with quality. Beyond 250 distance only the base pass is used.
            // Beyond 160 or at quality 1 parallax is added. Closer than that, parallax with AO is
            // used.
            if (Main.Settings.world_quality == 0 || cam_dist > 250) //base quality
            {
                return pass;
            }
            else if (Main.Settings.world_quality == 1 || cam_dist > 160) //higher than base, so have parallax
            {
                return pass + "Parallax";
            }
            else
            {
                return pass + "ParallaxAO";
            }
        }

        /// <summary>
        /// Starts from the first item, so the array needs at least one item. The result is the
        /// minimum X and minimum Z, with Y set to 0.
        /// </summary>
        private Vector3 GetTopLeft(Vector3[] items)
        {
            float X = items[0].X;
            float Z = items[0].Z;

            for (int i = 0; i < items.Length; i++)
            {
                if (items[i].X < X) X = items[i].X;
                if (items[i].Z < Z) Z = items[i].Z;
            }

            return new Vector3(X, 0, Z);
        }

        /// <summary>
        /// Returns the maximum X and maximum Z, with Y set to 0, and also needs at least one item.
        /// </summary>
        private Vector3 GetBottomRight(Vector3[] items)
        {
            float X = items[0].X;
            float Z = items[0].Z;

            for (int i = 0; i < items.Length; i++)
            {
                if (items[i].X > X) X = items[i].X;
                if (items[i].Z > Z) Z = items[i].Z;
            }

            return new Vector3(X, 0, Z);
        }

        /// <summary>
        /// Longitude.X is the left edge and Longitude.Y the right edge. Latitude.Y is the top and
        /// Latitude.X the bottom.
        /// </summary>
        private Vector4 GetModRegionArea(GameScene scene)
        {
            decimal right = ModRegionUI.Instance.Longitude.Y;
            // A right edge given past 180 is brought back into the -180 to 180 range.
            if (right > 180) right -= 360;

            // The top-left corner uses the left longitude with the top latitude.
            Vector2 tl = GameScene.GetWorldPosition(new DVector(ModRegionUI.Instance.Longitude.X, ModRegionUI.Instance.Latitude.Y));
            Vector2 br = GameScene.GetWorldPosition(new DVector(right, ModRegionUI.Instance.Latitude.X));
            // Converts the world positions into the shader's normalised map space using the chunk
            // grid extent. Example: 400.75 equals 4 chunks of 100.1875 width.
            return new Vector4((float)(tl.X / Coordinates.World_projection_width), (float)(tl.Y / Coordinates.World_projection_height), (float)(br.X / Coordinates.World_projection_width), (float)(br.Y / Coordinates.World_projection_height));
        }

        /// <summary>
        /// Builds the same rectangle from the game settings' region instead of the mod UI.
        /// </summary>
        private Vector4 GetRegionArea(GameScene scene)
        {
            decimal right = scene.Settings.Region.Longitude.Y;
            // Example: a right edge of 190 becomes -170.
            if (right > 180) right -= 360;

            Vector2 tl = GameScene.GetWorldPosition(new DVector(scene.Settings.Region.Longitude.X, scene.Settings.Region.Latitude.Y));
            Vector2 br = GameScene.GetWorldPosition(new DVector(right, scene.Settings.Region.Latitude.X));
            return new Vector4((float)(tl.X / Coordinates.World_projection_width), (float)(tl.Y / Coordinates.World_projection_height), (float)(br.X / Coordinates.World_projection_width), (float)(br.Y / Coordinates.World_projection_height));
        }

        /// <summary>
        /// The demo corners come straight from the scene, with no longitude wrapping.
        /// </summary>
        private Vector4 GetDemoArea(GameScene scene)
        {
            Vector2 tl = GameScene.GetWorldPosition(scene.Demo_tl);
            Vector2 br = GameScene.GetWorldPosition(scene.Demo_br);
            return new Vector4((float)(tl.X / Coordinates.World_projection_width), (float)(tl.Y / Coordinates.World_projection_height), (float)(br.X / Coordinates.World_projection_width), (float)(br.Y / Coordinates.World_projection_height));
        }

        /// <summary>
        /// Collects up to five countries that have at least one city, taken in array order.
        /// </summary>
        private int[] GetDemoCountries(GameScene scene)
        {
            if (demo_countries == null)
            {
                demo_countries = new int[5];
                int count = 0;
                // Stops at five entries even if more countries qualify.
                for (int i = 0; i < scene.Countries.Length && count < demo_countries.Length; i++)
                {
                    if (scene.Countries[i].Cities.Length > 0)
                    {
                        // Country indices are stored as index + 1, and the unused slots are filled
                        // with 255, the same convention the shader uses for countries.
                        demo_countries[count++] = i + 1;
                    }
                }
                for (; count < demo_countries.Length; count++)
                {
                    demo_countries[count] = 255;
                }
            }

            return demo_countries;
        }

        /// <summary>
        /// Composites the terrain target and the static-user target into render_target, where null
        /// means the back buffer, using the final landmass shader.
        /// </summary>
        private void RenderWorldFinal(GameEngine engine, Camera3D camera, RenderTarget2D render_target)
        {
            engine.Device.SetRenderTarget(render_target);

            //data
            GameShader shader = MainData.Shader_landmass_final;
            // Clip-space corners of the whole target, so no matrix is needed.
            VertexPositionTexture[] v = new VertexPositionTexture[] {
                new VertexPositionTexture(
                    new Vector3(-1f, -1f, 0),
                    new Vector2(0f, 1f)),
                new VertexPositionTexture(
                    new Vector3(-1f, 1f, 0),
                    new Vector2(0f, 0f)),
                new VertexPositionTexture(
                    new Vector3(1f, -1f, 0),
                    new Vector2(1f, 1f)),
                new VertexPositionTexture(
                    new Vector3(1f, 1f, 0),
                    new Vector2(1f, 0f))
            };


            float cam_dist = Vector3.Distance(camera.Position, camera.Target);

            shader.Effect.Parameters["SpriteTexture"]?.SetValue(targets.Target);
            shader.Effect.Parameters["GameTexture"]?.SetValue(targets.Target_game);
            // Without an explicit target, the texel follows the game target's size. Otherwise it
            // follows the output size.
            if (render_target == null)
            {
                shader.Effect.Parameters["texel"]?.SetValue(new Vector2(1f / targets.Target_game.Width, 1f / targets.Target_game.Height));
            }
            else
            {
                shader.Effect.Parameters["texel"]?.SetValue(new Vector2(1f / render_target.Width, 1f / render_target.Height));
            }
            // Example: a camera distance of 4 gives 3, and any distance of 12 or more gives 1.
            shader.Effect.Parameters["water_edges_blur"]?.SetValue(MathF.Max(12f / cam_dist, 1));
            shader.Effect.Parameters["chromatic"]?.SetValue(Main.Settings.chromatic);
            shader.Effect.Parameters["borders"]?.SetValue(borders);
            // Halves the game layer's opacity whenever a non-zero view is active.
            shader.Effect.Parameters["game_opacity"]?.SetValue(view > 0 ? 0.5f : 1);

            // The highlight applies only in discover mode, with the cursor country inside the
            // country array and having no visible cities.
            if (engine.Main_scene is GameScene game && game.Settings.Game_mode == GameMode.Discover && game.Cursor_country < game.Countries.Length && game.Countries[game.Cursor_country].HasVisibleCities(game) == false)
            {
                // The shader compares countries as a fraction of 255 with index + 1. A value of
                // 255 means no country is highlighted.
                shader.Effect.Parameters["country"]?.SetValue((game.Cursor_country + 1) / 255f);
                // The positive label colour at 10 percent alpha.
                Vector4 val = LabelPresets.Color_positive.ToVector4();
                val.W = 0.1f;
                shader.Effect.Parameters["country_color"]?.SetValue(val);
            }
            else
            {
                shader.Effect.Parameters["country"]?.SetValue(255f);
            }

            batch.Add(v);
            EffectPassUtility.ApplyNew(shader.Effect.CurrentTechnique.Passes[0]);
            // Point sampling on both samplers keeps the composite pixel-exact.
            engine.Device.SamplerStates[0] = SamplerState.PointClamp;
            engine.Device.SamplerStates[1] = SamplerState.PointClamp;
            DrawBatch<VertexPositionTexture, DrawTexture>.PrepareDraw();
            // A full-screen quad in clip space, with V flipped, composites the terrain and game
            // targets.
            batch.DrawOnlyShape();
            // Cleared straight away, so the quad is not drawn again by the next pass.
            batch.Clear();
        }

        /// <summary>
        /// Reuses the composite pass at quarter resolution, then blurs that result into Fast_blur.
        /// It finishes with the back buffer selected.
        /// </summary>
        private void DoRenderFastBlur(GameEngine engine, Camera3D camera)
        {
            //render low scale first
            RenderWorldFinal(engine, camera, fast_blur_prep);

            // Fast_blur must already exist, which RenderUIBlur ensures.
            engine.Device.SetRenderTarget(Fast_blur);
            // The red clear is fully covered by the blur quad.
            engine.Device.Clear(Color.Red);

            GameShader shader = MainData.Shader_blur;
            VertexPositionTexture[] v = new VertexPositionTexture[] {
                new VertexPositionTexture(
                    new Vector3(0, 0, 0),
                    new Vector2(0f, 0)),
                new VertexPositionTexture(
                    new Vector3(Fast_blur.Width, 0, 0),
                    new Vector2(1f, 0)),
                new VertexPositionTexture(
                    new Vector3(0, Fast_blur.Height, 0),
                    new Vector2(0f, 1)),
                new VertexPositionTexture(
                    new Vector3(Fast_blur.Width, Fast_blur.Height, 0),
                    new Vector2(1f, 1))
            };

            //blur

            Matrix m;
            // This is a pixel-space orthographic projection with Y pointing down, matching the
            // quad built from the target size.
            Matrix.CreateOrthographicOffCenter(0, Fast_blur.Width, Fast_blur.Height, 0, 0, -1f, out m);

            shader.Effect.Parameters["SpriteTexture"]?.SetValue(fast_blur_prep);
            // Set without ?., so the blur shader must declare MatrixTransform.
            shader.Effect.Parameters["MatrixTransform"]
                 .SetValue(m);
            // The texel size comes from the unblurred source, which has the same size as
            // Fast_blur.
            shader.Effect.Parameters["texel"]?.SetValue(new Vector2(1f / fast_blur_prep.Width, 1f / fast_blur_prep.Height));
            // The blur shader takes 32 steps with a size of 4.
            shader.Effect.Parameters["steps"]?.SetValue(32);
            shader.Effect.Parameters["size"]?.SetValue(4);
            batch.Add(v);
            EffectPassUtility.ApplyNew(shader.Effect.CurrentTechnique.Passes[0]);
            // Linear sampling lets the blur read between source pixels.
            engine.Device.SamplerStates[0] = SamplerState.LinearClamp;
            DrawBatch<VertexPositionTexture, DrawTexture>.PrepareDraw();
            batch.DrawOnlyShape();
            batch.Clear();

            //reset
            engine.Device.SetRenderTarget(null);
        }

        private void RenderStaticUsers(GameEngine engine, Camera3D camera)
        {
            // Static users draw into the game target, which is cleared to transparent so the
            // composite can blend it over the terrain.
            engine.Device.SetRenderTarget(targets.Target_game);
            engine.Device.Clear(Color.Transparent);

            //set shaders
            engine.Data.D_shader.Effect.Parameters["MatrixTransform"]?.SetValue(camera.GetMatrix());
            MainData.Shader_switch_yz.Effect.Parameters["MatrixTransform"]?.SetValue(camera.GetMatrix());
            MainData.Shader_particle.Effect.Parameters["MatrixTransform"]?.SetValue(camera.GetMatrix());
            MainData.Shader_roads.Effect.Parameters["MatrixTransform"]?.SetValue(camera.GetMatrix());
            MainData.Shader_arrow_line.Effect.Parameters["MatrixTransform"]?.SetValue(camera.GetMatrix());
            MainData.Shader_vehicles.Effect.Parameters["MatrixTransform"]?.SetValue(camera.GetMatrix());

            GameShader shader = MainData.Shader_vehicles_selected;
            shader.Effect.Parameters["MatrixTransform"]?.SetValue(camera.GetMatrix());
            // Also set without ?., so this shader must declare texel.
            shader.Effect.Parameters["texel"]
                .SetValue(engine.Data.GetAtlas("vehicle_atlas").Texel);

            //graphics setup
            engine.Device.RasterizerState = RasterizerState.CullNone;
            engine.Device.SamplerStates[0] = SamplerState.LinearWrap;

            //roads
            RenderRoadsBottomRound(engine);
            RenderRoadsBottom(engine);
            RenderRailsBottom(engine);
            RenderRoadsTopRound(engine);
            RenderRoadsTop(engine);
            RenderRailsTopRound(engine);
            RenderRailsTop(engine);

            // Road-side building layers draw after the roads, so they appear on top.
            RenderLayer(ThreadDrawLayer.DrawLayer.RBuildTopRound);
            RenderLayer(ThreadDrawLayer.DrawLayer.RBuildTop);

            // New road and rail pieces draw over the existing network.
            RenderLayer(ThreadDrawLayer.DrawLayer.RoadRailNew);

            //layers
            RenderLayer(ThreadDrawLayer.DrawLayer.ArrowLines);
        }

        //graphics
        private void RenderUsers(GameEngine engine, Camera3D camera)
        {
            //data
            engine.Device.RasterizerState = RasterizerState.CullNone;
            engine.Device.SamplerStates[0] = SamplerState.LinearWrap;
            // Draws what this thread has already put into the merged Cities and CitiesBellow
            // layers, which are the world names and logos, before the worker contents are
            // transferred below.
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.Cities].Draw();
            draw_system.Layers[(int)ThreadDrawLayer.DrawLayer.CitiesBellow].Draw();

            //ao layers
            RenderLayer(ThreadDrawLayer.DrawLayer.CitiesAO);

            //model layers
            RenderLayer(ThreadDrawLayer.DrawLayer.CitiesBellow);
            RenderLayer(ThreadDrawLayer.DrawLayer.Cities);
            RenderLayer(ThreadDrawLayer.DrawLayer.VehicleIcons);
            // The vehicle layers use the shared static effect_default. The selected passes swap it
            // to the tint shader, so their order matters.
            RenderLayer(ThreadDrawLayer.DrawMultiLayer.Vehicles, false);
            RenderLayer(ThreadDrawLayer.DrawMultiLayer.VehiclesSelect, true);
            RenderLayer(ThreadDrawLayer.DrawLayer.Smoke);
            // Particles sit between the smoke and the text.
            RenderParticles(engine);
            RenderLayer(ThreadDrawLayer.DrawLayer.Text);
            RenderLayer(ThreadDrawLayer.DrawMultiLayer.Planes, false);
            RenderLayer(ThreadDrawLayer.DrawMultiLayer.PlanesSelect, true);
            // The route is drawn last, above everything else.
            RenderLayer(ThreadDrawLayer.DrawLayer.Route);
        }

        /// <summary>
        /// Waits for each layer in turn and renders its particles straight away, so particles from
        /// earlier layers can draw while later ones are still being filled.
        /// </summary>
        private void RenderParticles(GameEngine engine)
        {
            GameShader shader = MainData.Shader_particle;
            shader.Effect.Parameters["SpriteTexture"]?.SetValue(MainData.Icon_particle.Texture.Get(engine).GetTexture2D(engine.Device));
            EffectPassUtility.ApplyNew(shader.Effect.CurrentTechnique.Passes[0]);
            for (int i = 0; i < layers.Length; i++)
            {
                // Busy-waits on the worker layers and keeps flushing graphics work until each one
                // has finished filling its buffers. Reading a layer earlier would race with its
                // worker thread.
                while (!layers[i].Completed)
                {
                    GraphicsWrap.Flush(1, 0);
                }

                if (layers[i].Particles.Count > 0)
                {
                    sprite_instance.Render(layers[i].Particles, MainData.Icon_particle, engine);
                }
            }
        }

        private void RenderRoadsBottomRound(GameEngine engine)
        {
            // The lambda picks which array of the layer gets merged.
            RenderRoadsRound(MainData.Texture_road_bottom_round.Get(engine).GetTexture2D(engine.Device), l => l.Roads_bottom_round, engine);
            RenderLayer(ThreadDrawLayer.DrawLayer.RoadsBottomRound);
        }

        private void RenderRoadsBottom(GameEngine engine)
        {
            // Straight segments are drawn in one colour per pass, taken from layer 0.
            RenderRoads(MainData.Texture_road_bottom.Get(engine).GetTexture2D(engine.Device), l => l.Roads_bottom, layers[0].Color_roads_back, engine);
            RenderLayer(ThreadDrawLayer.DrawLayer.RoadsBottom);
        }

        private void RenderRailsBottom(GameEngine engine)
        {
            RenderRoads(MainData.Texture_road_bottom.Get(engine).GetTexture2D(engine.Device), l => l.Rails_bottom, layers[0].Color_rails_back, engine);
            RenderLayer(ThreadDrawLayer.DrawLayer.RailsBottom);
        }

        private void RenderRoadsTop(GameEngine engine)
        {
            RenderRoads(MainData.Texture_road_top.Get(engine).GetTexture2D(engine.Device), l => l.Roads_top, layers[0].Color_roads, engine);
            RenderLayer(ThreadDrawLayer.DrawLayer.RoadsTop);
        }

        private void RenderRailsTop(GameEngine engine)
        {
            RenderRoads(MainData.Texture_rails_top.Get(engine).GetTexture2D(engine.Device), l => l.Rails_top, layers[0].Color_rails, engine);
            RenderLayer(ThreadDrawLayer.DrawLayer.RailsTop);
        }

        private void RenderRoadsTopRound(GameEngine engine)
        {
            RenderRoadsRound(MainData.Texture_road_top_round.Get(engine).GetTexture2D(engine.Device), l => l.Roads_top_round, engine);
            RenderLayer(ThreadDrawLayer.DrawLayer.RoadsTopRound);
        }

        private void RenderRailsTopRound(GameEngine engine)
        {
            RenderRoadsRound(MainData.Texture_rails_top_round.Get(engine).GetTexture2D(engine.Device), l => l.Rails_top_round, engine);
            RenderLayer(ThreadDrawLayer.DrawLayer.RailsTopRound);
        }

        /// <summary>
        /// Gathers one array of round caps from all layers and draws it in a single instanced call
        /// with no sprite.
        /// </summary>
        private void RenderRoadsRound(Texture2D texture, Func<ThreadDrawLayer, GrowArray<VertexPositionColorTexture>> get, GameEngine engine)
        {
            GameShader shader = MainData.Shader_roads;
            shader.Effect.Parameters["SpriteTexture"]?.SetValue(texture);
            EffectPassUtility.ApplyNew(shader.Effect.CurrentTechnique.Passes["Instanced"]);

            // Layer 0's array is used as the accumulator and the other layers are appended to it.
            // That is why i starts from 0 but only i > 0 is merged. Layer 0's data therefore grows
            // by the others until the layers are cleared next frame.
            GrowArray<VertexPositionColorTexture> vertices = get.Invoke(layers[0]);
            // The wait comes before reading, for every layer.
            for (int i = 0; i < layers.Length; i++)
            {
                while (!layers[i].Completed)
                {
                    GraphicsWrap.Flush(1, 0);
                }

                GrowArray<VertexPositionColorTexture> other = get.Invoke(layers[i]);
                if (i > 0 && other.Count > 0) vertices.Add(other);
            }

            if (vertices.Count > 0)
            {
                sprite_instance.Render(vertices, null, engine);
            }
        }

        /// <summary>
        /// Like RenderRoadsRound, but for straight segments: it uses the InstancedStraight pass, a
        /// single colour for all instances, and the data-carrying sprite instance.
        /// </summary>
        private void RenderRoads(Texture2D texture, Func<ThreadDrawLayer, GrowArray<VertexPositionDataTexture>> get, Color color, GameEngine engine)
        {
            GameShader shader = MainData.Shader_roads;
            shader.Effect.Parameters["SpriteTexture"]?.SetValue(texture);
            shader.Effect.Parameters["instanced_color"]?.SetValue(color.ToVector4());
            EffectPassUtility.ApplyNew(shader.Effect.CurrentTechnique.Passes["InstancedStraight"]);
            GrowArray<VertexPositionDataTexture> vertices = get.Invoke(layers[0]);

            for (int i = 0; i < layers.Length; i++)
            {
                while (!layers[i].Completed)
                {
                    GraphicsWrap.Flush(1, 0);
                }

                GrowArray<VertexPositionDataTexture> other = get.Invoke(layers[i]);
                if (i > 0 && other.Count > 0) vertices.Add(other);
            }

            if (vertices.Count > 0)
            {
                sprite_data_instance.Render(vertices, null, engine);
            }
        }

        /// <summary>
        /// Sets the static default effect before drawing, so batches without their own effect take
        /// the selected or the normal vehicle shader.
        /// </summary>
        private void RenderLayer(ThreadDrawLayer.DrawMultiLayer layer, bool selected = false)
        {
            if (selected)
            {
                DrawBatchLayer<VertexPosition2Color2Texture, DrawTexture>.effect_default = MainData.Shader_vehicles_selected.Effect;
            }
            else
            {
                DrawBatchLayer<VertexPosition2Color2Texture, DrawTexture>.effect_default = MainData.Shader_vehicles.Effect;
            }

            Draw(layer);

            // Draws whatever FillBufferOrDraw staged and empties the buffer for the next layer.
            draw_buffer_multi.Draw(draw_system_multi.Layers[(int)layer].Effect);
            draw_buffer_multi.Clear();
        }

        private void RenderLayer(ThreadDrawLayer.DrawLayer layer)
        {
            Draw(layer);

            // Uses the effect assigned to this layer in the constructor.
            draw_buffer.Draw(draw_system.Layers[(int)layer].Effect);
            draw_buffer.Clear();
        }

        /// <summary>
        /// Gathers each layer's collision list into one. It runs after RenderUsers, whose waits
        /// have already seen every layer complete.
        /// </summary>
        private void GatherCollisions()
        {
            collisions.Clear();

            // Without a scene the list stays empty.
            if (layers[0].Scene == null) return;

            for (int i = 0; i < layers.Length; i++)
            {
                collisions.Add(layers[i].Collisions);
            }

            //put selected at highest
            IUser selected = layers[0].Scene.Selection.Hover as IUser;
            if (selected != null)
            {
                for (int i = 0; i < collisions.Count; i++)
                {
                    if (collisions[i].User == selected)
                    {
                        // Moves the hovered user's collision entry to the end of the list so that
                        // it has the highest priority. The break is required because the list
                        // changes during iteration.
                        collisions.Add(collisions[i]);
                        collisions.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Draws the merged Debug layer with its assigned effect.
        /// </summary>
        private void DrawDebug(GameEngine engine)
        {
            RenderLayer(ThreadDrawLayer.DrawLayer.Debug);
        }

        /// <summary>
        /// A fixed main light direction.
        /// </summary>
        private Vector2 GetLight(GameEngine engine)
        {
            return new Vector2(1f, 0);
        }

        private Vector2 GetLightB(GameEngine engine)
        {
            // Works out to (-0.2, 0.12).
            return new Vector2(-0.5f, 0.3f) * 0.4f;
        }

        private Vector2 GetLightC(GameEngine engine)
        {
            // Works out to (-0.1, -0.4).
            return new Vector2(-0.25f, -1) * 0.4f;
        }

        /// <summary>
        /// Builds a normalised sun direction from the session date and time, or from the current
        /// UTC time when there is no scene.
        /// </summary>
        private Vector3 GetSun(GameEngine engine)
        {
            DateTime time = DateTime.UtcNow;

            if (layers[0].Scene != null)
            {
                //get current dateTime
                Session session = layers[0].Scene.Session;
                float seconds_per_day = 86400;
                // Session.Second is spread across the days of the month to get a day number. The
                // +1 is added because DateTime days start at 1.
                int days = (int)((session.Second / seconds_per_day) * DateTime.DaysInMonth((int)session.Year, (int)session.Month)) + 1;
                time = new DateTime((int)session.Year, (int)session.Month, days);
                time = time.AddSeconds(session.Second);
            }

            float SECONDS_IN_DAY = 24 * 60 * 60;
            // Seconds since midnight on the computed date.
            float day_percentage = (float)(time.Hour * 60 + time.Minute) * 60 + time.Second;
            day_percentage /= SECONDS_IN_DAY;
            // This shifts the day by a quarter so the sun's phase lines up at 6:00 instead of
            // midnight.
            day_percentage -= 0.25f;
            // The leap-year check affects only the day term of the yearly cycle.
            float days_in_year = DateTime.IsLeapYear(time.Year) ? 366 : 365;
            float year_percentage = MathF.Cos((time.Month / 12f + time.Day / days_in_year) * MathF.PI * 2);
            // Example: at 12:00 the day phase is 0.25, so the daily sine term is at its maximum of
            // 0.92 and the cosine term is 0. The yearly cosine tilts the Y axis by up to 0.39.
            return Vector3.Normalize(new Vector3(MathF.Sin(day_percentage * MathF.PI * 2) * 0.92f + 0.08f * (1 - MathF.Abs(year_percentage)), year_percentage * 0.39f, MathF.Cos(day_percentage * MathF.PI * 2) * 0.92f + 0.08f * (1 - MathF.Abs(year_percentage))));
        }

        /// <summary>
        /// With a scene, this is (Month - 1 + Second / 86400) / 12. Example: month 7 with Second 0
        /// gives 0.5. Without a scene it uses the day of the year plus the time of day.
        /// </summary>
        private float GetYearPercentage()
        {
            DateTime time = DateTime.UtcNow;

            if (layers[0].Scene != null)
            {
                Session session = layers[0].Scene.Session;
                float seconds_per_day = 86400;
                float percentage = (float)session.Second / seconds_per_day;
                percentage = ((session.Month - 1) + percentage) / 12.0f;
                return percentage;
            }

            // Example: day 100 at noon gives 100.5, which divided by 365 is about 0.275.
            double start = time.Hour + (time.Minute / 60f) + (time.Second / 3600f);
            start = start / 24f + time.DayOfYear;

            if (DateTime.IsLeapYear(time.Year)) return (float)(start / 366);
            return (float)(start / 365);
        }

        /// <summary>
        /// Example: a year fraction of 0.5 gives 0.6, and 0.85 gives 0.6 + 0.5 × 0.4 = 0.8.
        /// </summary>
        private float GetSnow()
        {
            float percentage = GetYearPercentage();
            if (percentage < 0.3f)
            {
                // Snow falls linearly from 1 to 0.6 over the first 30% of the year, stays at 0.6,
                // and rises back to 1 over the last 30%. Example: 0.15 gives 0.8.
                return 1 - ((percentage / 0.3f) * 0.4f);
            }
            else if (percentage > 0.7f)
            {
                return 0.6f + ((percentage - 0.7f) / 0.3f) * 0.4f;
            }
            return 0.6f;
        }


        /// <summary>
        /// Waits for each layer, moves its batches for this index into the merged layer, and then
        /// fills the multi buffer or draws directly.
        /// </summary>
        private void Draw(ThreadDrawLayer.DrawMultiLayer layer)
        {
            int index = (int)layer;
            for (int i = 0; i < layers.Length; i++)
            {
                while (!layers[i].Completed)
                {
                    GraphicsWrap.Flush(1, 0);
                }

                // Transfers move the per-thread batches into the merged layer on the render
                // thread, after the layer is complete.
                layers[i].LayersMulti[index].Transfer(draw_system_multi.Layers[index]);
            }

            draw_system_multi.Layers[index].FillBufferOrDraw(draw_buffer_multi);
        }

        /// <summary>
        /// Does the same for single-colour layers, filling draw_buffer.
        /// </summary>
        private void Draw(ThreadDrawLayer.DrawLayer layer)
        {
            int index = (int)layer;
            for (int i = 0; i < layers.Length; i++)
            {
                while (!layers[i].Completed)
                {
                    GraphicsWrap.Flush(1, 0);
                }

                layers[i].Layers[index].Transfer(draw_system.Layers[index]);
            }

            draw_system.Layers[index].FillBufferOrDraw(draw_buffer);
        }

        /// <summary>
        /// Example: a camera distance of 3 gives level 6, and 100 gives level 1.
        /// </summary>
        private int GetZoomLevel(Camera3D camera)
        {
            float cam_dist = Vector3.Distance(camera.Position, camera.Target);
            // Each zoom level halves the camera distance. Below 0.16 gives 11, and 160 or more
            // gives 0.
            if (cam_dist < 0.16f) return 11;
            if (cam_dist < 0.325f) return 10;
            if (cam_dist < 0.65f) return 9;
            if (cam_dist < 1.25f) return 8;
            if (cam_dist < 2.5f) return 7;
            if (cam_dist < 5f) return 6;
            if (cam_dist < 10f) return 5;
            if (cam_dist < 20f) return 4;
            if (cam_dist < 40f) return 3;
            if (cam_dist < 80f) return 2;
            if (cam_dist < 160f) return 1;
            return 0;
        }

        /// <summary>
        /// Maps a world position to the atlas cell held in the lookup texture, then reads that
        /// pixel from the atlas texture. Both reads are single-pixel GPU readbacks.
        /// </summary>
        private Color SamplePixel(Vector2 uv)
        {
            // The atlas pixel size in UV units, used to turn the final cell position into atlas
            // UV.
            Vector2 texel = new Vector2(1f / atlas.Size, 1f / atlas.Size);
            // Example: Resolution 256 gives Atlas_size × 2.
            int full_atlas = WorldAtlas.Atlas_size * 512 / WorldAtlas.Resolution;
            int chunk_width = WorldAtlas.Resolution;

            // With Resolution 256 the integer factor 512 / 256 is 2, so the width becomes 100.1875
            // × Atlas_size, one chunk width per atlas unit.
            float screen_width = 50.09375f * WorldAtlas.Atlas_size;
            float screen_height = 50.01f * WorldAtlas.Atlas_size;

            // 512 / Resolution is integer division, so it gives 2 for 256 and 4 for 128.
            screen_width *= 512 / WorldAtlas.Resolution;
            screen_height *= 512 / WorldAtlas.Resolution;

            //switch coords
            uv.X /= screen_width;
            // After these divisions one chunk grid's worth of the map spans 0 to 1.
            uv.Y /= screen_height;

            // Wraps X into the range of one horizontal repeat of the world. With Resolution 256
            // the modulus is 1, so the X value 1.25 becomes (1.25 + 1) % 1 = 0.25. The +1 keeps
            // slightly negative inputs positive, but only for inputs above -1.
            uv.X = (uv.X + 1) % (256f / chunk_width);
            // From here on, target is the position being resolved into an atlas pixel.
            Vector2 target = uv;

            // After Dispose the atlas reference is null, so sampling returns transparent.
            if (atlas == null) return Color.Transparent;

            // The lookup texel's red and green channels give the cell origin, and its blue channel
            // gives the scale.
            Color end = SampleTexture(atlas.Lookup, target);
            // Channel values are bytes, from 0 to 255.
            float end_scale = end.B;

            // The lookup texel's blue channel is the scale divisor. A blue value of 0 divides by
            // zero and gives infinity, and the modulo steps that follow then leave target
            // unchanged.
            end_scale = 1f / full_atlas / end_scale;
            // These two steps reduce target to its fractional position inside one atlas cell. That
            // position is then added to the cell origin held in the R and G channels.
            target.X %= end_scale;
            target.Y %= end_scale;
            target.X /= end_scale;
            target.Y /= end_scale;

            // Example: a cell origin of (3, 5) with a fraction of (0.5, 0.25) gives atlas pixel
            // (3.5, 5.25) × Resolution, converted to UV by the texel size.
            return SampleTexture(atlas.Texture, (new Vector2(end.R, end.G) + target) * chunk_width * texel);
        }


        /// <summary>
        /// Nearest-pixel read with no filtering. The uv value runs from 0 to 1 over the texture.
        /// </summary>
        private Color SampleTexture(Texture2D texture, Vector2 uv)
        {
            // A one-element buffer for the single pixel read.
            Color[] end = new Color[1];
            uv.X *= texture.Width;
            uv.Y *= texture.Height;

            // The cast truncates towards zero, so -0.5 becomes 0, not -1.
            int x = (int)(uv.X);
            int y = (int)(uv.Y);

            // Adding the size before the modulo wraps coordinates from -Width up to Width into
            // range. Values further out of range stay negative and break GetData.
            x = (x + texture.Width) % texture.Width;
            y = (y + texture.Height) % texture.Height;

            // This is a GPU readback of a single pixel on every call. Keep it out of per-frame
            // loops that run over many points.
            texture.GetData(0, new Rectangle(x, y, 1, 1), end, 0, 1);
            // Returns the single pixel that was read.
            return end[0];
        }

    }
}
