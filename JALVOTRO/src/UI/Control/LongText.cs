/*
 * Multi-line text control that wraps its text at desired_width and sizes itself to the wrapped
 * result. The custom field picks how it draws: the font's own wrapping, wrapping at any character,
 * or lines centered both horizontally and vertically. With horizontal stretch, the wrap width
 * follows the parent's inner width, recomputed in CalculateSize.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using PriraVio.Utility;
using System;

namespace JALVOTRO.UI.Control
{
    public class LongText : IControl
    {
        /// <summary>
        /// Drawing mode chosen in Draw; None uses the font's own limited-string drawing.
        /// </summary>
        public enum Custom
        {
            None,
            Split_letters,
            Center_alignment,
        }
        protected IFont font;
        protected string text;
        /// <summary>
        /// Wrap width in units before zoom; drawing compares line widths against it multiplied by
        /// the global zoom.
        /// </summary>
        protected int desired_width;
        public Custom custom;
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
                if (text == value)
                    return;
                text = value;
                CalculateSize();
                OnTextChange?.Invoke();
            }
        }
        public int Desired_width
        {
            get => desired_width;
            set
            {
                if (desired_width == value)
                    return;
                desired_width = value;
                CalculateSize();
            }
        }
        public Vector2 GetSizeTextAbs
        {
            get
            {
                Vector2 res = font.MeasureLimitedString(text, desired_width, 1, true);
                if (snaps_to_pixel)
                {
                    // With pixel snapping, each side is rounded to the nearest whole number: 12.5
                    // becomes 13, 12.4 becomes 12.
                    res.X = (int)(res.X + 0.5f);
                    res.Y = (int)(res.Y + 0.5f);
                }
                return res;
            }
        }
        public Vector2 GetSizeText
        {
            get
            {
                Vector2 res = font.MeasureLimitedString(text, desired_width, Zoom_local, true);
                if (snaps_to_pixel)
                {
                    res.X = (int)(res.X + 0.5f);
                    res.Y = (int)(res.Y + 0.5f);
                }
                return res;
            }
        }

        public LongText(IFont font)
            : base(ContentRectangle.Zero)
        {
            this.font = font;
            text = "";
            Mouse_visible = false;
        }

        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            // Empty text draws nothing, and layout is not refreshed either.
            if (opacity * this.opacity <= 0 || text == "")
                return;

            base.Draw(layer, opacity, offset);

            if (!Font.Loaded && Font.New != null)
                Font = Font.New;

            // Stretched text recomputes its wrap width and size every draw, so it follows changes
            // in the parent's width.
            if(horizontal_alignment == HorizontalAlignment.Stretch)
                CalculateSize();
            VectorRectangle position = rectangle.GetDrawRectangle(offset);
            Vector2 vector = new Vector2((int)position.x1, (int)position.y1);

            if (custom == Custom.Split_letters)
            {
                DrawSplitLetters(layer, opacity, position, vector);
            }
            else if (custom == Custom.Center_alignment)
            {
                // Centering is done in two passes: the first only measures the wrapped height, the
                // second draws with the top moved so the block sits in the middle, e.g. rectangle
                // height 100 and text height 40 put it 30 below the top.
                float height = DrawCenterAligned(layer, opacity, position, vector, true);
                vector.Y = (int)(position.y1 + (position.y2 - position.y1) / 2 - height / 2);
                DrawCenterAligned(layer, opacity, position, vector, false);
            }
            else
                font.DrawLimitedString(layer, text, vector, color * opacity * this.opacity, desired_width, rectangle.global.zoom, true, true);
        }
        /// <summary>
        /// Splits the text into lines at break characters and, unless measure is set, draws each
        /// line shifted right by half the space it leaves in the rectangle. Returns the height of
        /// the lines.
        /// </summary>
        private float DrawCenterAligned(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, VectorRectangle position, Vector2 vector, bool measure)
        {
            // Height of one line including spacing, in pixels at the current global zoom.
            float line_height = (font.Size + font.Line_spacing) * rectangle.global.zoom;
            float current_height = 0;
            float line_width = 0;

            int str_start = 0;
            int str_end = 0;
            float word_width = 0;
            for (int i = 0; i < text.Length; i++)
            {
                // Only break characters close a word; the word runs from the previous break to
                // this one and is measured before deciding whether it fits on the current line.
                if (Drawing.FreeType.FreeFontSystem.CanSplitAfter(text[i]))
                {
                    word_width = font.MeasureLimitedString(text.AsSpan(str_end, i - str_end), desired_width, rectangle.global.zoom, true).X;
                    // When the word would push the line past the wrap width, the line so far is
                    // emitted and the word starts the next one.
                    if (line_width + word_width > desired_width * rectangle.global.zoom)
                    {
                        if(!measure)
                            font.DrawLimitedString(layer, text.AsSpan(str_start, str_end - str_start), vector + new Vector2(position.Width - line_width, 0) / 2, color * opacity * this.opacity, desired_width, rectangle.global.zoom, true, true);
                        str_start = str_end + 1;
                        str_end = i;
                        vector.Y += line_height;
                        current_height += line_height;
                        line_width = 0;
                    }
                    line_width += word_width;
                    str_end = i;
                }
            }
            {
                // The text after the last break is measured the same way, so it also wraps onto
                // its own line if it does not fit.
                word_width = font.MeasureLimitedString(text.AsSpan(str_end, text.Length - 1 - str_end), desired_width, rectangle.global.zoom, true).X;
                if (line_width + word_width > desired_width * rectangle.global.zoom)
                {
                    if (!measure)
                        font.DrawLimitedString(layer, text.AsSpan(str_start, str_end - str_start), vector + new Vector2(position.Width - line_width, 0) / 2, color * opacity * this.opacity, desired_width, rectangle.global.zoom, true, true);
                    str_start = str_end + 1;
                    vector.Y += line_height;
                    current_height += line_height;
                    line_width = 0;
                }
                line_width += word_width;
            }

            {
                if(!measure)
                    font.DrawLimitedString(layer, text.AsSpan(str_start), vector + new Vector2(position.Width - line_width, 0) / 2, color * opacity * this.opacity, desired_width + 1, rectangle.global.zoom, true, true);
            }

            // Counts every line at full height minus one trailing spacing: with size 10, spacing
            // 2, zoom 1 and one wrap, 12 + 12 - 2 = 22.
            return current_height + line_height - font.Line_spacing * rectangle.global.zoom;
        }
        /// <summary>
        /// Wraps at any character rather than at word breaks, drawing line after line until the
        /// text ends or the lines pass the bottom of the rectangle.
        /// </summary>
        private void DrawSplitLetters(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, VectorRectangle position, Vector2 vector)
        {
            // Line height is taken from measuring a single 'A'.
            float height = font.MeasureLimitedString(new char[] { 'A' }, desired_width, rectangle.global.zoom, true).Y;

            float current_width = 0;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                // Every character is counted with the width of 'A', so the break point depends on
                // the character count, not on each glyph's own width.
                float width = font.MeasureLimitedString(new char[] { 'A' }, desired_width, rectangle.global.zoom, true).X;

                if (current_width + width > desired_width * rectangle.global.zoom)
                {
                    font.DrawLimitedString(layer, text.AsSpan(start, i - start - 1), vector, color * opacity * this.opacity, desired_width + 1, rectangle.global.zoom, true, true);
                    start = i - 1;
                    vector.Y += height;
                    current_width = 0;
                    // Lines starting below the rectangle are not drawn.
                    if (vector.Y > position.y2)
                        return;
                }
                current_width += width;

            }
            font.DrawLimitedString(layer, text.AsSpan(start), vector, color * opacity * this.opacity, desired_width + 1, rectangle.global.zoom, true, true);
        }

        public override void UpdateSize(ContentRectangle? reference=null)
        {
            base.UpdateSize(reference);
        }

        protected virtual void CalculateSize()
        {
            if(horizontal_alignment == HorizontalAlignment.Stretch && Parent != null)
            {
                // Wrap width is the parent's size less its margin, its padding and this control's
                // margin, converted to unzoomed units: (420 - 10 - 10 - 0) / zoom 2 / Zoom_local 1
                // gives 200.
                desired_width = (int)((Parent.Size.X - Parent.Margin.Width - Parent.Padding.Width - Margin.Width) / Parent.Zoom / Zoom_local + 0.5f);
            }
            Size_local = GetSizeTextAbs;
        }
        protected override void DoUpdateSize(ContentRectangle? reference=null)
        {
            // Text is measured first so the layout that follows uses the current wrapped size.
            CalculateSize();
            base.DoUpdateSize(reference);
        }
    }
}
