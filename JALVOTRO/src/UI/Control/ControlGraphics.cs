/*
 * Draws a sprite into a destination rectangle expanded by margin, with the color scaled by the
 * caller's opacity and this zoom multiplied by the caller's zoom.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using PriraVio.Utility;

namespace JALVOTRO.UI.Control
{
    public class ControlGraphics
    {
        public ISpriteUI sprite;
        public Color color;
        public float zoom;
        public int margin;
        public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, float opacity, float zoom)
        {
            sprite.Draw(layer, destination.Expand(0, margin), color * opacity, zoom * this.zoom);
        }
    }
}
