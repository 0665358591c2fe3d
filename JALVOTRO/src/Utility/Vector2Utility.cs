/*
 * Helpers for 2D vectors: finding where the infinite lines through two point pairs cross, and
 * checking that a vector has finite components.
 */
using Microsoft.Xna.Framework;

namespace JALVOTRO.Utility
{
    public static class Vector2Utility
    {
        public static Vector2 GetIntersection(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2)
        {
            float part1 = a1.X * a2.Y - a1.Y * a2.X;
            float part2 = b1.X * b2.Y - b1.Y * b2.X;
            // part3 is the cross term of the two line directions. For parallel lines it is 0, and
            // the division yields infinite or NaN components, which Valid reports as false.
            float part3 = (a1.X - a2.X) * (b1.Y - b2.Y) - (a1.Y - a2.Y) * (b1.X - b2.X);
            return new Vector2(part1 * (b1.X - b2.X) - (a1.X - a2.X) * part2, part1 * (b1.Y - b2.Y) - (a1.Y - a2.Y) * part2) / part3;

        }
        public static bool Valid(Vector2 vector)
        {
            return Valid(vector.X) && Valid(vector.Y);
        }
        static bool Valid(float value)
        {
            return !(float.IsInfinity(value) || float.IsNaN(value)) || value == 0;
        }
    }
}
