/*
 * Saves a game scene to a multi-part file and loads it back. The parts are a header, file info, an
 * optional preview image, engine data, game data, any parts added by save listeners, and an
 * optional "local" part holding the last manual save path. Save gathers the game data and renders
 * the preview on the calling thread, then shows a status panel. FinishSaving then writes the file,
 * either at once or on a background worker. Autosaves are first written to a temporary "T.save",
 * which is then rotated into numbered slots. Load checks the version in the header, restores
 * Last_file, and hands the engine and game parts to the scene. A second class keeps one long value
 * per month, newest last, with sums and averages over recent months.
 */
using IXVIRO.Data;
using IXVIRO.UI;
using IXVIRO.UI.MainMenu;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.M3D;
using PriraVio.Utility;
using System.IO;

namespace IXVIRO.GameWorld
{
    public static class WorldSaving
    {
        /// <summary>
        /// Raised after the scene has read its data (on_load) or after the engine and game parts
        /// are added (on_save), so other code can read or add extra parts.
        /// </summary>
        public static event Action<MultiPartReadingStream> on_load;
        public static event Action<MultiPartSavingStream> on_save;

        /// <summary>
        /// Manual save or loaded file to return to. It is written, relative to the user data path,
        /// into the "local" part of each save, so that loading an autosave can restore it.
        /// </summary>
        public static string Last_file { get; private set; }
        public static void InvalidateLastFile ()
        {
            Last_file = null;
        }

        /// <summary>
        /// Used as the file signature for writing and reading, and also as the lock object that
        /// guards the saving flag in Save.
        /// </summary>
        public const string Header = "WwRush";

        public const int
            Preview_width = 800,
            Preview_height = 200;
        /// <summary>
        /// Created by Load(engine) and released by Unload. Both fields are always set or cleared
        /// together, so checking preview_targets alone tells whether they exist.
        /// </summary>
        private static RenderTarget2D preview_render_target;
        private static WorldMapTargets preview_targets;

        public static void Unload ()
        {
            if (preview_targets == null)
                return;

            preview_targets.Dispose();
            preview_targets = null;

            preview_render_target.Dispose();
            preview_render_target = null;
        }
        /// <summary>
        /// Does nothing if the preview resources already exist, so RenderPreview can call it before
        /// every save.
        /// </summary>
        public static void Load (GameEngine engine)
        {
            if (preview_targets != null)
                return;

            preview_render_target = new RenderTarget2D(engine.Device, Preview_width, Preview_height, false, SurfaceFormat.Color, DepthFormat.None);
            preview_targets = new WorldMapTargets(false);
            preview_targets.UpdateSize(engine, Preview_width, Preview_height);
        }

        /// <summary>
        /// Set only while Load(scene, path) applies the engine and game parts and raises on_load.
        /// The saving flag marks a save in progress between Save and the end of FinishSaving.
        /// </summary>
        public static bool loading = false;
        static bool saving = false;

        /// <summary>
        /// Creates the folder when it is missing, so callers can write into the returned path
        /// directly. GetAutoSavePath works the same way.
        /// </summary>
        public static string GetSavePath ()
        {
            string path = Main.GetUserDataPath() + $@"Saves{Path.DirectorySeparatorChar}";

            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            return path;
        }
        public static string GetAutoSavePath()
        {
            string path = Main.GetUserDataPath() + $@"AutoSaves{Path.DirectorySeparatorChar}";

            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            return path;
        }

        public static void QuickSave(GameScene scene, string name = "QuickSave.save")
        {
            Save(scene, GetAutoSavePath() + name);
        }
        /// <summary>
        /// The "T.save" name is what FinishSaving checks to rotate the file into the numbered
        /// autosave slots.
        /// </summary>
        public static void AutoSave(GameScene scene)
        {
            QuickSave(scene, "T.save");
        }

        /// <summary>
        /// Frees slot 01 by shifting every slot up one. For example, with autosaves = 3, "#03" is
        /// deleted, then "#02" moves to "#03" and "#01" to "#02". The loop counts down so that no
        /// move lands on a file that still exists. Numbers are padded to two digits.
        /// </summary>
        static void MoveAutosavesBack ()
        {
            string str = GetAutoSavePath() + "Auto Save #{n}.save";

            string filepath = str.Replace("{n}", Main.Settings.autosaves.ToString().PadLeft(2, '0'));

            if (File.Exists(filepath))
            {
                File.Delete(filepath);
            }

            for (int i = Main.Settings.autosaves - 1; i > 0; i--)
            {
                string current = str.Replace("{n}", i.ToString().PadLeft(2, '0'));
                string next = str.Replace("{n}", (i + 1).ToString().PadLeft(2, '0'));

                if (File.Exists(current))
                {
                    File.Move(current, next);
                }
            }
        }

        /// <summary>
        /// Builds the same header, info, engine and game parts as FinishSaving, but in memory. It
        /// adds no preview, no local part and does not raise on_save, and returns the file bytes.
        /// </summary>
        public static byte [] GetSave (GameScene scene)
        {
            SavingHeader header = new(Main.Version_data, Main.Version_game, scene.Demo);
            
            SavingStream stream_game = GetGameData(header, scene);

            MultiPartSavingStream stream = new();
            header.GetData(stream.Add("header", true));

            SaveFileInfo.Save(stream.Add("info", false), scene);
            stream.Add(GetEngineData(scene), "engine", true);
            stream.Add(stream_game, "game", true);

            MemoryStream file = new MemoryStream();
            stream.Write(file, Header);
            byte [] data = file.ToArray();
            file.Dispose();

            return data;
        }
        /// <summary>
        /// Scenes in Mod mode are never saved. The thread spins until no other save is running,
        /// then claims the flag under the lock. If another thread claimed it between the wait and
        /// the lock, the method recurses and waits again.
        /// </summary>
        public static void Save (GameScene scene, string path)
        {
            if (scene.Settings.Game_mode == GameMode.Mod)
                return;

            while (saving)
            {
                Thread.Sleep(1);
            }

            bool first = true;

            lock (Header)
            {
                if (saving)
                    first = false;
                else
                    saving = true;
            }

            if (!first)
            {
                Save(scene, path);
                return;
            }

            StateLog.SetState($"Started Saving", true);

            SavingHeader _header = new(Main.Version_data, Main.Version_game, scene.Demo);
            SavingStream _data_game = GetGameData(_header, scene);

            // The preview is only rendered, and the file only written in the background, when
            // ErrorHandle.Handled is false. Otherwise the preview part is left out and
            // FinishSaving runs on this thread.
            if (!ErrorHandle.Handled)
                RenderPreview(scene);

            Panel panel = new Panel(
                new ContentRectangle(0f, 0f, 0, MainData.Size_button),
                MainData.Panel_settings_shadow);

            panel.horizontal_alignment = HorizontalAlignment.Right;
            panel.vertical_alignment = VerticalAlignment.Bottom;
            panel.Zoom_local = Main.Settings.ui_zoom;
            panel.Mouse_visible = false;

            // The panel starts fully transparent and fades in. Its close animation is the slower
            // fade run when FinishSaving ends.
            panel.Opacity = 0f;
            scene.Engine.UI.AddControl(panel);

            panel.SetAnimation(AnimationPresets.Opacity(1f, 0.05f));
            panel.SetCloseAnimation(AnimationPresets.Opacity(0f, 3f, Keyframe.EaseInOutCubic));

            Label _label = LabelPresets.GetDefault(Localization.GetMainMenu("saving"), scene.Engine);
            _label.horizontal_alignment = HorizontalAlignment.Center;
            panel.TransferContent(_label);

            if (ErrorHandle.Handled)
            {
                FinishSaving(scene, path, _header, _data_game, _label);
            }
            else
            {
                Main.Workers.background_tasks.Add(() =>
                {
                    FinishSaving(scene, path, _header, _data_game, _label);
                }, true);
            }

            StateLog.SetState($"Finished Saving", true);
        }

        /// <summary>
        /// Renders the map through the main camera into the preview target, then sets the device
        /// render target back to null so later drawing goes to the back buffer.
        /// </summary>
        static void RenderPreview (GameScene scene)
        {
            Load(scene.Engine);
            scene.Map.Render(
                scene.Engine,
                scene.main_camera as Camera3D,
                scene.Batch.Layers[0],
                scene,
                preview_render_target,
                preview_targets);

            scene.Engine.Device.SetRenderTarget(null);
        }
        /// <summary>
        /// change records whether a save was marked in progress on entry. It is cleared as soon as
        /// the file is written, so the catch block only resets the flag when the failure happened
        /// before that point.
        /// </summary>
        private static void FinishSaving (GameScene scene, string path, SavingHeader header, SavingStream stream, Label label)
        {
            bool change = saving;

            try
            {
                MultiPartSavingStream final = new();
                header.GetData(final.Add("header", true));

                SaveFileInfo.Save(final.Add("info", false), scene);

                if (!ErrorHandle.Handled)
                {
                    SavePreview(final.Add("preview", true));
                }

                final.Add(GetEngineData(scene), "engine", true);
                final.Add(stream, "game", true);

                on_save?.Invoke(final);

                // Last_file is only updated further down, so this part stores the manual save that
                // was current before this one.
                if (Last_file != null)
                {
                    _ = final.Add("local", false) + Last_file.Replace(Main.GetUserDataPath(), "");
                }

                // Parts are written in the order they were added: header, info, preview, engine,
                // game, then any on_save parts, then local.
                final.Save(path, Header);

                saving = false;
                change = false;

                StateLog.SetState($"Finished Saving", true);
                label.Text = Localization.GetMainMenu("saved");

                string continue_path = Main.GetUserDataPath() + "continue.txt";

                // For an autosave, continue.txt points at slot 01 once rotation is done. Other
                // saves outside the autosave folder become Last_file. Every save path is stored in
                // continue.txt relative to the user data path.
                if (path.EndsWith("T.save"))
                {
                    FinishAutosave();
                    File.WriteAllText(continue_path, (GetAutoSavePath() + "Auto Save #01.save").Replace(Main.GetUserDataPath(), ""));
                }
                else
                {
                    if (!path.Contains(GetAutoSavePath()))
                    {
                        Last_file = path;
                    }

                    File.WriteAllText(continue_path, path.Replace(Main.GetUserDataPath(), ""));
                    MainData.Sound_save.Play(1f);
                }

                StateLog.SetState($"Finished File Saving", true);
            }
            catch
            {
                if (change)
                {
                    saving = false;
                }

                // label.Parent is the status panel, which is tinted to show the error. It is
                // closed with its fade animation whether the save succeeded or failed.
                label.Parent.Color = LabelPresets.Color_negative;
                label.Text = Localization.GetIO("error_saving");
                MainData.Sound_error.Play(1f);

                StateLog.SetState($"Could Not Save", true);
            }

            label.Parent.CloseWithAnimation(true);
        }

        /// <summary>
        /// Rotates only if the temporary file exists; MoveAutosavesBack frees slot 01 before the
        /// move.
        /// </summary>
        static void FinishAutosave ()
        {
            string tmp = GetAutoSavePath() + "T.save";

            if (!File.Exists(tmp))
                return;

            MoveAutosavesBack();

            File.Move(tmp, GetAutoSavePath() + "Auto Save #01.save");
        }
        /// <summary>
        /// Layout: width, height, then width × height × 4 bytes of Color pixels. With 800 × 200
        /// that is 640,000 bytes.
        /// </summary>
        static void SavePreview(SavingStream stream)
        {
            stream += Preview_width;
            stream += Preview_height;

            byte[] bytes = new byte[Preview_width * Preview_height * 4];
            GraphicsWrap.GetData(preview_render_target, bytes);
            stream.AddBytes(bytes);
        }
        static SavingStream GetEngineData (GameScene scene)
        {
            SavingStream stream = new SavingStream(16);
            scene.GetEngineData(stream);

            return stream;
        }
        static SavingStream GetGameData (SavingHeader header, GameScene scene)
        {
            SavingStream stream = new SavingStream(16);
            scene.GetData(header, stream);

            return stream;
        }
        static Span<byte> GetNullData ()
        {
            return new byte[0];
        }

        /// <summary>
        /// Returns null when the file cannot be opened with the Header signature. Only the info
        /// part is read.
        /// </summary>
        public static SaveFileInfo GetInfo (string path)
        {
            MultiPartReadingStream stream = MultiPartReadingStream.Get(path, Header);

            if (stream == null)
                return null;

            return new SaveFileInfo(stream.GetPart("info"));
        }
        /// <summary>
        /// Reads the layout written by SavePreview, one byte at a time, through the stream's
        /// implicit conversions. It returns null when the file cannot be opened, has no preview
        /// part, or any read fails.
        /// </summary>
        public static Texture2D GetPreviewTexture (string path, GraphicsDevice device)
        {
            try
            {
                MultiPartReadingStream stream = MultiPartReadingStream.Get(path, Header);

                if (stream == null)
                    return null;

                ReadingStream part = stream.GetPart("preview");

                if (part == null)
                    return null;

                int width = part;
                int height = part;
                byte[] bytes = new byte[width * height * 4];

                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = part;
                }

                Texture2D texture = new Texture2D(device, width, height, false, SurfaceFormat.Color);
                texture.SetData(bytes);

                return texture;
            }
            catch
            {
                return null;
            }
        }

        public static void QuickLoad(GameScene scene, string name = "QuickSave.save")
        {
            Load(scene, GetAutoSavePath() + name);
        }

        /// <summary>
        /// Accepts files with the Header signature, falling back to the "c" signature. Any
        /// exception or incompatible game or data version gives false; otherwise the header's
        /// entity check decides.
        /// </summary>
        public static bool Valid (string path, GameEngineData data)
        {
            SavingHeader header;

            try
            {
                MultiPartReadingStream stream = MultiPartReadingStream.Get(path, Header) ?? MultiPartReadingStream.Get(path, "c");

                if (stream == null)
                    return false;

                header = new(stream.GetPart("header"), data);

                if (!Main.Version_game.CompatibleVersion(header.Version_game))
                    return false;
                if (!Main.Version_data.CompatibleVersion(header.Version_data))
                    return false;
            }
            catch
            {
                return false;
            }

            return header.EntitiesValid();
        }
        /// <summary>
        /// Unlike Valid, this does not catch exceptions from reading or applying the parts. It only
        /// returns early when the file cannot be opened or the versions are incompatible.
        /// </summary>
        public static void Load (GameScene scene, string path)
        {
            StateLog.SetState($"Started Loading", true);

            MultiPartReadingStream stream = MultiPartReadingStream.Get(path, Header) ?? MultiPartReadingStream.Get(path, "c");

            if (stream == null)
            {
                MainData.Sound_error.Play(1f);
                return;
            }

            SavingHeader header = new(stream.GetPart("header"), scene.Engine.Data);

            if (!Main.Version_game.CompatibleVersion(header.Version_game) || !Main.Version_data.CompatibleVersion(header.Version_data))
            {
                MainData.Sound_error.Play(1f);
                StateLog.SetState($"Could Not Load", true);
                return;
            }

            // For autosaves, and for files outside the user data path, Last_file comes from the
            // stored local part when that file still exists, and is cleared otherwise. Any other
            // file becomes Last_file itself.
            if (path.Contains(GetAutoSavePath()) || !path.Contains(Main.GetUserDataPath()))
            {
                ReadingStream local = stream.GetPart("local");

                if (local != null)
                {
                    string local_path = local;

                    if (File.Exists(Main.GetUserDataPath() + local_path))
                    {
                        Last_file = Main.GetUserDataPath() + local_path;
                    }
                    else
                    {
                        InvalidateLastFile();
                    }
                }
                else
                {
                    InvalidateLastFile();
                }
            }
            else
            {
                Last_file = path;
            }

            loading = true;

            // Engine data is applied before game data, using the header that was read from the
            // same file.
            scene.SetEngineData(header, stream.GetPart("engine"));
            scene.SetData(header, stream.GetPart("game"));

            on_load?.Invoke(stream);

            loading = false;

            MainMenuBack.Close();

            StateLog.SetState($"Finished Loading", true);
        }
    }
    /// <summary>
    /// One entry per month, oldest first. The default constructor starts with a single zero month,
    /// so there is always a current month to write to.
    /// </summary>
    public class YearlyMetrics
    {
        GrowArray<long> months;

        public int Months => months.Count;
        public long this[int i] => months[i];

        public YearlyMetrics ()
        {
            months = new(8);
            NextMonth();
        }
        public YearlyMetrics (SavingHeader header, ReadingStream stream, GameScene scene)
        {
            months = new(8);
            SetData(header, stream, scene);
        }

        /// <summary>
        /// Adds to the newest month only.
        /// </summary>
        public void Write (long amount)
        {
            months.Items[months.Count - 1] += amount;
        }

        /// <summary>
        /// Sums offset.count months, starting offset.month_offset months before the current one and
        /// never past it. For example, with Count = 5, month_offset = 1 and count = 3, start is 3,
        /// so indexes 3 and 4 are summed and the loop stops. Months before the first entry still
        /// use up the count but add nothing.
        /// </summary>
        public long Get (DateOffset offset)
        {
            int start = months.Count - offset.month_offset - 1;

            if (start >= months.Count)
                return 0;

            long value = 0;

            for(int i = 0; i < offset.count && start < months.Count; i++, start++)
            {
                if (start < 0)
                    continue;

                value += months[start];
            }

            return value;
        }
        /// <summary>
        /// An id of 0 is the current month. An id out of range returns the oldest month.
        /// </summary>
        public long GetOffset (int id)
        {
            if (id >= months.Count || id < 0)
                return months[0];

            return months[months.Count - 1 - id];
        }

        /// <summary>
        /// Returns the larger of the current and previous month. GetLastMonth and GetLastLastMonth
        /// fall back to newer months when history is short.
        /// </summary>
        public long GetBestOfTwo ()
        {
            if (GetCurrentMonth() <= GetLastMonth())
                return GetLastMonth();

            return GetCurrentMonth();
        }

        public long GetCurrentMonth ()
        {
            return months.Last;
        }
        public long GetLastMonth ()
        {
            if (months.Count > 1)
            {
                return months[months.Count - 2];
            }

            return GetCurrentMonth();
        }
        public long GetLastLastMonth()
        {
            if (months.Count > 2)
            {
                return months[months.Count - 3];
            }

            return GetLastMonth();
        }

        /// <summary>
        /// Sums the newest count months, clamped to how many exist.
        /// </summary>
        public long GetSum (int count)
        {
            if (count > months.Count)
                count = months.Count;

            long value = 0;

            for(int i = 0; i < count; i++)
            {
                value += months[months.Count - i - 1];
            }

            return value;
        }
        public long GetQuarterAverage ()
        {
            return GetSumAverage(4);
        }
        /// <summary>
        /// Averages the newest count months, clamped, with integer division. For example, 10, 20,
        /// 30 and 41 give 101 / 4 = 25.
        /// </summary>
        public long GetSumAverage (int count)
        {
            if (count > months.Count)
                count = months.Count;

            long value = 0;

            for (int i = 0; i < count; i++)
            {
                value += months[months.Count - i - 1];
            }

            return value / count;
        }

        /// <summary>
        /// Sums at most the 12 newest months. GetCurrentYear instead sums session.Month of the
        /// newest months.
        /// </summary>
        public long GetRollingYear ()
        {
            long value = 0;

            for (int i = 0; i < 12 && i < months.Count; i++)
            {
                value += months[months.Count - i - 1];
            }

            return value;
        }
        public long GetCurrentYear (Session session)
        {
            long value = 0;

            for (int i = 0; i < session.Month && i < months.Count; i++)
            {
                value += months[months.Count - i - 1];
            }

            return value;
        }

        public void NextMonth ()
        {
            months.Add(0);
        }

        /// <summary>
        /// Writes the count, then each month oldest first. SetData reads back the same order and
        /// appends to the list it was given.
        /// </summary>
        public void GetData (SavingHeader header, SavingStream stream)
        {
            stream += months.Count;

            for(int i = 0; i < months.Count; i++)
            {
                stream += months[i];
            }
        }
        private void SetData (SavingHeader header, ReadingStream stream, GameScene scene)
        {
            int count = stream;

            for(int i = 0; i < count; i++)
            {
                months.Add(stream);
            }
        }
    }
}
