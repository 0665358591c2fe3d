using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.Utility;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PriraVio.Utility;

namespace Tests;

/// <summary>
/// Needs a GraphicsDevice (a display: run under xvfb-run). The batch test needs the device only;
/// the data test starts the engine as the game does, so it also needs the default shaders under
/// Content/ beside the test assembly and the engine's embedded default font.
/// </summary>
public class EngineDrawingTests
{
    [Theory]
    [InlineData(typeof(VertexPositionColor2Texture))]
    [InlineData(typeof(VertexPosition2Color2Texture))]
    [InlineData(typeof(VertexPositionDataTexture))]
    public void VertexFormats_DeclareTheirOwnMemoryLayout(Type format)
    {
        var declaration = (VertexDeclaration)format.GetField("VertexDeclaration").GetValue(null);
        Assert.Equal(Marshal.SizeOf(format), declaration.VertexStride);
    }

    [Fact]
    public void SpriteWithOverlay_FillsTheMultiTextureBatch()
    {
        GraphicsThread.Run(game =>
        {
            DrawBatchSystem<VertexPositionColor2Texture, DrawMultiTexture>.SetUp(null, game.GraphicsDevice);
            var texture = new GameTexture(new DrawTexture(new TextureData(8, 4)));
            var overlay = new GameTexture(new DrawTexture(new TextureData(16, 16)));
            var layer = new DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture>();

            // Without an overlay the sprite adds nothing.
            new GameSprite(texture, null, null).Draw(layer, new VectorRectangle(10, 20, 26, 28), Color.Red, new Vector2(4, 8));
            Assert.Equal(0, layer.Batches_count);

            new GameSprite(new GameSprite(texture, null, null), overlay).Draw(layer, new VectorRectangle(10, 20, 26, 28), Color.Red, new Vector2(4, 8));
            GrowArray<VertexPositionColor2Texture> vertices = layer.batches[0].GetVertices();
            Assert.Equal(4, vertices.Count);
            // Corners in the order left-top, right-top, left-bottom, right-bottom; the overlay
            // coordinates are the sprite's pixels plus the offset, in overlay texels (1/16).
            Assert.Equal(new Vector3(10, 20, 0), vertices[0].Position);
            Assert.Equal(new Vector3(26, 28, 0), vertices[3].Position);
            Assert.Equal(Color.Red, vertices[2].Color);
            Assert.Equal(new Vector2(0, 0), vertices[0].TextureCoordinateA);
            Assert.Equal(new Vector2(1, 1), vertices[3].TextureCoordinateA);
            Assert.Equal(new Vector2(0.25f, 0.5f), vertices[0].TextureCoordinateB);
            Assert.Equal(new Vector2(0.75f, 0.5f), vertices[1].TextureCoordinateB);
            Assert.Equal(new Vector2(0.75f, 0.75f), vertices[3].TextureCoordinateB);
        });
    }

    [Fact]
    public void AtlasAndTextureDefinitions_LoadIntoTheRegionsTheSpritesDrawFrom()
    {
        string dir = Path.Combine(Path.GetTempPath(), "engine_data_" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(dir);
        try
        {
            Color packed = new Color(200, 40, 10), plain = new Color(10, 90, 250);
            new TextureData(Enumerable.Repeat(packed, 6 * 4).ToArray(), 6, 4).SavePng(dir + "packed.png");
            new TextureData(Enumerable.Repeat(plain, 5 * 3).ToArray(), 5, 3).SavePng(dir + "plain.png");
            File.WriteAllText(dir + "sprites.define",
                "ui_atlas { type = atlas; chunk_size = 32; size = 1; }\n" +
                "sprite_packed { type = sprite; path = packed.png; atlas { name = ui_atlas; preload = true; padding = true; } }\n" +
                "sprite_plain { type = sprite; path = plain.png; }\n");

            GraphicsThread.RunEngine(engine =>
            {
                engine.Load(dir);

                ISpriteUI sprite = engine.Data.GetSprite("sprite_packed");
                TextureData atlas = sprite.Atlas;
                Color[] pixels = atlas.GetData();
                Assert.Equal(32, atlas.Width);
                int x1 = (int)Math.Round(sprite.UV.x1 * atlas.Width), y1 = (int)Math.Round(sprite.UV.y1 * atlas.Height);
                int x2 = (int)Math.Round(sprite.UV.x2 * atlas.Width), y2 = (int)Math.Round(sprite.UV.y2 * atlas.Height);
                Assert.Equal((6, 4), (x2 - x1, y2 - y1));
                for (int y = y1; y < y2; y++)
                    for (int x = x1; x < x2; x++)
                        Assert.Equal(packed, pixels[x + y * atlas.Width]);

                ISpriteUI alone = engine.Data.GetSprite("sprite_plain");
                Assert.Equal((5, 3), (alone.Width, alone.Height));
                Assert.Equal(new VectorRectangle(0, 0, 1, 1).ToString(), alone.UV.ToString());
                Assert.All(alone.Atlas.GetData(), c => Assert.Equal(plain, c));
            });
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}

/// <summary>
/// MonoGame takes the first thread that makes a Game as its only UI thread, and GraphicsWrap
/// keeps to the thread that started the engine, so every test that needs the game's window or
/// device runs its body on this one thread, with the one game.
/// </summary>
static class GraphicsThread
{
    static readonly BlockingCollection<Action> work = Start();
    static GraphicsDeviceManager graphics;
    static Game game;
    static GameEngine engine;

    // The thread touches only its own queue, never this class's statics, so it cannot wait on
    // the class's initialisation.
    static BlockingCollection<Action> Start()
    {
        var queue = new BlockingCollection<Action>();
        new Thread(() =>
        {
            foreach (Action action in queue.GetConsumingEnumerable())
                action();
        }) { IsBackground = true }.Start();
        return queue;
    }

    /// <summary>
    /// The game starts as the program starts it: one frame run, which makes its window and device.
    /// </summary>
    static Game GetGame()
    {
        if (game == null)
        {
            game = new Game();
            graphics = new GraphicsDeviceManager(game);
            game.Content.RootDirectory = "Content";
            game.RunOneFrame();
        }
        return game;
    }

    public static void Run(Action<Game> action) => Invoke(() => action(GetGame()));

    /// <summary>On the graphics thread, for a test that makes the program's own game.</summary>
    public static void RunOnThread(Action action) => Invoke(action);

    public static void RunEngine(Action<GameEngine> action) => Invoke(() =>
    {
        if (engine == null)
        {
            GetGame();
            engine = new GameEngine();
            engine.Initialise(graphics, game, new InputKey(new KeyData[0]), game.Content);
        }
        action(engine);
    });

    public static void Invoke(Action action)
    {
        ExceptionDispatchInfo error = null;
        using var done = new ManualResetEventSlim();
        work.Add(() =>
        {
            try { action(); }
            catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
            done.Set();
        });
        done.Wait();
        error?.Throw();
    }
}
