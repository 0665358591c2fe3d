/*
 * Batch texture made of two textures that Apply sets as effect parameters; Compare casts the other
 * texture and matches only when both references are equal.
 */
using Microsoft.Xna.Framework.Graphics;

namespace JALVOTRO.Drawing
{
    public class DrawMultiTexture : IDrawTexture
    {
        public Texture2D A { get; private set; }
        public Texture2D B { get; private set; }

        public DrawMultiTexture(Texture2D a, Texture2D b)
        {
            A = a;
            B = b;
        }

        public void Apply(GraphicsDevice device, Effect effect)
        {
            // Parameters the effect lacks are skipped, so effects with fewer texture parameters
            // still work.
            effect.Parameters["SpriteTexture"]?.SetValue(A);
            effect.Parameters["SpriteTexture2"]?.SetValue(B);

            effect.CurrentTechnique.Passes[0].Apply();
        }

        public bool Compare(IDrawTexture texture)
        {
            DrawMultiTexture other = (DrawMultiTexture) texture;
            return this.A == other.A && this.B == other.B;
        }
    }
}
