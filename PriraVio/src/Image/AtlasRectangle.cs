/*
 * Stores a rectangle by its edges rather than by its size, and converts implicitly to and from
 * ImageSharp's Rectangle.
 */
using SixLabors.ImageSharp;

namespace PriraVio.Image;

public struct AtlasRectangle
{
    public int x, y, x2, y2;

    public int Left { get => x; set => x = value; }
    public int Right { get => x2; set => x2 = value; }
    public int Top { get => y; set => y = value; }
    public int Bottom { get => y2; set => y2 = value; }
    /// <summary>
    /// Setting Width or Height moves the right or bottom edge and keeps the left or top: with x =
    /// 4, setting Width = 10 gives x2 = 14.
    /// </summary>
    public int Width { get => x2 - x; set => x2 = value + x; }
    public int Height { get => y2 - y; set => y2 = value + y; }

    public AtlasRectangle(int x, int y, int width, int height)
    {
        this.x = x;
        this.y = y;
        x2 = width + x;
        y2 = height + y;
    }

    public AtlasRectangle(Rectangle rectangle)
    {
        x = rectangle.X;
        y = rectangle.Y;
        x2 = rectangle.Width + x;
        y2 = rectangle.Height + y;
    }

    public static implicit operator Rectangle(AtlasRectangle atlas_rectangle)
        => new Rectangle(atlas_rectangle.x, atlas_rectangle.y, atlas_rectangle.x2 - atlas_rectangle.x, atlas_rectangle.y2 - atlas_rectangle.y);

    public static implicit operator AtlasRectangle(Rectangle rectangle) => new AtlasRectangle(rectangle);
}
