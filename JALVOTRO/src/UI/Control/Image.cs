/*
 * Control that draws one ISpriteUI into its draw rectangle, tinted by its color and its combined
 * opacity.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using PriraVio.Utility;

namespace JALVOTRO.UI.Control
{
    public class Image : IControl
    {
        private ISpriteUI graphics;
        public ISpriteUI Graphics
        {
            get => graphics;
            set
            {
                if (graphics == value)
                    return;

                graphics = value;
                MakeDirtyDraw();
            }
        }

        public Image(ContentRectangle rectangle, ISpriteUI graphics) : base(rectangle)
        {
            this.graphics = graphics;
            // Images are skipped by mouse collision until Mouse_visible is turned back on.
            Mouse_visible = false;
        }
        /// <summary>
        /// Sizes the rectangle to the sprite's own Width and Height.
        /// </summary>
        public Image(ISpriteUI graphics) : this(new ContentRectangle(0, 0, graphics.Width, graphics.Height), graphics)
        {

        }

        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            // The caller's opacity is multiplied by the control's own; at zero or below nothing is
            // drawn and layout is not refreshed either.
            if (opacity * this.opacity <= 0f)
                return;

            base.Draw(layer, opacity, offset);

            graphics.Draw(layer, rectangle.GetDrawRectangle(offset), color * opacity * this.opacity, rectangle.global.zoom);
        }
    }
}
