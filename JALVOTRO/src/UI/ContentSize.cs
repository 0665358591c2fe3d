/*
 * Value type holding a box's position, size, zoom, padding and margin, with helpers to scale by
 * zoom, round to whole pixels, shift, and blend toward another box. The mutating methods change
 * only the copy they are called on.
 */
using Microsoft.Xna.Framework;
using PriraVio.Utility;

namespace JALVOTRO.UI
{
    public struct ContentSize
    {
        public float x;
        public float y;
        public float width;
        public float height;
        public float zoom;
        public FloatSpace padding, margin;
        public Vector2 Location => new Vector2(x, y);
        public Vector2 Size => new Vector2(width, height);
        public Vector2 Size_total => new Vector2(width + margin.Width, height + margin.Height); //will not take scale into account
        public Vector2 Center => new Vector2(x + width / 2, y + height / 2);

        /// <summary>
        /// Returns a copy with position, size, padding and margin multiplied by zoom. Zoom itself
        /// is kept, so calling this on the result scales everything a second time.
        /// </summary>
        public ContentSize GetCalculated()
        {
            return new ContentSize()
            {
                x = x * zoom,
                y = y * zoom,
                width = width * zoom,
                height = height * zoom,
                zoom = zoom,
                padding = padding * zoom,
                margin = margin * zoom,
            };
        }
        public void SnapToPixel()
        {
            // Adding 0.5 and truncating rounds positive values to nearest (2.5 becomes 3), but
            // truncation goes toward zero for negatives: -1.7 becomes -1.
            x = (int)(x + 0.5f);
            y = (int)(y + 0.5f);
            width = (int)(width + 0.5f);
            height = (int)(height + 0.5f);
            padding.SnapToPixel();
            margin.SnapToPixel();
        }
        public void Offset(ContentSize content)
        {
            x += content.x;
            y += content.y;
        }
        public void Offset(float x, float y)
        {
            this.x += x;
            this.y += y;
        }
        public void Interpolate(ContentSize content, float percent)
        {
            // Moves each field the given fraction of the way toward content: x at 10 with a target
            // of 20 and percent 0.25 becomes 12.5.
            x += (content.x - x) * percent;
            y += (content.y - y) * percent;
            width += (content.width - width) * percent;
            height += (content.height - height) * percent;
            zoom += (content.zoom - zoom) * percent;
            padding += (content.padding - padding) * percent;
            margin += (content.margin - margin) * percent;
        }
    }
}
