/*
 * Wraps a TextureData so it can be batched. Apply binds the texture to device slot 0 without
 * touching the effect, and two instances batch together only when they hold the same Texture2D
 * object.
 */
using System;
using Microsoft.Xna.Framework.Graphics;

namespace JALVOTRO.Drawing
{
    /// <summary>
    /// Texture wrapper that draws its texture in batches.
    /// </summary>
    public class DrawTexture : IDrawTexture, IDisposable
    {
        private TextureData texture;
        public Texture2D Texture { get => texture.Texture_safe; }
        public int Width { get => Texture.Width; }
        public int Height { get => Texture.Height; }
        public TextureData Data { get => texture; }
        /// <summary>
        /// The cast throws if the texture is not a RenderTarget2D.
        /// </summary>
        public RenderTarget2D Render_target { get => (RenderTarget2D) (Texture); }

        public DrawTexture(TextureData texture)
        {
            this.texture = texture;
        }

        public DrawTexture(Texture2D texture)
        {
            this.texture = new TextureData(texture);
        }

        public void Apply(GraphicsDevice device, Effect effect)
        {
            device.Textures[0] = Texture;
        }

        public bool Compare(IDrawTexture texture)
        {
            // The cast requires the other texture to be a DrawTexture as well.
            return this.Texture == ((DrawTexture)texture).Texture;
        }

        public void Dispose()
        {
            texture.Dispose();
        }
    }
}
