/*
 * Single-block text control: it sizes itself to its text measured at zoom 1 and draws the text
 * with its font, color and opacity, centering it inside its rectangle when stretched.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PriraVio.Utility;
using System;
using JALVOTRO.Drawing;

namespace JALVOTRO.UI.Control
{
    public class Label : IControl
    {
        protected IFont font;
        protected string text;
        protected bool markup = true;
        public event Action? OnTextChange;

        public IFont Font
        {
            get => font;
            set
            {
                if (font == value)
                    return;

                font = value;
                CalculateSize();
            }
        }
        public string Text
        {
            get => text;
            set
            {
                // Null and unchanged text are ignored; otherwise the size is recalculated before
                // OnTextChange runs, so handlers see the new size.
                if (text == value || value == null)
                    return;
                text = value;
                CalculateSize();
                OnTextChange?.Invoke();
            }
        }
        public Vector2 GetSizeTextAbs
        {
            // Measured at zoom 1, the unit Size_local uses; GetSizeText measures at Zoom_local
            // instead.
            get => font.MeasureString(text, 1, true, markup);
        }
        public Vector2 GetSizeText
        {
            get => font.MeasureString(text, Zoom_local, true, markup);
        }

        public Label(IFont font)
            : base(ContentRectangle.Zero)
        {
            this.font = font;
            text = "";
            Mouse_visible = false;
        }
        /// <summary>
        /// Shrinks zoom so the text fits a width, never going above max_zoom; a negative max_zoom
        /// means the current zoom. Text 300 wide at max_zoom 1 with width 150 gives zoom 0.5.
        /// </summary>
        public void FitWidth(float width, float max_zoom = -1)
        {
            if (max_zoom < 0)
                max_zoom = Zoom_local;

            float x = font.MeasureString(text, max_zoom, markup, true).X;
            if (x > width)
                Zoom_local = max_zoom * width / x;
            else
                Zoom_local = max_zoom;
        }
        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            if (opacity * this.opacity <= 0)
                return;

            base.Draw(layer, opacity, offset);

            // If the font has been replaced by a newer one, the label switches to it, which also
            // recalculates its size.
            if (!Font.Loaded && Font.New != null)
                Font = Font.New;

            VectorRectangle position = rectangle.GetDrawRectangle(offset);
            // The start point is truncated to whole pixels.
            Vector2 vector = new Vector2((int)position.x1, (int)position.y1);
            Vector2 size = GetSizeTextAbs * Zoom;
            // Stretched labels center the text in the global rectangle: width 200 and text 120
            // wide shift it right by 40.
            if (horizontal_alignment == HorizontalAlignment.Stretch)
                vector.X += rectangle.global.Size.X / 2 - size.X / 2;
            if (vertical_alignment == VerticalAlignment.Stretch)
                vector.Y += rectangle.global.Size.Y / 2 - size.Y / 2;
            font.DrawString(layer, text, vector, color * opacity * this.opacity, rectangle.global.zoom, true, markup);
        }
        public virtual void CalculateSize()
        {
            Size_local = GetSizeTextAbs;
        }
    }
}
