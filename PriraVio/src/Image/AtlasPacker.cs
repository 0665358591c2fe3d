/*
 * Packs textures into one atlas by placing them one at a time at candidate corner points, in an
 * order set by a sort on each texture's larger side. Each placement takes the fitting candidate
 * with the smallest max(X, Y). It then adds new candidates at the placed sprite's right, bottom
 * and bottom-right corners, rounded up to multiples of 4, along with their projections onto the
 * axes. The atlas size is the furthest rounded corner, and the resulting Positions and size feed
 * SpritePacker.GenerateTexture.
 */
using PriraVio.Utility;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PriraVio.Image;

public class AtlasPacker : SpritePacker
{
    private int[] sorted;
    private GrowArray<Point> possible_positions;

    public AtlasPacker(Texture[] textures) : base(textures)
    {
        possible_positions = new(8);
        sorted = new int[textures.Length];
        for (int i = 0; i < sorted.Length; i++)
            sorted[i] = i;
    }

    public override void Generate()
    {
        possible_positions.Clear();
        possible_positions.Add(Point.Empty);
        width = height = 0;
        // Dropping the old texture makes GenerateTexture draw a fresh atlas from the new
        // positions.
        texture = null!;

        QuickSort.Sort(sorted, 0, sorted.Length - 1, SortSmallerSprite);

        for (int i = 0; i < sorted.Length; i++)
            AddSprite(i);
    }

    /// <summary>
    /// id is a rank in sorted, not a texture index; it is converted only after the search.
    /// </summary>
    private void AddSprite(int id)
    {
        int index = -1;
        int min = int.MaxValue;
        for (int i = 0; i < possible_positions.Count; i++)
        {
            if (Fits(id, possible_positions[i]))
            {
                // Picking the smallest max(X, Y) keeps the atlas growing evenly in both
                // directions.
                int size = Math.Max(possible_positions[i].X, possible_positions[i].Y);
                if (size < min)
                {
                    index = i;
                    min = size;
                }
            }
        }

        id = sorted[id];
        Positions[id] = possible_positions[index];
        possible_positions.RemoveAt(index);

        AddPoint(new(Positions[id].X + textures[id].Content.Width 
            , Positions[id].Y));
        AddPoint(new(Positions[id].X
            , Positions[id].Y + textures[id].Content.Height));
        AddPoint(new(Positions[id].X + textures[id].Content.Width
            , Positions[id].Y + textures[id].Content.Height));
    }

    private bool Fits(int id, Point position)
    {
        Rectangle rect = new Rectangle(position.X, position.Y
            , textures[sorted[id]].Content.Width, textures[sorted[id]].Content.Height);

        // Only sprites of lower rank have been placed so far, so only they are checked for
        // overlap.
        for (int i = 0; i < id; i++)
        {
            Rectangle rect2 = new Rectangle(Positions[sorted[i]].X, Positions[sorted[i]].Y
                , textures[sorted[i]].Content.Width, textures[sorted[i]].Content.Height);

            if (rect.IntersectsWith(rect2))
                return false;
        }

        return true;
    }

    private void AddPoint(Point point)
    {
        // Rounds up to a multiple of 4: X = 10 becomes 12, while X = 12 stays 12.
        if (point.X % 4 != 0)
            point.X += 4 - point.X % 4;
        if (point.Y % 4 != 0)
            point.Y += 4 - point.Y % 4;

        possible_positions.Add(point);
        // The axis projections let later sprites fill gaps along the top and left edges.
        possible_positions.Add(new Point(point.X, 0));
        possible_positions.Add(new Point(0, point.Y));

        width = point.X > width ? point.X : width;
        height = point.Y > height ? point.Y : height;
    }

    bool SortSmallerSprite(int a, int b)
    {
        int smallb = Math.Max(textures[a].Content.Width , textures[a].Content.Height);
        int smalla = Math.Max(textures[b].Content.Width, textures[b].Content.Height);

        return smallb > smalla;
    }
}
