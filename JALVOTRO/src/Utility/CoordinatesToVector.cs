/*
 * Converts between latitude/longitude coordinates and unit direction vectors with Y as the up
 * axis. It also maps directions to equirectangular texture coordinates and interpolates between
 * two coordinates on the sphere.
 */
using Microsoft.Xna.Framework;
using JALVOTRO.Engine;
using PriraVio.Utility;
using System;

namespace JALVOTRO.Utility
{
    public static class CoordinatesToVector
    {
        private const double RadToDeg = 180 / Math.PI;

        public static Vector3 ToVector3(this Coordinates coordinates)
        {
            var x = Math.Cos(coordinates.RLongitude) * Math.Cos(coordinates.RLatitude);
            var y = Math.Sin(coordinates.RLatitude);
            var z = Math.Sin(coordinates.RLongitude) * Math.Cos(coordinates.RLatitude);

            return new Vector3((float)x, (float)y, (float)z);
        }

        /// <summary>
        /// Inverse of ToVector3 for unit vectors; Asin needs Y within -1 to 1, and the angles are
        /// passed in degrees.
        /// </summary>
        public static Coordinates ToCoordinates(this Vector3 vector) => new Coordinates(Math.Asin(vector.Y) * RadToDeg, Math.Atan2(vector.Z, vector.X) * RadToDeg);

        /// <summary>
        /// Atan2 gives -π to π and Asin gives -π/2 to π/2. Scaling by about 1/(2π) and 1/π and then
        /// adding 0.5 maps both into 0 to 1. For example, a direction along +X gives (0.5, 0.5).
        /// </summary>
        public static Vector2 ToHDRIUV(this Vector3 vector)
        {
            var uv = new Vector2((float)Math.Atan2(vector.Z, vector.X), (float)Math.Asin(vector.Y));
            uv *= new Vector2(0.1591f, 0.3183f);
            uv += new Vector2(0.5f);
            return uv;
        }

        /// <summary>
        /// Interpolates the two direction vectors in a straight line, then normalises the result
        /// back onto the sphere. Equal steps of amount do not give equal steps of angle. For two
        /// opposite points at amount 0.5, the length is zero and the result is NaN.
        /// </summary>
        public static Coordinates Interpolate(Coordinates a, Coordinates b, double amount)
        {
            var a_x = Math.Cos(a.RLongitude) * Math.Cos(a.RLatitude);
            var a_y = Math.Sin(a.RLatitude);
            var a_z = Math.Sin(a.RLongitude) * Math.Cos(a.RLatitude);

            var b_x = Math.Cos(b.RLongitude) * Math.Cos(b.RLatitude);
            var b_y = Math.Sin(b.RLatitude);
            var b_z = Math.Sin(b.RLongitude) * Math.Cos(b.RLatitude);

            var x = (b_x - a_x) * amount + a_x;
            var y = (b_y - a_y) * amount + a_y;
            var z = (b_z - a_z) * amount + a_z;

            var length = Math.Sqrt(x * x + y * y + z * z);
            x /= length;
            y /= length;
            z /= length;

            return new Coordinates(Math.Asin(y) * RadToDeg, Math.Atan2(z, x) * RadToDeg);
        }
    }
}
