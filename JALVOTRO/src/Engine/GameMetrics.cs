/*
 * Collects frame timing and drawing statistics for the engine loop and estimates how much GPU
 * memory the graphics device's live resources use. Three FrameCounters, each created with 24, time
 * different spans: rfps spans from one update start to the next, ups spans one update, and fps
 * spans one draw. The engine must pair StartUpdateLoop with EndUpdateLoop and StartDrawLoop with
 * EndDrawLoop. GetVram reads the device's private resource list through reflection and adds up a
 * byte estimate for each resource type it recognises.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using SDL2;
using JALVOTRO.Utility;

namespace JALVOTRO.Engine {
	public class GameMetrics {
        private FrameCounter rfps;
        private FrameCounter ups;
        private FrameCounter fps;
        public readonly DateTime Time_started;
        public TimeSpan Time_played { get; private set; }
        public long Triangles { get; private set; }
        public long Draw_calls { get; private set; }
        /// <summary>
        /// Taken from the last rfps measurement, so it is the time between the last two update
        /// starts.
        /// </summary>
        public float Delta { get => (float)rfps.Last; }
        public float Frames_per_second { get => rfps.Frames_per_second; }
        public float Ups_ms { get => ups.Average_ms; }
        public float Ups { get => ups.Frames_per_second; }
        public float Fps_ms { get => fps.Average_ms; }
        public float Fps { get => fps.Frames_per_second; }

        public GameMetrics() {
            rfps = new FrameCounter(24);
            ups = new FrameCounter(24);
            fps = new FrameCounter(24);
            Time_started = DateTime.Now;
            Time_played = new TimeSpan();
        }

        internal void StartUpdateLoop(GameTime game_time) {
            // Ending and at once restarting the counter makes each measurement cover a full cycle
            // from one update start to the next.
            rfps.End();
            rfps.Start();
            ups.Start();
            // Play time only grows by the elapsed game time of each update.
            Time_played = Time_played.Add(game_time.ElapsedGameTime);
        }

        internal void EndUpdateLoop() {
            ups.End();
        }

        internal void StartDrawLoop(GameEngine engine) {
            fps.Start();
            // While a draw is running these hold the negated cumulative device counts; EndDrawLoop
            // then sets them to the device's counts.
            Triangles = -engine.Device.Metrics.PrimitiveCount;
            Draw_calls = -engine.Device.Metrics.DrawCount;
            
        }

        internal void EndDrawLoop(GameEngine engine) {
            fps.End();
            Triangles = engine.Device.Metrics.PrimitiveCount;
            Draw_calls = engine.Device.Metrics.DrawCount;
        }

        public static long GetVram(GraphicsDevice device) {
            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            // Reflection reads GraphicsDevice's private "_resources" field, a list of weak
            // references; entries whose target has already been collected are skipped.
            List<WeakReference> resources = (List<WeakReference>)typeof(GraphicsDevice).GetField("_resources", flags)?.GetValue(device);
            long size = 0;
            for (int i = 0; i < resources.Count; i++) {
                if (resources[i].IsAlive) {
                    // Branch order matters: RenderTarget2D derives from Texture2D, so it is tested
                    // first, and TextureCube is tested before plain Texture. State objects,
                    // effects and other textures count as zero.
                    if (resources[i].Target is SamplerState) {
                    } else if (resources[i].Target is BlendState) {
                    } else if (resources[i].Target is DepthStencilState) {
                    } else if (resources[i].Target is RasterizerState) {
                    } else if (resources[i].Target is Effect) {
                    } else if (resources[i].Target is RenderTarget2D r2d) {
                        size += GetVram(r2d.Width, r2d.Height, r2d.Format);
                        if (r2d.DepthStencilFormat != DepthFormat.None) {
                            // Depth buffers add 4, 3 or 2 bytes per pixel; for example, a
                            // 1920x1080 target with Depth24Stencil8 adds 8,294,400 bytes.
                            if (r2d.DepthStencilFormat == DepthFormat.Depth24Stencil8)
                                size += r2d.Width * r2d.Height * 4;
                            else if (r2d.DepthStencilFormat == DepthFormat.Depth24)
                                size += r2d.Width * r2d.Height * 3;
                            else if (r2d.DepthStencilFormat == DepthFormat.Depth16)
                                size += r2d.Width * r2d.Height * 2;
                        }
                    } else if (resources[i].Target is Texture2D t2d) {
                        int w = t2d.Width;
                        int h = t2d.Height;
                        // Each mip level halves both sides with integer division. A 256x256 Color
                        // texture with 9 levels adds 262144+65536+16384+4096+1024+256+64+16+4 =
                        // 349524 bytes.
                        for (int j = 0; j < t2d.LevelCount; j++) {
                            size += GetVram(w, h, t2d.Format);
                            w /= 2;
                            h /= 2;
                        }
                    } else if (resources[i].Target is TextureCube tcu) {
                        int sz = tcu.Size;
                        for (int j = 0; j < tcu.LevelCount; j++) {
                            // A cube texture stores six square faces per mip level.
                            size += GetVram(sz, sz, tcu.Format) * 6;
                            sz /= 2;
                        }
                    } else if (resources[i].Target is Texture) {

                    } else if (resources[i].Target is IndexBuffer index) {
                        // 16-bit indices take 2 bytes each and all others take 4.
                        if(index.IndexElementSize == IndexElementSize.SixteenBits) {
                            size += index.IndexCount * 2;
                        }else{
                            size += index.IndexCount * 4;
                        }
                    } else if (resources[i].Target is VertexBuffer vb) {
                        // Vertex buffers count as vertex count times the declaration's stride.
                        size += vb.VertexCount * vb.VertexDeclaration.VertexStride;
                    } else if (resources[i].Target is VertexDeclaration vd) {
                        size += vd.VertexStride;
                    }
                }
            }
            return size;
        }

        /// <summary>
        /// Gives bytes per surface from a fixed cost per pixel for each format. Block-compressed
        /// formats cost a fraction of a byte, so a 64x64 Dxt1 surface gives 64*64/2 = 2048 bytes.
        /// Casting to long before multiplying keeps large surfaces from overflowing int.
        /// </summary>
        private static long GetVram(int width, int height, SurfaceFormat format) {
            switch (format) {
                case SurfaceFormat.Vector4:
                    return (long)width * height * 16;
                case SurfaceFormat.Rgba64:
                case SurfaceFormat.Vector2:
                case SurfaceFormat.HalfVector4:
                    return (long)width * height * 8;
                case SurfaceFormat.Color:
                case SurfaceFormat.NormalizedByte4:
                case SurfaceFormat.Rgba1010102:
                case SurfaceFormat.Rg32:
                case SurfaceFormat.Single:
                case SurfaceFormat.HalfVector2:
                case SurfaceFormat.HdrBlendable:
                case SurfaceFormat.Bgr32:
                case SurfaceFormat.Bgra32:
                case SurfaceFormat.ColorSRgb:
                case SurfaceFormat.Bgr32SRgb:
                case SurfaceFormat.Bgra32SRgb:
                    return (long)width * height * 4;
                case SurfaceFormat.Bgr565:
                case SurfaceFormat.Bgra5551:
                case SurfaceFormat.Bgra4444:
                case SurfaceFormat.NormalizedByte2:
                case SurfaceFormat.HalfSingle:
                    return (long)width * height * 2;
                case SurfaceFormat.Dxt3:
                case SurfaceFormat.Dxt5:
                case SurfaceFormat.Alpha8:
                case SurfaceFormat.Dxt3SRgb:
                case SurfaceFormat.Dxt5SRgb:
                case SurfaceFormat.RgbaAtcExplicitAlpha:
                case SurfaceFormat.RgbaAtcInterpolatedAlpha:
                case SurfaceFormat.Rgb8Etc2:
                case SurfaceFormat.Srgb8Etc2:
                case SurfaceFormat.Rgb8A1Etc2:
                case SurfaceFormat.Srgb8A1Etc2:
                case SurfaceFormat.Rgba8Etc2:
                case SurfaceFormat.SRgb8A8Etc2:
                    return (long)width * height;
                case SurfaceFormat.Dxt1:
                case SurfaceFormat.Dxt1SRgb:
                case SurfaceFormat.RgbPvrtc4Bpp:
                case SurfaceFormat.RgbaPvrtc4Bpp:
                case SurfaceFormat.RgbEtc1:
                case SurfaceFormat.Dxt1a:
                    return (long)width * height / 2;
                case SurfaceFormat.RgbPvrtc2Bpp:
                case SurfaceFormat.RgbaPvrtc2Bpp:
                    return (long)width * height / 4;
            }
            // Any format not listed counts as zero bytes.
            return 0;
        }
    }
}
