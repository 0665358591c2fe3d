/*
 * Holds a circle collision shape as a single radius and draws its body's sprite on the square
 * around that circle. The four corners at ±radius are rotated by the body angle, scaled by the
 * zoom and moved to the body's screen position.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;

namespace JALVOTRO.Rigidbody;

public class RigidCircle : IRigidCollision2D
{
    public float        radius;
    public float        Diameter => radius * 2;
        
    public RigidCircle(float radius)
    {
        this.radius = radius;
    }

    public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 position, GameSprite sprite, ICamera camera, float angle, float zoom)
    {
        Vector2 sp      = camera.ToScreen2D(position);
        
        // Corners are rotated about the circle's centre before zoom, so radius 2 at angle 0 and
        // zoom 10 spans 40 screen units.
        Vector2 tl      = RigidbodyUtility.GetRotated(new Vector2(-radius, -radius), angle);
        Vector2 tr      = RigidbodyUtility.GetRotated(new Vector2(radius, -radius), angle);
        Vector2 bl      = RigidbodyUtility.GetRotated(new Vector2(-radius, radius), angle);
        Vector2 br      = RigidbodyUtility.GetRotated(new Vector2(radius, radius), angle);

        sprite.Draw(layer, tl * zoom + sp, tr * zoom + sp, bl * zoom + sp, br * zoom + sp, Color.White, 1f);
    }
}
