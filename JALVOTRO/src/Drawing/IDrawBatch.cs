/*
 * Contract for a drawable batch that exposes its texture and two drawing entry points, one of
 * which takes an effect.
 */
using Microsoft.Xna.Framework.Graphics;

namespace JALVOTRO.Drawing
{
public interface IDrawBatch
{
public IDrawTexture Texture { get; }
public void Draw(Effect effect);
public void DrawOnlyShape();
}
}
