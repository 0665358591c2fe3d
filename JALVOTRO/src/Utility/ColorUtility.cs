/*
 * Extension helpers for MonoGame colors: per-channel multiply and linear blend, alpha-over
 * blending, and conversion between colors and six-digit lowercase hex text.
 */
using Microsoft.Xna.Framework;
using System;

namespace JALVOTRO.Utility
{
    public static class ColorUtility
    {
        /// <summary>
        /// Multiplies each channel as fractions of 255. For example, 128 times 255 stays 128, and
        /// 128 times 128 gives 64.
        /// </summary>
        public static Color Multiply(this Color a, Color b) => new Color((int)(a.R * b.R / 255f), (int)(a.G * b.G / 255f), (int)(a.B * b.B / 255f), (int)(a.A * b.A / 255f));
        public static Color Lerp(this Color a, Color b, float percent) => new Color((int)(((a.R / 255f) * (1 - percent) + (b.R / 255f) * percent) * 0xFF), (int)(((a.G / 255f) * (1 - percent) + (b.G / 255f) * percent) * 0xFF), (int)(((a.B / 255f) * (1 - percent) + (b.B / 255f) * percent) * 0xFF), (int)(((a.A / 255f) * (1 - percent) + (b.A / 255f) * percent) * 0xFF));
        /// <summary>
        /// The three-argument Color constructor makes the result fully opaque, whatever the inputs'
        /// alpha.
        /// </summary>
        public static Color LerpWithoutAlpha(this Color a, Color b, float percent) => new Color((int)(((a.R / 255f) * (1 - percent) + (b.R / 255f) * percent) * 0xFF), (int)(((a.G / 255f) * (1 - percent) + (b.G / 255f) * percent) * 0xFF), (int)(((a.B / 255f) * (1 - percent) + (b.B / 255f) * percent) * 0xFF));
        /// <summary>
        /// Draws a over b: an opaque a is returned as is; otherwise b moves toward a by a's alpha.
        /// For example, an alpha of 128 gives about half of each, and the result is opaque.
        /// </summary>
        public static Color Blend(this Color a, Color b)
        {
            if (a.A == 0xFF)
                return a;

            return b.LerpWithoutAlpha(a, a.A / 255f);
        }
        
        public static string GetHex(this Color color) => ByteToHex(color.R) + ByteToHex(color.G) + ByteToHex(color.B);

        /// <summary>
        /// Any length other than 6 gives white. Characters that are not hex digits count as 0.
        /// </summary>
        public static Color GetColorFromHex(this ReadOnlySpan<char> hex)
        {
            if (hex.Length != 6)
                return Color.White;

            else return new Color(
                (byte)(HexToByte(hex[0]) * 16 + HexToByte(hex[1])),
                (byte)(HexToByte(hex[2]) * 16 + HexToByte(hex[3])),
                (byte)(HexToByte(hex[4]) * 16 + HexToByte(hex[5])));
        }

        /// <summary>
        /// Always returns two digits. For example, 10 gives "0a" and 255 gives "ff".
        /// </summary>
        public static string ByteToHex(byte value)
        {
            if (value < 16)
                return "0" + GetHex(value);
            else
                return GetHex(value / 16).ToString() + GetHex(value % 16);
        }

        private static char GetHex(int value)
        {
            if (value < 10)
                return (char)(value + '0');
            
            // 'W' is 10 below 'a', so the values 10 to 15 map to 'a' to 'f'.
            return (char)(value + 'W');
        }

        /// <summary>
        /// The inverse of GetHex. Lowercase subtracts 'W' for the same reason that GetHex adds it;
        /// uppercase is also accepted.
        /// </summary>
        public static byte HexToByte(char value)
        {
            if (value >= '0' && value <= '9')
                return (byte)(value - '0');

            if (value >= 'a' && value <= 'f')
                return (byte)(value - 'W');

            if (value >= 'A' && value <= 'F')
                return (byte)(value - 'A' + 10);

            return 0;
        }
    }
}
