/*
 * Holds light positions and colours, with each colour stored as an RGB vector already multiplied
 * by its strength.
 */
using System;
using Microsoft.Xna.Framework;

namespace JALVOTRO.Engine
{
    public class LightPoint
    {
        public Vector3 position;
        public Vector3 color;

        public LightPoint(Vector3 position, Vector3 color)
        {
            this.position = position;
            this.color = color;
        }
        /// <summary>
        /// For example, white at strength 2 becomes (2, 2, 2), so values can exceed 1.
        /// </summary>
        public LightPoint(Vector3 position, Color color, float strength = 1f) : this(position, color.ToVector3() * strength) { }

        public void SetColor(Color color, float strength)
        {
            this.color = color.ToVector3() * strength;
        }
    }
    /// <summary>
    /// A sun stores only a direction: its position is normalised, so (0, 10, 0) becomes (0, 1, 0).
    /// </summary>
    public class LightSun : LightPoint
    {
        public LightSun(Vector3 position, Vector3 color) : base(Vector3.Normalize(position), color) { }
        public LightSun(Vector3 position, Color color, float strength = 1) : base(Vector3.Normalize(position), color, strength) { }
    }
}
