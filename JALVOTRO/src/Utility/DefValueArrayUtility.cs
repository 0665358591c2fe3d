/*
 * Extension readers that turn a comma-separated definition value into a MonoGame Point, Vector2,
 * Vector3, Rectangle or Color. The default is returned only when the key has no value. A single
 * number fills every component where the type allows it.
 */
using Microsoft.Xna.Framework;
using PriraVio.DefReader;
using System;

namespace JALVOTRO.Utility
{
    public static class DefValueArrayUtility
    {
        public static Point GetPoint(this DefValueArray definition, string name, Point default_value)
        {
            var value = definition.GetValue(name);

            if (value.value == null)
                return default_value;

            var values = value.GetIntArray(',');

            // A single number fills both coordinates, so "5" gives (5, 5).
            if (values.Length == 1)
                return new Point(values[0]);

            return new Point(values[0], values[1]);
        }

        public static Vector2 GetVector2(this DefValueArray definition, string name, Vector2 default_value)
        {
            var value = definition.GetValue(name);

            if (value.value == null)
                return default_value;

            var values = value.GetFloatArray(',');

            if (values.Length == 1)
                return new Vector2(values[0]);

            return new Vector2(values[0], values[1]);
        }

        public static Vector3 GetVector3(this DefValueArray definition, string name, Vector3 default_value)
        {
            var value = definition.GetValue(name);

            if (value.value == null)
                return default_value;

            var values = value.GetFloatArray(',');

            if (values.Length == 1)
                return new Vector3(values[0]);

            // Two numbers leave Z at 0.
            if (values.Length == 2)
                return new Vector3(values[0], values[1], 0);

            return new Vector3(values[0], values[1], values[2]);
        }

        /// <summary>
        /// The four numbers are left, top, right and bottom, not a width and height. For example,
        /// "10,20,50,60" gives a rectangle at (10, 20) of size 40×40. Any other count gives
        /// Rectangle.Empty, not the default.
        /// </summary>
        public static Rectangle GetRectangle(this DefValueArray definition, string name, Rectangle default_value)
        {
            var value = definition.GetValue(name);

            if (value.value == null)
                return default_value;

            var values = value.GetIntArray(',');

            if (values.Length == 4)
                return new Rectangle(values[0], values[1], values[2] - values[0], values[3] - values[1]);

            return Rectangle.Empty;
        }

        public static Color GetColor(this DefValueArray definition, string name, Color default_value)
        {
            var value = definition.GetValue(name);

            if (value.value == null)
                return default_value;

            var values = value.GetIntArray(',');

            // When the numeric parse yields one entry, the raw text is read as a six-digit hex
            // code, so any other length gives white.
            if (values.Length == 1)
                return value.value.AsSpan().GetColorFromHex();

            // Two numbers leave blue at 0. Three give an opaque color, and four include alpha; any
            // numbers after the fourth are ignored.
            if (values.Length == 2)
                return new Color(values[0], values[1], 0);

            if (values.Length == 3)
                return new Color(values[0], values[1], values[2]);

            return new Color(values[0], values[1], values[2], values[3]);
        }
    }
}
