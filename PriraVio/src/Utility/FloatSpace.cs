/*
 * Holds float spacing for each side, left, top, right and bottom. It gives the horizontal and
 * vertical totals, rounds to whole pixels, and combines spacings side by side with scaling,
 * addition and subtraction.
 */
namespace PriraVio.Utility
{
    public struct FloatSpace
    {
        public float left;
        public float right;
        public float top;
        public float bottom;

        /// <summary>
        /// Width is left plus right and Height is top plus bottom: new FloatSpace(4, 2) has Width 8
        /// and Height 4.
        /// </summary>
        public float Width
        {
            get
            {
                return left + right;
            }
        }
        public float Height
        {
            get
            {
                return top + bottom;
            }
        }

        public FloatSpace(float same_all_sides)
        {
            this.left = same_all_sides;
            this.right = same_all_sides;
            this.top = same_all_sides;
            this.bottom = same_all_sides;
        }
        public FloatSpace(float horizontal, float vertical)
        {
            this.left = horizontal;
            this.right = horizontal;
            this.top = vertical;
            this.bottom = vertical;
        }
        /// <summary>
        /// Parameters run left, top, right, bottom, which is the order the operators below pass
        /// them in.
        /// </summary>
        public FloatSpace(float left, float top, float right, float bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public void SnapToPixel()
        {
            // Adding 0.5 and then truncating rounds non-negative values half up: 1.5 becomes 2 and
            // 1.4 becomes 1.
            left = (int)(left + 0.5f);
            right = (int)(right + 0.5f);
            top = (int)(top + 0.5f);
            bottom = (int)(bottom + 0.5f);
        }

        /// <summary>
        /// Each side is scaled on its own; the operators take no part in Width or Height beyond the
        /// sides they change.
        /// </summary>
        public static FloatSpace operator *(FloatSpace space, float value)
        {
            return new FloatSpace(
                space.left * value,
                space.top * value,
                space.right * value,
                space.bottom * value);
        }
        /// <summary>
        /// Division follows float rules, so dividing by 0 gives infinity or NaN on each side
        /// instead of throwing.
        /// </summary>
        public static FloatSpace operator /(FloatSpace space, float value)
        {
            return new FloatSpace(
                space.left / value,
                space.top / value,
                space.right / value,
                space.bottom / value);
        }
        public static FloatSpace operator +(FloatSpace a, FloatSpace b)
        {
            return new FloatSpace(
                a.left + b.left,
                a.top + b.top,
                a.right + b.right,
                a.bottom + b.bottom);
        }
        public static FloatSpace operator -(FloatSpace a, FloatSpace b)
        {
            return new FloatSpace(
                a.left - b.left,
                a.top - b.top,
                a.right - b.right,
                a.bottom - b.bottom);
        }
    }
}
