using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using PriraVio.Utility;

namespace JALVOTRO.UI.Control
{
    /// <summary>
    /// A container that draws a sprite behind its content. Unlike Image it takes the mouse. With
    /// use_multi_texture the sprite is drawn through the UI's multi-texture layer, blending with
    /// its overlay moved by multi_texture_offset (in overlay pixels; with
    /// global_multi_texture_offset the panel's screen position is added, so neighbouring panels
    /// share one continuous overlay). Effect, when set, replaces the shader for the sprite, and
    /// BeforeEffect runs just before it draws so its parameters can be set. Custom_draw is for
    /// sprites that draw themselves at once with their own shader.
    /// </summary>
    public class Panel : ControlContainer
    {
        private ISpriteUI graphics;
        public bool use_multi_texture;
        public Vector2 multi_texture_offset;
        public bool global_multi_texture_offset;
        public Effect Effect;
        public bool Custom_draw;
        public ControlEvent BeforeEffect;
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

        public Panel(ContentRectangle rectangle, ISpriteUI graphics) : base(rectangle)
        {
            this.graphics = graphics;
        }
        /// <summary>
        /// Sizes the control to the sprite's native pixel size.
        /// </summary>
        public Panel(ISpriteUI graphics) : this(new ContentRectangle(0, 0, graphics.Width, graphics.Height), graphics)
        {

        }

        /// <summary>
        /// Moves the panel by the least amount that brings its rectangle, margins included, inside
        /// a screen of the given size; the left and top edges win when it is larger than the screen.
        /// </summary>
        public void ClampToScreen(int width, int height)
        {
            if (Zoom <= 0)
                return;

            VectorRectangle area = GetRectangleGlobal().CollisionRectangle;
            Vector2 move = Vector2.Zero;
            if (area.x2 > width)
                move.X = width - area.x2;
            if (area.x1 + move.X < 0)
                move.X = -area.x1;
            if (area.y2 > height)
                move.Y = height - area.y2;
            if (area.y1 + move.Y < 0)
                move.Y = -area.y1;
            if (move != Vector2.Zero)
                Location_local += move / Zoom;
        }

        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            if (opacity * this.opacity <= 0)
                return;

            TryUpdateSize();
            if (graphics != null)
                DrawGraphics(layer, rectangle.GetDrawRectangle(offset), color * opacity * this.opacity);
            base.Draw(layer, opacity, offset);
        }

        /// <summary>
        /// The batch queued so far is drawn first, so the sprite keeps its place in the draw order
        /// when it goes through another layer or shader.
        /// </summary>
        private void DrawGraphics(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color)
        {
            if (Effect != null)
            {
                // The replacing shader takes the projection of the layer it stands in for.
                Effect replaced = use_multi_texture && Ui != null ? Ui.Multi_batch.Layers[0].Effect : layer.Effect;
                EffectParameter matrix = replaced?.Parameters["MatrixTransform"];
                if (matrix != null && replaced != Effect)
                    Effect.Parameters["MatrixTransform"]?.SetValue(matrix.GetValueMatrix());
                BeforeEffect.Invoke();
            }
            if (use_multi_texture && Ui != null)
            {
                Vector2 texture_offset = multi_texture_offset;
                if (global_multi_texture_offset)
                    texture_offset += new Vector2(destination.x1, destination.y1);

                Ui.DrawBatch();
                DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> multi_layer = Ui.Multi_batch.Layers[0];
                Effect last = multi_layer.effect;
                if (Effect != null)
                    multi_layer.effect = Effect;
                graphics.Draw(multi_layer, destination, color, texture_offset, rectangle.global.zoom);
                multi_layer.Draw();
                multi_layer.effect = last;
                Ui.Multi_batch.Clear();
            }
            else if (Custom_draw && Ui != null)
            {
                // The sprite sets up its own shader from the layer's and draws at once.
                Ui.DrawBatch();
                graphics.Draw(layer, destination, color, rectangle.global.zoom);
            }
            else if (Effect != null && Ui != null)
            {
                Ui.DrawBatch();
                Effect last = layer.effect;
                layer.effect = Effect;
                graphics.Draw(layer, destination, color, rectangle.global.zoom);
                Ui.DrawBatch();
                layer.effect = last;
            }
            else
                graphics.Draw(layer, destination, color, rectangle.global.zoom);
        }
    }
}
