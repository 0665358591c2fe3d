/*
 * Contract for a texture that applies itself to a device and effect and compares itself against
 * another texture.
 */
using Microsoft.Xna.Framework.Graphics;

namespace JALVOTRO.Drawing
{
public interface IDrawTexture
{
public void Apply(GraphicsDevice device, Effect effect);
public bool Compare(IDrawTexture texture);
}
}
