/*
 * Renders the game scene at double the requested size into an offscreen render target, halves it
 * with mipmap downsampling and saves JPEG files: one in the current language, then one for each
 * listed localization code. TakeScreenshot first resizes the UI, zoom, selection and camera
 * matrices to the doubled size and warms up the drawing. It then picks a free file name and calls
 * the per-language GetScreenshot, which switches Localization, warms up again, captures, and
 * switches back. Afterwards the target is disposed and the UI size and zoom are returned to the
 * engine's values.
 */
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using IXVIRO.UI.MainMenu;
using JALVOTRO.Drawing;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using System;
using System.IO;
using System.Windows.Forms;

namespace IXVIRO.GameWorld;
public static class ScreenshotUtil
{
    private static readonly char slash = Path.DirectorySeparatorChar;

    public static string GetPath()
    {
        // Screenshots go in a "Screenshots" subfolder of the app data path, ending with the
        // platform separator so a file name can be appended directly.
        return Main.GetAppDataPath() + "Screenshots" + slash;
    }

    #region Full screen-shots
    private static string GetValidName(string path)
    {
        // The starting index is a guess from the file count divided by 15, and the loop then steps
        // up to the first free name. For example, 32 existing files start at 2, giving
        // "scr_0002.jpg"; if that exists, "scr_0003.jpg" is tried next.
        int index = Directory.GetFiles(path).Length / 15;
        string file;
        do
        {
            file = path + "scr_" + index.ToString().PadLeft(4, '0') + ".jpg";
            index++;
        }
        while (File.Exists(file));
        return file;
    }

    public static void TakeScreenshot(GameScene scene, int width, int height)
    {
        string path = ScreenshotUtil.GetPath();
        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);

        // The target is twice the requested size in each direction. It has a 16-bit depth buffer
        // only when vehicles_quality is 3 or more.
        RenderTarget2D target = new(scene.Engine.Device, width * 2, height * 2, false, SurfaceFormat.Color, Main.Settings.vehicles_quality >= 3 ? DepthFormat.Depth16 : DepthFormat.None);

        // Setting size
        scene.UI.SizeChange(new Microsoft.Xna.Framework.Point(width * 2, height * 2));
        SettingsUI.SetZoom(Main.Settings.ui_zoom * 2, scene.Engine);
        ((IControl)scene.UI.controls).TryUpdateSize();
        scene.Selection.SizeChange();
        scene.main_camera.GetMatrix(new Microsoft.Xna.Framework.Point(width * 2, height * 2));

        // Required for drawing
        scene.UI.Update(scene.Engine.Mouse, new Microsoft.Xna.Framework.GameTime(TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100)), scene.show_ui && scene.Engine.Main_scene == scene && !Main.BlockGameInput());
        // The scene's matrices must be rebuilt for the doubled size before anything is drawn into
        // the target.
        GameScene.UpdateMatrices(scene.Engine, new Microsoft.Xna.Framework.Point(width * 2, height * 2));

        // Taking screenshot
        Warmup(scene, target);
        // The name is chosen only after the warmup. The language variants are derived from it by
        // replacing ".jpg" with a suffix, so they share the same index.
        path = GetValidName(path);
        // The first image uses whatever language is active, without reloading localization.
        GetScreenshot(scene, target, path);
        GetScreenshot(scene, target, path.Replace(".jpg", "_german.jpg"),     "de");
        GetScreenshot(scene, target, path.Replace(".jpg", "_spanish.jpg"),    "es");
        GetScreenshot(scene, target, path.Replace(".jpg", "_french.jpg"),     "fr");
        GetScreenshot(scene, target, path.Replace(".jpg", "_italian.jpg"),    "it");
        GetScreenshot(scene, target, path.Replace(".jpg", "_japanese.jpg"),   "ja");
        GetScreenshot(scene, target, path.Replace(".jpg", "_koreana.jpg"),    "ko");
        GetScreenshot(scene, target, path.Replace(".jpg", "_lithuanian.jpg"), "lt");
        GetScreenshot(scene, target, path.Replace(".jpg", "_dutch.jpg"),      "nl");
        GetScreenshot(scene, target, path.Replace(".jpg", "_polish.jpg"),     "pl");
        GetScreenshot(scene, target, path.Replace(".jpg", "_brazilian.jpg"),  "pt");
        GetScreenshot(scene, target, path.Replace(".jpg", "_russian.jpg"),    "ru");
        GetScreenshot(scene, target, path.Replace(".jpg", "_turkish.jpg"),    "tr");
        GetScreenshot(scene, target, path.Replace(".jpg", "_ukrainian.jpg"),  "uk");
        GetScreenshot(scene, target, path.Replace(".jpg", "_schinese.jpg"),   "zhs");
        GetScreenshot(scene, target, path.Replace(".jpg", "_tchinese.jpg"),   "zht");

        target.Dispose();
        scene.UI.SizeChange(scene.Engine.Size);
        SettingsUI.SetZoom(Main.Settings.ui_zoom / 2, scene.Engine);
    }

    /// <summary>
    /// Writes the session's task data into a save stream, reads it straight back into the session,
    /// and then rebuilds the UI.
    /// </summary>
    private static void FullyReloadUI(GameScene scene)
    {
        SavingHeader header = new(Main.Version_data, Main.Version_game, scene.Demo);
        SavingStream stream = new(16);
        scene.Session.Tasks.GetData(header, stream);
        scene.Session.Tasks.SetData(header, new ReadingStream(stream.GetBytes()), scene);
        scene.ReloadUI();
    }

    // Initially, the backgrounds are transparent -> run a lot of frames to make it copy them -> problem is solved
    private static void Warmup(GameScene scene, RenderTarget2D target)
    {
        FullyReloadUI(scene);

        // Sixty frames run, each with a fixed 100 ms game time. Every frame updates each UI panel
        // that exists and draws the map and UI into the target, flushing the graphics each time;
        // these frames are never saved.
        for (int i = 0; i < 60; i++)
        {
            scene.UI.Update(scene.Engine.Mouse, new Microsoft.Xna.Framework.GameTime(TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100)), scene.show_ui && scene.Engine.Main_scene == scene && !Main.BlockGameInput());
            scene.Tasks_ui?.Update();
            scene.Time_ui?.Update();
            scene.Info_ui?.Update();
            scene.Create_ui?.Update();
            scene.Floating_info_ui?.Update();
            scene.Selection.Update();
            scene.Action?.Update();
            scene.Map.Render(scene.Engine, scene.main_camera, scene.Batch.Layers[0], scene, target, null);
            scene.UI.Draw();
            scene.Batch.Draw();
            scene.Batch.Clear();
            GraphicsWrap.FullFlush();
        }
    }

    /// <summary>
    /// Switches to the given language and, when the UI is shown, re-warms with instant animations
    /// so the new texts are already in place. It then captures, and reloads the previous language
    /// so later captures and the game continue unchanged.
    /// </summary>
    private static void GetScreenshot(GameScene scene, RenderTarget2D target, string path, string language)
    {
        string old = Localization.Language;

        Localization.Reload(language, scene.Engine, scene, true);
        scene.UI.instant_animation = true;
        if (scene.show_ui)
            Warmup(scene, target);
        scene.UI.instant_animation = false;
        GraphicsWrap.FullFlush();
        GetScreenshot(scene, target, path);

        Localization.Reload(old, scene.Engine, scene, true);
    }

    private static void GetScreenshot(GameScene scene, RenderTarget2D target, string path)
    {
        // Locking the device keeps other code that locks it from drawing while the map and UI are
        // rendered into the target.
        lock (scene.Engine.Device)
        {
            scene.Map.Render(scene.Engine, scene.main_camera, scene.Batch.Layers[0], scene, target, null);

            if (scene.show_ui)
            {
                scene.UI.Draw();

                scene.Batch.Draw();
                scene.Batch.Clear();
            }
        }

        TextureData data = new(target);
        data.GetData();
        // The mipmap step halves each side. For example, a 1920x1080 request renders at 3840x2160
        // and is saved at 1920x1080.
        TextureData smaller = new(TextureData.GetMipmaps(data.GetData(), data.Width, data.Height), data.Width / 2, data.Height / 2);
        smaller.SaveJpeg(path);
    }
    #endregion
}
