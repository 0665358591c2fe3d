/*
 * Wraps a Texture2D and can keep a CPU copy of its pixels as RGBA bytes, which GetPixel reads
 * from. Each SetData call passes the data on to the texture and mirrors the same rectangle into
 * the copy.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace JALVOTRO.Utility
{
    public class Texture2DR : IDisposable
    {
        Texture2D texture = null;
        byte[] bytes = null;
        public Texture2D Texture2D => texture;
        public GraphicsDevice GraphicsDevice => texture.GraphicsDevice;
        public int Width => texture.Width;
        public int Height => texture.Height;

        public Texture2DR(GraphicsDevice device, int width, int height, bool store_data = true)
        {
            texture = GraphicsWrap.Get(device, width, height, SurfaceFormat.Color, false);
            if (store_data)
            {
                // Four bytes per pixel in rows of Width*4 bytes. With store_data false there is no
                // copy, and GetPixel returns Transparent.
                bytes = new byte[width * height * 4];
            }
        }
        public void SetData(Rectangle rectangle, Color[] data, int start, int count)
        {
            GraphicsWrap.SetData(texture, rectangle, data, start, count);
            if (bytes is null)
                return;

            for (int y = 0; y < rectangle.Height; y++)
            {
                for (int x = 0; x < rectangle.Width; x++)
                {
                    // Byte offset of the pixel: with Width 10, rectangle X 2 and Y 1, the first
                    // pixel lands at 2*4 + 1*10*4 = 48.
                    int i = (rectangle.X + x) * 4 + (rectangle.Y + y) * Width * 4;
                    bytes[i++] = data[start].R;
                    bytes[i++] = data[start].G;
                    bytes[i++] = data[start].B;
                    // start advances one Color per pixel, so data is read row by row from start.
                    // The loop covers the rectangle's area and does not use count.
                    bytes[i] = data[start++].A;
                }
            }
        }
        public void SetData(Rectangle rectangle, byte[] data, int start, int count)
        {
            GraphicsWrap.SetData(texture, rectangle, data, start, count);
            if (bytes is null)
                return;

            for (int y = 0; y < rectangle.Height; y++)
            {
                for (int x = 0; x < rectangle.Width; x++)
                {
                    int i = (rectangle.X + x) * 4 + (rectangle.Y + y) * Width * 4;
                    // This overload expects data already in R, G, B, A order, four bytes per
                    // pixel.
                    bytes[i++] = data[start++];
                    bytes[i++] = data[start++];
                    bytes[i++] = data[start++];
                    bytes[i] = data[start++];
                }
            }
        }
        /// <summary>
        /// required that the instance know its data
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            if (bytes is null)
                return Color.Transparent;
            return new Color(bytes[x * 4 + y * Width * 4], bytes[x * 4 + y * Width * 4 + 1], bytes[x * 4 + y * Width * 4 + 2], bytes[x * 4 + y * Width * 4 + 3]);
        }

        public void Dispose()
        {
            // Only the texture is disposed; the byte copy remains, so GetPixel still returns the
            // last mirrored values.
            texture.Dispose();
        }

        public static implicit operator Texture2D(Texture2DR item)
        {
            return item.texture;
        }
    }
}
