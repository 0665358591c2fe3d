using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Engine;
using JALVOTRO.Utility;
using PriraVio.Image;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace JALVOTRO.Drawing
{
    /// <summary>
    /// Pixels of a texture on the CPU (Color, rows one after another, so pixel (x, y) sits at
    /// x + y * Width) and the Texture2D made from them. GPU work goes through GraphicsWrap, so it
    /// may be called from any thread.
    /// </summary>
    public class TextureData : IDisposable
    {
        private Color[] data;
        private Texture2D texture;

        public int Width { get; private set; }
        public int Height { get; private set; }
        public float Texel_width => 1f / Width;
        public float Texel_height => 1f / Height;
        /// <summary>
        /// Null until GenerateTexture2D, unless the data was made from a texture.
        /// </summary>
        public Texture2D Texture_safe => texture;

        public TextureData(string path)
        {
            using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(path);
            Read(image);
        }

        public TextureData(Stream stream)
        {
            using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(stream);
            Read(image);
        }

        /// <summary>
        /// An encoded image file (png, jpg …) held in memory.
        /// </summary>
        public TextureData(byte[] file) : this(new MemoryStream(file))
        {
        }

        /// <summary>
        /// Wraps a texture that already exists; its pixels are read back on the first GetData.
        /// </summary>
        public TextureData(Texture2D texture)
        {
            this.texture = texture;
            Width = texture.Width;
            Height = texture.Height;
        }

        /// <summary>
        /// The array is used as given, so it must hold width * height colours.
        /// </summary>
        public TextureData(Color[] data, int width, int height)
        {
            this.data = data;
            Width = width;
            Height = height;
        }

        public TextureData(int width, int height) : this(new Color[width * height], width, height)
        {
        }

        private void Read(SixLabors.ImageSharp.Image<Rgba32> image)
        {
            Width = image.Width;
            Height = image.Height;
            data = new Color[Width * Height];
            // Rgba32 and Color share the byte order R, G, B, A.
            image.CopyPixelDataTo(MemoryMarshal.Cast<Color, Rgba32>(data.AsSpan()));
        }

        private SixLabors.ImageSharp.Image<Rgba32> ToImage()
        {
            return SixLabors.ImageSharp.Image.LoadPixelData<Rgba32>(MemoryMarshal.Cast<Color, Rgba32>(GetData().AsSpan()), Width, Height);
        }

        /// <summary>
        /// Size of an image file, read from its header without decoding the pixels.
        /// </summary>
        public static Point GetSize(string path, GameEngine engine)
        {
            var info = SixLabors.ImageSharp.Image.Identify(path);
            return new Point(info.Width, info.Height);
        }

        /// <summary>
        /// The live pixel array (changes to it change this texture, not the GPU copy). A texture
        /// without CPU pixels is read back from the GPU first.
        /// </summary>
        public Color[] GetData()
        {
            if (data == null && texture != null)
            {
                byte[] bytes = new byte[Width * Height * 4];
                GraphicsWrap.GetData(texture, bytes);
                data = MemoryMarshal.Cast<byte, Color>(bytes).ToArray();
            }
            return data;
        }

        /// <summary>
        /// Drops the CPU pixels, keeping only the texture.
        /// </summary>
        public void ClearData()
        {
            data = null;
        }

        /// <summary>
        /// Builds the Texture2D from the pixels; does nothing when it already exists. With mipmaps,
        /// each level is the 2x2 average of the one above.
        /// </summary>
        public void GenerateTexture2D(GraphicsDevice device, SurfaceFormat format = SurfaceFormat.Color, bool mipmaps = false)
        {
            if (texture != null)
                return;

            var result = GraphicsWrap.Get(device, Width, Height, format, mipmaps);
            Color[] level_data = GetData();
            GraphicsWrap.SetData(result, null, level_data, 0, level_data.Length);

            int width = Width, height = Height;
            for (int level = 1; level < result.LevelCount; level++)
            {
                level_data = GetMipmaps(level_data, width, height);
                width = Math.Max(width / 2, 1);
                height = Math.Max(height / 2, 1);
                GraphicsWrap.SetData(result, null, level_data, 0, level_data.Length, level);
            }
            texture = result;
        }

        /// <summary>
        /// The texture, built from the pixels first when it does not exist yet.
        /// </summary>
        public Texture2D GetTexture2D(GraphicsDevice device)
        {
            GenerateTexture2D(device);
            return texture;
        }

        /// <summary>
        /// Half-size image where each pixel is the average of a 2x2 block; a side of 1 stays 1.
        /// </summary>
        public static Color[] GetMipmaps(Color[] data, int width, int height)
        {
            int w = Math.Max(width / 2, 1);
            int h = Math.Max(height / 2, 1);
            Color[] result = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int x1 = Math.Min(x * 2 + 1, width - 1);
                    int y1 = Math.Min(y * 2 + 1, height - 1);
                    Vector4 sum = data[x * 2 + y * 2 * width].ToVector4() + data[x1 + y * 2 * width].ToVector4() +
                                  data[x * 2 + y1 * width].ToVector4() + data[x1 + y1 * width].ToVector4();
                    result[x + y * w] = new Color(sum / 4f);
                }
            }
            return result;
        }

        /// <summary>
        /// Multiplies the colour channels by alpha, for drawing with premultiplied blending.
        /// </summary>
        public void Premultiply()
        {
            Color[] pixels = GetData();
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = Color.FromNonPremultiplied(pixels[i].R, pixels[i].G, pixels[i].B, pixels[i].A);
        }

        /// <summary>
        /// Copy with a one-pixel border that repeats the edge pixels, so filtering at the edge of an
        /// atlas region does not sample its neighbours.
        /// </summary>
        public TextureData GetPadded()
        {
            Color[] pixels = GetData();
            var result = new TextureData(Width + 2, Height + 2);
            for (int y = 0; y < result.Height; y++)
            {
                for (int x = 0; x < result.Width; x++)
                {
                    result.data[x + y * result.Width] = pixels[Math.Clamp(x - 1, 0, Width - 1) + Math.Clamp(y - 1, 0, Height - 1) * Width];
                }
            }
            return result;
        }

        /// <summary>
        /// Copy of the area, placed inside a transparent border of padding pixels on each side.
        /// </summary>
        public TextureData GetRectangle(Rectangle area, int padding)
        {
            Color[] pixels = GetData();
            var result = new TextureData(area.Width + padding * 2, area.Height + padding * 2);
            for (int y = 0; y < area.Height; y++)
            {
                Array.Copy(pixels, area.X + (area.Y + y) * Width, result.data, padding + (y + padding) * result.Width, area.Width);
            }
            return result;
        }

        /// <summary>
        /// Bounds of the pixels with alpha above zero, widened by margin on each side (within the
        /// image). position becomes how far the centre of the bounds sits from the centre of the
        /// image, in pixels. A fully transparent image gives an empty rectangle.
        /// </summary>
        public AtlasRectangle Crop(int margin, ref Vector2 position)
        {
            Color[] pixels = GetData();
            int x1 = Width, y1 = Height, x2 = 0, y2 = 0;
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    if (pixels[x + y * Width].A == 0)
                        continue;
                    if (x < x1) x1 = x;
                    if (y < y1) y1 = y;
                    if (x + 1 > x2) x2 = x + 1;
                    if (y + 1 > y2) y2 = y + 1;
                }
            }
            if (x2 <= x1 || y2 <= y1)
            {
                position = Vector2.Zero;
                return new AtlasRectangle(0, 0, 0, 0);
            }
            x1 = Math.Max(x1 - margin, 0);
            y1 = Math.Max(y1 - margin, 0);
            x2 = Math.Min(x2 + margin, Width);
            y2 = Math.Min(y2 + margin, Height);
            // E.g. 6 columns cut on the left and 2 on the right move the centre 2 pixels right.
            position = new Vector2((x1 - (Width - x2)) / 2f, (y1 - (Height - y2)) / 2f);
            return new AtlasRectangle(x1, y1, x2 - x1, y2 - y1);
        }

        /// <summary>
        /// Resized copy of exactly width by height, with bicubic filtering; this one is disposed.
        /// </summary>
        public TextureData ResizePreciseDispose(int width, int height)
        {
            using var image = ToImage();
            image.Mutate(x => x.Resize(width, height, KnownResamplers.Bicubic));
            Dispose();
            var result = new TextureData(0, 0);
            result.Read(image);
            return result;
        }

        /// <summary>
        /// Resized copy that fits inside width by height and keeps the aspect ratio; this one is
        /// disposed.
        /// </summary>
        public TextureData ResizeToFitAndDispose(int width, int height)
        {
            float scale = Math.Min((float)width / Width, (float)height / Height);
            return ResizePreciseDispose(Math.Max((int)(Width * scale + 0.5f), 1), Math.Max((int)(Height * scale + 0.5f), 1));
        }

        public void SavePng(string path)
        {
            using var image = ToImage();
            SixLabors.ImageSharp.ImageExtensions.SaveAsPng(image, path);
        }

        public void SaveJpeg(string path)
        {
            using var image = ToImage();
            SixLabors.ImageSharp.ImageExtensions.SaveAsJpeg(image, path);
        }

        public void Dispose()
        {
            GraphicsWrap.Dispose(texture);
            texture = null;
            data = null;
        }
    }
}
