using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace JALVOTRO.Drawing
{
    /// <summary>
    /// Collected DrawBatchLayers to draw multiple textures with different shaders.
    /// </summary>
    public class DrawBatchSystem<T, D> where T : struct, IVertexType where D : IDrawTexture
    {
        /// <summary>
        /// Layers of batches, played back in specific order with different effects.
        /// </summary>
        public DrawBatchLayer<T, D>[] Layers { get; private set; }

        /// <summary>
        /// Layers are drawn in index order, so a lower index is drawn first.
        /// </summary>
        public DrawBatchSystem(int layers)
        {
            Layers = new DrawBatchLayer<T, D>[layers];

            for (int i = 0; i < layers; i++)
            {
                Layers[i] = new DrawBatchLayer<T, D>();
            }
        }

        public void Clear()
        {
            for (int i = 0; i < Layers.Length; ++i)
            {
                Layers[i].Clear();
            }
        }

        public void ClearEvents()
        {
            for (int i = 0; i < Layers.Length; ++i)
            {
                Layers[i].ClearEvents();
            }
        }

        public void UpdateMatrix(int new_width, int new_height, bool full = false)
        {
            Matrix projection;
            // Pixel space with y pointing down: (0,0) is top left and (width,height) is bottom
            // right.
            Matrix.CreateOrthographicOffCenter(0f, new_width, new_height, 0f, 0f, -1f, out projection);

            UpdateMatrix(projection, full);
        }

        /// <summary>
        /// Updates the transform matrix for one or all effects.
        /// </summary>
        /// <param name="full">True: All layers. False: Only the default shader.</param>
        public void UpdateMatrix(Matrix projection, bool full = false)
        {
            EffectParameter matrix_prev = null;


            if (!full)
            {
                // The default shader only; per-layer effects keep their old matrix.
                matrix_prev = DrawBatchLayer<T, D>.effect_default.Parameters["MatrixTransform"];
                matrix_prev.SetValue(projection);
                DrawBatchLayer<T, D>.effect_default.CurrentTechnique.Passes[0].ApplyNew();
                OnUpdateMatrix?.Invoke(projection);

                return;
            }
            else
            {
                for (int i = 0; i < Layers.Length; ++i)
                {
                    // Disposed layer effects are dropped so the layer falls back to the default
                    // effect.
                    if(Layers[i].Effect.IsDisposed) 
                    {
                        Layers[i].effect = null;
                        continue;
                    }

                    //Updates the matrix for specific shaders
                    EffectParameter matrix = Layers[i].Effect.Parameters["MatrixTransform"];

                    // Layers that share one effect come one after another, so comparing with the
                    // last parameter set skips repeats of the same effect. Repeats that are not
                    // adjacent are set again.
                    if (matrix != matrix_prev)
                    {
                        matrix_prev = matrix;
                        matrix.SetValue(projection);
                        Layers[i].Effect.CurrentTechnique.Passes[0].ApplyNew();
                        OnUpdateMatrix?.Invoke(projection);
                    }
                }
            }
        }

        /// <summary>
        /// Both ends are included; for example, 2 to 4 sets layers 2, 3 and 4.
        /// </summary>
        public void SetDefaultShader(int from, int to, Effect effect)
        {
            for (; from <= to; ++from)
            {
                Layers[from].effect = effect;
            }
        }

        public void SetDefaultShader(Effect effect)
        {
            for (int i = 0; i < Layers.Length; ++i)
            {
                Layers[i].effect = effect;
            }
        }

        /// <summary>
        /// Sets up basic shader to draw with.
        /// </summary>
        public static void SetUp(Effect effect, GraphicsDevice device)
        {
            DrawBatchLayer<T, D>.effect_default = effect;
            DrawBatch<T, D>.device = device;
        }

        /// <summary>
        /// Sets up basic draw settings ready to batch texture draw batches.
        /// </summary>
        /// <param name="depth_stencil">Default DepthStencilState.None</param>
        public void SetUpDraw(BlendState blend_state = null, RasterizerState rasterizer_state = null, SamplerState sampler_state = null, DepthStencilState depth_stencil = null)
        {
            DrawBatch<T, D>.device.BlendState = blend_state ?? BlendState.AlphaBlend;
            DrawBatch<T, D>.device.DepthStencilState = depth_stencil ?? DepthStencilState.None;
            DrawBatch<T, D>.device.RasterizerState = rasterizer_state ?? RasterizerState.CullNone;
            DrawBatch<T, D>.device.SamplerStates[0] = sampler_state ?? SamplerState.LinearWrap;

            DrawBatchLayer<T, D>.effect_default.CurrentTechnique.Passes[0].ApplyNew();
        }



        public int metric_triangles;
        public int metric_draw_calls;
        public int metric_sprites;

        /// <summary>
        /// Apply this if you want to render new stuff, like on the GPU.
        /// </summary>
        public void PrepareMetrics()
        {
            // Starts at minus the device's running counters so that CalculateMetrics leaves only
            // the difference. Sprites are taken as two triangles each.
            metric_triangles = -(int)DrawBatch<T, D>.device.Metrics.PrimitiveCount;
            metric_sprites = -(int)DrawBatch<T, D>.device.Metrics.PrimitiveCount / 2;
            metric_draw_calls = -(int)DrawBatch<T, D>.device.Metrics.DrawCount;
        }

        /// <summary>
        /// Apply this after you did x amount of stuff that needs to render, like on the GPU.
        /// </summary>
        public void CalculateMetrics()
        {
            metric_triangles += (int)DrawBatch<T, D>.device.Metrics.PrimitiveCount;
            metric_sprites += (int)DrawBatch<T, D>.device.Metrics.PrimitiveCount / 2;
            metric_draw_calls += (int)DrawBatch<T, D>.device.Metrics.DrawCount;
        }



        public void Draw()
        {
            DrawBatch<T, D>.PrepareDraw();

            for (int i = 0; i < Layers.Length; ++i)
            {
                Layers[i].Draw();
            }
        }

        public void Draw(int layer)
        {
            // Here the whole layer is drawn inside the device lock, unlike the full Draw.
            lock (DrawBatch<T, D>.device)
            {
                Layers[layer].Draw();
            }
        }

        public event Action<Matrix> OnUpdateMatrix;

    }



}
