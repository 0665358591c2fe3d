/*
 * Holds an image as a row-major RGBA array, with Content marking the visible area and Offset its
 * shift. The image comes from a file or stream through ImageSharp, or is built blank or around a
 * given array. Save writes a PNG, and Draw copies another texture's Content area into this one.
 * Crop shrinks Content to the pixels above an alpha threshold.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System.IO;

namespace PriraVio.Image
{
    // Content is the visible area of the sprite while Width/Height is the size of the whole image.
    public class Texture
    {
        public AtlasRectangle Content;
        public Rgba32[] Colors { get; protected set; }
        public int Width { get; protected set; }
        public int Height { get; protected set; }
        public PointF Offset;

        public Texture(string path)
        {
            using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(path);
            Width = image.Width;
            Height = image.Height;
            Content = new AtlasRectangle(0, 0, image.Width, image.Height);
            // The pixel at (x, y) is stored at x + y * Width.
            Colors = new Rgba32[image.Width * image.Height];
            image.CopyPixelDataTo(Colors);
        }

        public Texture(Stream stream)
        {
            using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(stream);
            Width = image.Width;
            Height = image.Height;
            Content = new AtlasRectangle(0, 0, image.Width, image.Height);
            Colors = new Rgba32[image.Width * image.Height];
            image.CopyPixelDataTo(Colors);
        }

        public Texture(int width, int height)
        {
            Width = width;
            Height = height;
            Colors = new Rgba32[Width * Height];
        }

        public Texture(int width, int height, Rgba32[] colors)
        {
            Width = width;
            Height = height;
            Colors = colors;
        }

        protected Texture()
        {
        }

        public void Save(string path)
        {
            // Locking on the instance keeps concurrent Save calls on the same texture from writing
            // the same temporary file at once.
            lock (this)
            {
                using (var image = SixLabors.ImageSharp.Image.LoadPixelData(Colors, Width, Height))
                {
                    // Encodes to a ".temp" file first, so an existing file at path is deleted only
                    // after the PNG has been fully written.
                    using (FileStream stream = new FileStream(path + ".temp", FileMode.Create))
                    {
                        image.SaveAsPng(stream);
                    }

                    if (File.Exists(path))
                        File.Delete(path);

                    File.Move(path + ".temp", path);
                }
            }
        }

        public void Draw(Texture source, Point position)
        {
            for (int xxx = 0; xxx < source.Content.Width; xxx++)
            {
                for (int yyy = 0; yyy < source.Content.Height; yyy++)
                {
                    // Source pixels are read relative to its Content corner. With Content at (2,
                    // 3) in a source 10 wide, the first pixel comes from index 2 + 3 * 10 = 32.
                    Colors[xxx + position.X + (yyy + position.Y) * Width] = source.Colors[xxx + source.Content.x + (yyy + source.Content.y) * source.Width];
                }
            }
        }

        public void Crop(int alpha_threshold)
        {
            // Resets to the full image, so a repeated crop starts fresh instead of shrinking the
            // previous result.
            Content = new AtlasRectangle(0, 0, Width, Height);
            Offset = PointF.Empty;

            int before = Content.x;

            // Moves the left edge right while its whole column is at or below the threshold.
            while (Content.x < Content.x2)
            {
                bool found = false;

                for (int yyy = Content.y; yyy < Content.y2; yyy++)
                {
                    if (Colors[Content.x + yyy * Width].A > alpha_threshold)
                    {
                        found = true;
                        break;
                    }
                }

                if (found)
                    break;

                Content.x += 1;
            }

            // Offset records how far the content centre moved. Trimming 4 columns on the left and
            // 2 on the right gives 4 / 2 - 2 / 2 = 1.
            Offset.X += (Content.x - before) / 2f;

            before = Content.x2;

            // This scan stops at the left edge, so a fully transparent image ends with zero width,
            // and the vertical scans then collapse its height too.
            while (Content.x2 > Content.x)
            {
                bool found = false;

                for (int yyy = Content.y; yyy < Content.y2; yyy++)
                {
                    if (Colors[(Content.x2 - 1) + yyy * Width].A > alpha_threshold)
                    {
                        found = true;
                        break;
                    }
                }

                if (found)
                    break;

                Content.x2 -= 1;
            }

            Offset.X -= (before - Content.x2) / 2f;

            before = Content.y;

            // Only the columns kept by the horizontal trims are checked, so top and bottom are
            // measured inside that range.
            while (Content.y < Content.y2)
            {
                bool found = false;

                for (int xxx = Content.x; xxx < Content.x2; xxx++)
                {
                    if (Colors[xxx + Content.y * Width].A > alpha_threshold)
                    {
                        found = true;
                        break;
                    }
                }

                if (found)
                    break;

                Content.y += 1;
            }

            Offset.Y += (Content.y - before) / 2f;

            before = Content.y2;

            while (Content.y2 > Content.y)
            {
                bool found = false;

                for (int xxx = Content.x; xxx < Content.x2; xxx++)
                {
                    if (Colors[xxx + (Content.y2 - 1) * Width].A > alpha_threshold)
                    {
                        found = true;
                        break;
                    }
                }

                if (found)
                    break;

                Content.y2 -= 1;
            }

            Offset.Y -= (before - Content.y2) / 2f;
        }
    }
}
