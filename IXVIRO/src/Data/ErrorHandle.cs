/*
 * Turns the first reported exception into a crash report. The report is a log file next to the
 * executable, plus a multipart message sent over Main.Connection with versions, frame metrics, the
 * error text, settings and the current game. A quick save follows, then an exit through main.
 * Handled stays true afterwards, which also makes Connection keep its link open even with
 * analytics off.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using IXVIRO.GameWorld;
using IXVIRO.UI;
using JALVOTRO.Engine;
using JALVOTRO.Utility;

namespace IXVIRO.Data
{
    public class ErrorHandle
    {
        /// <summary>
        /// Serves as the lock for the Handled guard and is used to exit; when null the guard runs
        /// unlocked and Handle never calls Exit.
        /// </summary>
        public static Main main;

        public static bool Handled { get; private set; }

        public static void Handle(Exception e)
        {
            if (main != null)
            {
                lock (main)
                {
                    // Only the first call continues; any later error, including one raised during
                    // reporting, returns here.
                    if (Handled) return;
                    Handled = true;
                }
            }
            else
            {
                if (Handled) return;
                Handled = true;
            }

            // Update runs before the null check below, so this line skips it when Main.Connection is
            // not set.
            Main.Connection?.Update();
            string error = string.Concat(e.Message, "\n", e);

            // A failed log write must not stop the report, so its exception is swallowed.
            try { File.WriteAllText(Environment.ProcessPath + ".log.txt", error); }
            catch { }

            if (Main.Connection != null)
            {
                Stopwatch watch = new();
                watch.Start();
                while (!Main.Connection.Connected && watch.Elapsed.Seconds < 4) Main.Connection.Update();
                watch.Stop();
                if (Main.Connection.Connected)
                {
                    MultiPartSavingStream file = new();
                    SavingStream save = file.Add("error", true);
                    save += Main.Version_game.ToString();
                    save += Main.Version_data.ToString();
                    if (GameEngine.Last != null && GameEngine.Last.Metrics != null)
                    {
                        save += GameEngine.Last.Metrics.Fps;
                        save += GameEngine.Last.Metrics.Delta;
                    }
                    else
                    {
                        // Zeros keep the error part's layout the same when no engine metrics
                        // exist.
                        save += 0f;
                        save += 0f;
                    }
                    save += error;

                    Main.Connection.Update();

                    if (Main.Settings != null)
                    {
                        // Any failure while saving settings or the game is swallowed, so the error
                        // part already built is still sent.
                        try
                        {
                            SaveSettings(file.Add("settings", true));
                            SavingHeader header = SaveGame(file.Add("game", true), file.Add("engine", true));

                            // Without a game scene SaveGame returns null: no header part is added
                            // and the empty game and engine parts are removed.
                            if (header != null) header.GetData(file.Add("header", true));
                            else
                            {
                                file.Remove("game");
                                file.Remove("engine");
                            }
                        }
                        catch { }
                    }
                    MemoryStream stream = new();
                    file.Write(stream, "c");
                    Main.Connection.SendData(stream.ToArray());

                    if (Main.Settings != null) TryAQuickSave();

                    while (!Main.Connection.Complete) Main.Connection.Update();
                    // The wait for Complete and this pause both come before main.Exit, giving the
                    // sent data time to leave before the process ends.
                    Thread.Sleep(TimeSpan.FromSeconds(2));
                }
            }
            else if (Main.Settings != null) TryAQuickSave();
            main?.Exit();
        }

        private static void TryAQuickSave()
        {
            try
            {
                // A null GameEngine.Last throws here and is swallowed, as is any failure of the
                // save itself.
                if (GameEngine.Last.Main_scene is GameScene scene)
                    WorldSaving.QuickSave(scene, "Crash.save");
            }
            catch { }
        }

        /// <summary>
        /// The field order is the format; a reader must take the same fields in this order, ending
        /// with StateLog.Current.
        /// </summary>
        public static void SaveSettings(SavingStream stream)
        {
            stream += Main.Settings.language;
            stream += Main.Settings.currency;
            stream += Main.Settings.metric;
            stream += Main.Settings.autosaves;
            stream += Main.Settings.run_in_background;
            stream += Main.Settings.zoom_to_cursor;
            stream += Main.Settings.edge_scrolling;
            stream += Main.Settings.camera_speed;
            stream += Main.Settings.lock_cursor;
            stream += Main.Settings.mouse_sensitivity;
            stream += Main.Settings.mouse_movement;
            stream += Main.Settings.audio;
            stream += Main.Settings.audio_ui;
            stream += Main.Settings.music;
            stream += Main.Settings.ambience;
            stream += Main.Settings.cruise;
            stream += Main.Settings.resolution;
            stream += Main.Settings.fullscreen;
            stream += Main.Settings.borderless;
            stream += Main.Settings.ui_zoom;
            stream += Main.Settings.vsync;
            stream += Main.Settings.fps_cap;
            stream += Main.Settings.world_quality;
            stream += Main.Settings.world_resolution;
            stream += Main.Settings.road_rail_quality;
            stream += Main.Settings.road_rail_draw_distance;
            stream += Main.Settings.vehicles_quality;
            stream += Main.Settings.vehicles_scale;
            stream += Main.Settings.day_night;
            stream += Main.Settings.fireworks;
            stream += Main.Settings.chromatic;
            stream += StateLog.Current;
        }

        public static SavingHeader SaveGame(SavingStream stream, SavingStream engine)
        {
            // Returns null for any main scene that is not a GameScene; Handle relies on this to
            // drop the game parts.
            if (GameEngine.Last.Main_scene is not GameScene scene) return null;

            SavingHeader header = new(Main.Version_data, Main.Version_game, scene.Demo);

            // Engine data is written to its own stream before the scene writes its data along with
            // the header.
            scene.GetEngineData(engine);
            scene.GetData(header, stream);

            return header;
        }
    }
}
