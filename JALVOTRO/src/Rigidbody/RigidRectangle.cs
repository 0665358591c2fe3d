/*
 * Holds a box collision shape as integer half extents, which the collision code reads directly. It
 * is drawn like the circle: its four local corners are rotated by the body angle, scaled by the
 * zoom and placed at the body's screen position.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;

namespace JALVOTRO.Rigidbody;

public class RigidRectangle : IRigidCollision2D
{
    public int      width_half, height_half;
    public int      Width => width_half * 2;
    public int      Height => height_half * 2;
        
    /// <summary>
    /// Integer division truncates odd sizes, so a size of 5 gives half extents of 2 and Width
    /// reports 4; sizes below 2 give a zero half extent.
    /// </summary>
    public RigidRectangle(int size)
    {
        width_half  = size / 2;
        height_half = size / 2;
    }
    /// <summary>
    /// The same truncation applies to each axis on its own, so 7 by 4 stores halves 3 and 2.
    /// </summary>
    public RigidRectangle(int width, int height)
    {
        width_half  = width / 2;
        height_half = height / 2;
    }

    public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 position, GameSprite sprite, ICamera camera, float angle, float zoom)
    {
        Vector2 sp      = camera.ToScreen2D(position);

        Vector2 tl      = RigidbodyUtility.GetRotated(new Vector2(-width_half, -height_half), angle);
        Vector2 tr      = RigidbodyUtility.GetRotated(new Vector2(width_half, -height_half), angle);
        Vector2 bl      = RigidbodyUtility.GetRotated(new Vector2(-width_half, height_half), angle);
        Vector2 br      = RigidbodyUtility.GetRotated(new Vector2(width_half, height_half), angle);

        sprite.Draw(layer, tl * zoom + sp, tr * zoom + sp, bl * zoom + sp, br * zoom + sp, Color.White, 1f);
    }
}
