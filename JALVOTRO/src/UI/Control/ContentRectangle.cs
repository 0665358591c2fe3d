/*
 * Keeps a control's layout twice: local values in unzoomed units relative to the parent, and
 * global values in pixels that Calculate derives from local, the parent's global zoom, padding and
 * size, and the alignment settings. A parent's global values should be current before its children
 * are calculated, since Calculate reads them. Global x and y stay relative to the parent's origin,
 * and GetDrawRectangle and GetScissors add a drawing offset unless absolute_position is set. The
 * internal Override and Offset helpers edit only global, so their edits last until the next
 * Calculate.
 */
using Microsoft.Xna.Framework;
using PriraVio.Utility;

namespace JALVOTRO.UI.Control
{
    /// <summary>
    /// A value type, so a copy that is passed or returned has its own fields, and the mutating
    /// methods only take effect when called on the stored field or variable itself.
    /// </summary>
    public struct ContentRectangle
    {
        public ContentSize local;
        /// <summary>
        /// Pixel values produced by Calculate; x and y are relative to the parent unless
        /// absolute_position is set.
        /// </summary>
        public ContentSize global;
        public HorizontalAlignment horizontal_alignment;
        public VerticalAlignment vertical_alignment;
        public bool absolute_zoom;
        /// <summary>
        /// When set, Calculate keeps local x and y as the global position, and drawing and clipping
        /// skip the parent's offset.
        /// </summary>
        public bool absolute_position;
        /// <summary>
        /// Outer bounds used for hit testing: the global box grown by its zoomed margin on every
        /// side, still relative to the parent origin.
        /// </summary>
        public VectorRectangle CollisionRectangle => new(global.x - global.margin.left, global.y - global.margin.top, global.x + global.width + global.margin.right, global.y + global.height + global.margin.bottom);
        /// <summary>
        /// Inner area inside the padding, cast to whole pixels by truncation, and relative to the
        /// parent until GetScissors adds an offset.
        /// </summary>
        Rectangle Scissors => new((int)(global.x + global.padding.left), (int)(global.y + global.padding.top), (int)(global.width - global.padding.Width), (int)(global.height - global.padding.Height));
        public static ContentRectangle Zero => new(0, 0, 0, 0, 1);
        /// <summary>
        /// Built fresh on each access, with both alignments set to Stretch so that Calculate sizes
        /// it to fill the parent inside its padding and the margins.
        /// </summary>
        public static ContentRectangle Stretched => new(0, 0, 0, 0, 1)
        {
            horizontal_alignment = HorizontalAlignment.Stretch,
            vertical_alignment = VerticalAlignment.Stretch
        };
        public ContentRectangle(float x, float y, float width, float height, float zoom = 1)
        {
            local = new()
            {
                x = x,
                y = y,
                width = width,
                height = height,
                zoom = zoom
            };
            global = local.GetCalculated();
            absolute_zoom = false;
            absolute_position = false;
            horizontal_alignment = HorizontalAlignment.Left;
            vertical_alignment = VerticalAlignment.Top;
        }
        /// <summary>
        /// Sets the pixel width directly and derives the local width from it, e.g. value 100 at
        /// zoom 2 gives local width 50. A positive new_zoom replaces the global zoom first, and a
        /// zoom of zero or less skips the division.
        /// </summary>
        public void OverrideWidth(float value, float new_zoom = 0)
        {
            if(new_zoom > 0)
            {
                global.zoom = new_zoom;
            }
            if (global.zoom > 0)
            {
                local.width = value / global.zoom;
                global.width = value;
            }
            else
            {
                local.width = 0;
                global.width = 0;
            }
        }
        public void OverrideHeight(float value, float new_zoom = 0)
        {
            if (new_zoom > 0)
            {
                global.zoom = new_zoom;
            }
            if (global.zoom > 0)
            {
                local.height = value / global.zoom;
                global.height = value;
            }
            else
            {
                local.height = 0;
                global.height = value;
            }
        }
        /// <summary>
        /// Zoom is resolved first because margin, padding and both axis calculations read
        /// global.zoom; e.g. local zoom 2 under a parent at global zoom 1.5 gives 3, or stays 2
        /// with absolute_zoom.
        /// </summary>
        public void Calculate(ContentRectangle parent)
        {
            if (absolute_zoom)
            {
                global.zoom = local.zoom;
            }
            else
            {
                global.zoom = local.zoom * parent.global.zoom;
            }
            global.margin = local.margin * global.zoom;
            global.padding = local.padding * global.zoom;
            CalculateHorizontal(parent);
            CalculateVertical(parent);
            // Runs after alignment, so it replaces whatever x and y the alignment produced, using
            // local values that are not scaled by zoom.
            if (absolute_position)
            {
                global.x = local.x;
                global.y = local.y;
            }
        }
        public void SnapToPixel()
        {
            global.SnapToPixel();
        }
        public void Offset(ContentRectangle rectangle)
        {
            local.Offset(rectangle.local);
            global.Offset(rectangle.global);
        }
        /// <summary>
        /// Moves by pixels: global moves by x and y, while local moves by the same distance divided
        /// by zoom, e.g. 10 pixels at zoom 2 moves local by 5.
        /// </summary>
        public void Offset(float x, float y)
        {
            local.Offset(x / global.zoom, y / global.zoom);
            global.Offset(x, y);
        }
        /// <summary>
        /// Places this rectangle at an offset from another rectangle's global position with a given
        /// pixel size, without touching local, so the next Calculate replaces the result.
        /// </summary>
        internal void OverrideSize(ContentRectangle reference, float offset_x, float offset_y, float new_width, float new_height)
        {
            global.x = reference.global.x + offset_x;
            global.y = reference.global.y + offset_y;
            global.width = new_width;
            global.height = new_height;
        }
        internal void OffsetTop(float amount)
        {
            global.y += amount;
        }
        internal void OffsetLeft(float amount)
        {
            global.x += amount;
        }
        /// <summary>
        /// OffsetRight and OffsetBottom shrink from the far edge: the position stays where it is
        /// and the size drops by the amount.
        /// </summary>
        internal void OffsetRight(float amount)
        {
            global.width -= amount;
        }
        internal void OffsetBottom(float amount)
        {
            global.height -= amount;
        }
        /// <summary>
        /// Left places x after the parent's left padding and this margin; Center centres on the
        /// parent's width and ignores padding and margin; Right keeps the right edge inside both,
        /// with local.x still added. E.g. Left with local x 10, zoom 2, parent left padding 4 and
        /// zoomed left margin 6 gives x 30.
        /// </summary>
        void CalculateHorizontal(ContentRectangle parent)
        {
            global.width = local.width * global.zoom;
            switch (horizontal_alignment)
            {
                case HorizontalAlignment.Left:
                    global.x = local.x * global.zoom + parent.global.padding.left + global.margin.left;
                    break;
                case HorizontalAlignment.Center:
                    global.x = local.x * global.zoom + parent.global.width / 2 - global.width / 2;
                    break;
                case HorizontalAlignment.Right:
                    global.x = local.x * global.zoom + parent.global.width - global.width - global.margin.right - parent.global.padding.right;
                    break;
                // Stretch ignores local x and width and then writes its result back divided by
                // zoom, so local matches what was laid out; e.g. at zoom 2, x 14 and width 172
                // become local 7 and 86.
                case HorizontalAlignment.Stretch:
                    global.x = global.margin.left + parent.global.padding.left;
                    global.width = parent.global.width - global.margin.Width - parent.global.padding.Width;
                    local.x = global.x / global.zoom;
                    local.width = global.width / global.zoom;
                    break;
            }
        }
        void CalculateVertical(ContentRectangle parent)
        {
            global.height = local.height * global.zoom;
            switch (vertical_alignment)
            {
                case VerticalAlignment.Top:
                    global.y = local.y * global.zoom + parent.global.padding.top + global.margin.top;
                    break;
                case VerticalAlignment.Center:
                    global.y = local.y * global.zoom + parent.global.height / 2 - global.height / 2;
                    break;
                case VerticalAlignment.Bottom:
                    global.y = local.y * global.zoom + parent.global.height - global.height - global.margin.bottom - parent.global.padding.bottom;
                    break;
                case VerticalAlignment.Stretch:
                    global.y = global.margin.top + parent.global.padding.top;
                    global.height = parent.global.height - global.margin.Height - parent.global.padding.Height;
                    local.y = global.y / global.zoom;
                    local.height = global.height / global.zoom;
                    break;
            }
        }
        /// <summary>
        /// Uses local values as pixels with no zoom, alignment or parent, and overwrites every
        /// global field, zoom, margin and padding included.
        /// </summary>
        public void ApplyLocal()
        {
            global = local;
        }
        /// <summary>
        /// Absolute rectangles already hold screen positions, so the offset is added only to
        /// relative ones.
        /// </summary>
        public Rectangle GetScissors(Vector2 offset)
        {
            Rectangle scissors = Scissors;
            if (!absolute_position)
            {
                scissors.Offset(offset);
            }
            return scissors;
        }
        /// <summary>
        /// Relative rectangles are shifted by the offset and passed through ClampAndRound, while
        /// absolute ones return their global bounds unchanged.
        /// </summary>
        public VectorRectangle GetDrawRectangle(Vector2 offset)
        {
            if (absolute_position)
            {
                return new(global.x, global.y, global.x + global.width, global.y + global.height);
            }
            else
            {
                offset.X += global.x;
                offset.Y += global.y;
                return new VectorRectangle(offset.X, offset.Y, offset.X + global.width, offset.Y + global.height).ClampAndRound();
            }
        }
        public void Interpolate(ContentRectangle rect, float percent)
        {
            local.Interpolate(rect.local, percent);
        }
    }
}
