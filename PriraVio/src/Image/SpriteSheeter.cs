/*
 * Lays out textures for a sprite sheet row by row, filling the inherited Positions array and the
 * sheet's width and height. The row length comes from the definition's line_length, and Generate
 * works one out when it is 0. Textures in a row sit side by side by content width. Rows stack by
 * their tallest content, and each step is padded to a multiple of 4.
 */
using System;
using PriraVio.DefReader;
using SixLabors.ImageSharp;

namespace PriraVio.Image
{
    public class SpriteSheeter : SpritePacker
    {
        int line_length = 0;

        public SpriteSheeter(Texture[] textures, DefValueArray definition) : base(textures)
        {
            line_length = definition.GetInt("line_length", 0);
        }

        public override void Generate()
        {
            // A line_length of 0 means none was given, so one is derived from the texture count.
            if (line_length == 0)
                GetLineLength();

            // Rounds up so a partial last row is counted: 10 textures with line_length 4 give (10
            // + 3) / 4 = 3 rows.
            int line_amount = (textures.Length + line_length - 1) / line_length;

            width = 0;
            height = 0;
            int y = 0;
            for (int i = 0; i < line_amount; i++)
            {
                PackLine(i * line_length, (i + 1) * line_length, ref y);
            }

            height = y;
        }

        protected void PackLine(int start, int end, ref int y)
        {
            // The last row's end can pass the texture count, so it is clamped.
            end = Math.Min(end, textures.Length);

            int x = 0;
            int max_height = 0;

            for (int i = start; i < end; i++)
            {
                max_height = Math.Max(max_height, textures[i].Content.Height);
            }

            for (int i = start; i < end; i++)
            {
                Positions[i] = new Point(x, y);

                x += textures[i].Content.Width;

                // Pads x up to the next multiple of 4, so a texture 30 pixels wide puts the next
                // one at 32.
                if (x % 4 != 0)
                    x += 4 - x % 4;

                width = Math.Max(width, x);
            }

            y += max_height;

            if (y % 4 != 0)
                y += 4 - y % 4;
        }

        protected void PackSimple(int line_length)
        {
            Point size = GetMaxSize();

            width = line_length * size.X;
            // Every cell is the largest content size, and the row count is rounded up as in
            // Generate.
            height = (textures.Length + line_length - 1) / line_length * size.Y;

            for (int i = 0; i < textures.Length; i++)
            {
                Positions[i] = new Point(size.X * (i % line_length), size.Y * (i / line_length));
            }
        }

        protected Point GetMaxSize()
        {
            Point result = new Point();

            for (int i = 0; i < textures.Length; i++)
            {
                result.X = Math.Max(result.X, textures[i].Content.Width);
                result.Y = Math.Max(result.Y, textures[i].Content.Height);
            }

            return result;
        }

        protected void GetLineLength()
        {
            line_length = (int)Math.Sqrt(textures.Length);
            // Grows line_length from the floor of the square root until it divides the count
            // evenly: for 10 textures 3 and 4 fail, so 5 is chosen.
            while ((float)textures.Length / (float)line_length != (int)(textures.Length / line_length))
            {
                line_length++;
            }
        }
    }
}
