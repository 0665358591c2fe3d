/*
 * A UI control that draws a sprite revealed like a pie chart, in proportion to Progress clamped to
 * 0..1. The bounds and the sprite's texture region are each split into four quarter-size
 * rectangles. Draw walks them in order, drawing a full quad for each quarter that progress covers
 * and a partial quad for the quarter where it ends. That partial quarter is split into two
 * eighths, handled by GetVerticesHalfA and GetVerticesHalfB. Progress 1 draws the sprite whole,
 * and progress 0 draws none of it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using PriraVio.Utility;

namespace JALVOTRO.UI.Control;

public class UIPie : IControl
{
    private ISpriteUI   graphics;
    private float       progress;
        
    public ISpriteUI Graphics
    {
        get => graphics;
        set
        {
            // Only a change of sprite reference marks the control for redraw.
            if (graphics == value) return;
                
            graphics = value;
            MakeDirtyDraw();
        }
    }
    /// <summary>
    /// Values are clamped to 0..1, so setting 1.3 stores 1 and −0.2 stores 0.
    /// </summary>
    public float Progress { get => progress;
        set
        {
            if (value < 0) progress = 0;
            else if (value > 1) progress = 1;
            else progress = value;
        }
    }

    public UIPie(ContentRectangle rectangle, ISpriteUI graphics) : base(rectangle)
    {
        this.graphics = graphics;
        Mouse_visible = false;
    }
    public UIPie(ISpriteUI graphics) : this(new ContentRectangle(0, 0, graphics.Width, graphics.Height), graphics) {}
        
    public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
    {
        // Nothing is drawn when the caller's opacity times the control's opacity is zero or less.
        if (opacity * this.opacity <= 0) return;
            
        base.Draw(layer, opacity, offset);
        VectorRectangle bounds  = rectangle.GetDrawRectangle(offset);
        Color           c       = color * opacity * Opacity;

        if (progress >= 1f)
        {
            graphics.Draw(layer, bounds, c);
            return;
        }

        // These are quarter-size copies shifted by (+w/4, −h/4), (+w/4, +h/4), (−w/4, +h/4) and
        // (−w/4, −h/4), filled in this order. The texture quarters below follow the same order, so
        // each screen quarter shows its own part of the sprite.
        VectorRectangle[] boundsArray = new[]
        {
            bounds.Copy().Scale(0.5f).Offset(bounds.Width / 4f, -bounds.Height / 4f),
            bounds.Copy().Scale(0.5f).Offset(bounds.Width / 4f, bounds.Height / 4f),
            bounds.Copy().Scale(0.5f).Offset(-bounds.Width / 4f, bounds.Height / 4f),
            bounds.Copy().Scale(0.5f).Offset(-bounds.Width / 4f, -bounds.Height / 4f),
        };
        VectorRectangle textureBounds = graphics.UV;
        VectorRectangle[] textureBoundsArray = new[]
        {
            textureBounds.Copy().Scale(0.5f).Offset(textureBounds.Width / 4f, -textureBounds.Height / 4f),
            textureBounds.Copy().Scale(0.5f).Offset(textureBounds.Width / 4f, textureBounds.Height / 4f),
            textureBounds.Copy().Scale(0.5f).Offset(-textureBounds.Width / 4f, textureBounds.Height / 4f),
            textureBounds.Copy().Scale(0.5f).Offset(-textureBounds.Width / 4f, -textureBounds.Height / 4f)
        };
            
        DrawTexture texture = new DrawTexture(graphics.Atlas);

        float progLeft = 0;
        int i = 0;

        // Each pass covers 0.25 of progress, and since progress is below 1 here at most four
        // passes run and i stays within the arrays. Example: progress 0.6 draws quarters 0 and 1
        // fully, then quarter 2 through GetVerticesHalfA with (0.6 − 0.5) / 0.125 = 0.8.
        while (progLeft < Progress)
        {
            if (Progress >= progLeft + 0.25f)
            {
                layer.Add(texture, GetVerticesFull(boundsArray[i], textureBoundsArray[i], c));
            }
            else
            {
                // In the partial quarter, the first eighth uses HalfA and the second uses HalfB,
                // each given a local fraction from 0 to 1.
                if (Progress <= progLeft + 0.125f)
                    layer.Add(texture, GetVerticesHalfA(boundsArray[i], textureBoundsArray[i], c, i, (Progress - progLeft) / 0.125f));
                else
                    layer.Add(texture, GetVerticesHalfB(boundsArray[i], textureBoundsArray[i], c, i, (Progress - progLeft - 0.125f) / 0.125f));
            }

            progLeft += 0.25f;
            i++;
        }
    }

    /// <summary>
    /// Vertices run (x1,y1), (x2,y1), (x1,y2), (x2,y2), and the partial quads keep the same order.
    /// </summary>
    private VertexPositionColorTexture[] GetVerticesFull(VectorRectangle bounds, VectorRectangle uv, Color color)
    {
        return new[]
        {
            new VertexPositionColorTexture(new Vector3(bounds.x1, bounds.y1, 0), color, new Vector2(uv.x1, uv.y1)),
            new VertexPositionColorTexture(new Vector3(bounds.x2, bounds.y1, 0), color, new Vector2(uv.x2, uv.y1)),
            new VertexPositionColorTexture(new Vector3(bounds.x1, bounds.y2, 0), color, new Vector2(uv.x1, uv.y2)),
            new VertexPositionColorTexture(new Vector3(bounds.x2, bounds.y2, 0), color, new Vector2(uv.x2, uv.y2)),
        };
    }
    /// <summary>
    /// Starts at corner (i+3)%4 of the GetVectors loop, which with the quarter offsets above is the
    /// corner at the centre of the whole bounds. It builds the centre, the midpoint toward the next
    /// corner, a point moved from that next corner toward the outer corner by progress, and the
    /// next corner itself. At progress 1 this covers the triangle from the centre to the outer
    /// corner, half the quarter.
    /// </summary>
    private VertexPositionColorTexture[] GetVerticesHalfA(VectorRectangle bounds, VectorRectangle uv, Color color, int i, float progress)
    {
        Vector2[] vectors       = GetVectors(bounds);
        Vector2[] textureVectors = GetVectors(uv);
        i += 3;
        VertexPositionColorTexture[] vertices = new[]
        {
            new VertexPositionColorTexture(new Vector3(vectors[(i + 0) % 4].X, vectors[(i + 0) % 4].Y, 0), color,
                textureVectors[(i + 0) % 4]),
            new VertexPositionColorTexture(new Vector3(vectors[(i + 1) % 4].X, vectors[(i + 1) % 4].Y, 0), color,
                textureVectors[(i + 1) % 4]),
            new VertexPositionColorTexture(new Vector3(vectors[(i + 2) % 4].X, vectors[(i + 2) % 4].Y, 0), color,
                textureVectors[(i + 2) % 4]),
            new VertexPositionColorTexture(new Vector3(vectors[(i + 1) % 4].X, vectors[(i + 1) % 4].Y, 0), color,
                textureVectors[(i + 1) % 4])
        };
        vertices[1] = Lerp(vertices[0], vertices[1], 0.5f);
        vertices[2] = Lerp(vertices[3], vertices[2], progress);
            
        return vertices;
    }
    /// <summary>
    /// Uses the same centre and next corner, but the third vertex starts at the outer corner and
    /// moves toward the corner after it by progress. The quad therefore grows from that half
    /// triangle at 0 to the full quarter at 1.
    /// </summary>
    private VertexPositionColorTexture[] GetVerticesHalfB(VectorRectangle bounds, VectorRectangle uv, Color color, int i, float progress)
    {
        Vector2[] vectors       = GetVectors(bounds);
        Vector2[] textureVectors = GetVectors(uv);
        i += 3;
        VertexPositionColorTexture[] vertices = new[]
        {
            new VertexPositionColorTexture(new Vector3(vectors[(i + 0) % 4].X, vectors[(i + 0) % 4].Y, 0), color,
                textureVectors[(i + 0) % 4]),
            new VertexPositionColorTexture(new Vector3(vectors[(i + 1) % 4].X, vectors[(i + 1) % 4].Y, 0), color,
                textureVectors[(i + 1) % 4]),
            new VertexPositionColorTexture(new Vector3(vectors[(i + 3) % 4].X, vectors[(i + 3) % 4].Y, 0), color,
                textureVectors[(i + 3) % 4]),
            new VertexPositionColorTexture(new Vector3(vectors[(i + 2) % 4].X, vectors[(i + 2) % 4].Y, 0), color,
                textureVectors[(i + 2) % 4])
        };
        vertices[2] = Lerp(vertices[3], vertices[2], progress);
            
        return vertices;
    }

    /// <summary>
    /// Corners come in loop order around the rectangle, so index plus one modulo 4 is always the
    /// next corner along an edge.
    /// </summary>
    private Vector2[] GetVectors(VectorRectangle bounds)
    {
        return new[]
        {
            new Vector2(bounds.x1, bounds.y1),
            new Vector2(bounds.x2, bounds.y1),
            new Vector2(bounds.x2, bounds.y2),
            new Vector2(bounds.x1, bounds.y2),
        };
    }

    /// <summary>
    /// Interpolates position and texture coordinate from a toward b and keeps a's colour; the
    /// vertex struct comes back as a changed copy.
    /// </summary>
    private VertexPositionColorTexture Lerp(VertexPositionColorTexture a, VertexPositionColorTexture b, float factor)
    {
        a.Position = (b.Position - a.Position) * factor + a.Position;
        a.TextureCoordinate = (b.TextureCoordinate - a.TextureCoordinate) * factor + a.TextureCoordinate;

        return a;
    }
}
