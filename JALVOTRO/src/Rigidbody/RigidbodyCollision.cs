/*
 * Finds contact between two bodies with circle or rectangle shapes and leaves the result in public
 * fields: a contact point on each body, a normal pointing from a toward b, and the penetration
 * depth. Collides picks one of three Solve overloads by shape pair, and any other pair returns
 * false. Each call overwrites the fields, and a false result may still have changed some of them,
 * so callers read them only right after a true result. Draw shows the last contact as red points
 * with smaller blue points offset by the depth along the normal.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using PriraVio.Utility;

namespace JALVOTRO.Rigidbody;

public class RigidbodyCollision
{
    public Vector2 point_a;
    public Vector2 point_b;
    public Vector2 normal;
    public float depth;

    public bool Collides(Rigidbody2D a, Rigidbody2D b)
    {
        if (a.Collision is RigidCircle ca)
        {
            if (b.Collision is RigidCircle cb) return Solve(a, ca, b, cb);
            if (b.Collision is RigidRectangle cb2) return Solve(a, ca, b, cb2);
        }
        else if (a.Collision is RigidRectangle ca2)
        {
            // Circle-rectangle is solved with the circle first, then the points are swapped so
            // that point_a belongs to a, and the normal is negated. The depth is not flipped.
            if (b.Collision is RigidCircle cb && Solve(b, cb, a, ca2))
                return FlipPoints();
            if (b.Collision is RigidRectangle cb2) return Solve(a, ca2, b, cb2);
        }

        return false;
    }
        
    public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, GameSprite sprite, ICamera camera)
    {
        float defaults_size = 10f / sprite.Width;
        Vector2 screen_point = camera.ToScreen2D(point_a);
        sprite.DrawCenter(layer, screen_point, Color.Red, defaults_size);
        screen_point = camera.ToScreen2D(point_b);
        sprite.DrawCenter(layer, screen_point, Color.Red, defaults_size);

        screen_point = camera.ToScreen2D(point_a - normal * depth);
        sprite.DrawCenter(layer, screen_point, Color.Blue, defaults_size * 0.75f);
        screen_point = camera.ToScreen2D(point_b + normal * depth);
        sprite.DrawCenter(layer, screen_point, Color.Blue, defaults_size * 0.75f);
    }
        
    /// <summary>
    /// Centres exactly the sum of the radii apart count as touching with depth 0. Example: a at
    /// (0,0) and b at (1.5,0), both radius 1, give normal (1,0), point_a (1,0), point_b (0.5,0) and
    /// depth 0.5. Coincident centres normalise a zero vector and give NaN.
    /// </summary>
    private bool Solve(Rigidbody2D a, RigidCircle ca, Rigidbody2D b, RigidCircle cb)
    {
        float distance  = Vector2.Distance(a.position, b.position);
        if (distance > ca.radius + cb.radius) return false;

        normal  = Vector2.Normalize(b.position - a.position);
        point_a = a.position + normal * ca.radius;
        point_b = b.position - normal * cb.radius;
        depth   = -distance + ca.radius + cb.radius;

        return true;
    }
    /// <summary>
    /// Moves the circle centre into the rectangle's frame and clamps it to the box to get the
    /// nearest box point. The offset from that point to the centre measures how far the circle
    /// centre lies from the box.
    /// </summary>
    private bool Solve(Rigidbody2D a, RigidCircle ca, Rigidbody2D b, RigidRectangle cb)
    {
        Vector2 local_position      = RigidbodyUtility.GetRotated(a.position - b.position, -b.angle);
            
        Vector2 nearest_point       = local_position;
        if      (local_position.X < -cb.width_half)     nearest_point.X = -cb.width_half;
        else if (local_position.X > cb.width_half)      nearest_point.X = cb.width_half;
        if      (local_position.Y < -cb.height_half)    nearest_point.Y = -cb.height_half;
        else if (local_position.Y > cb.height_half)     nearest_point.Y = cb.height_half;

        // nearest_point now holds the offset from the clamped box point to the circle centre; it
        // is zero when the centre is inside the box.
        nearest_point.X = local_position.X - nearest_point.X;
        nearest_point.Y = local_position.Y - nearest_point.Y;
            
        depth = nearest_point.Length();
        // A distance exactly equal to the radius still counts as contact.
        if (depth > ca.radius) return false;

        // When the centre is inside the box the offset has no direction, so the normal falls back
        // to the centre-to-centre direction and depth is set to the radius.
        if (depth == 0)
        {
            normal  = Vector2.Normalize(b.position - a.position);
            point_a = a.position + normal * ca.radius;
            if (local_position.X >= 0) depth = ca.radius; else depth = ca.radius;
            point_b = point_a - normal * depth;
        }
        else
        {
            // The offset is rotated back to world space, and negated it points from the circle
            // toward the box. Example: box half extents 2 at the origin, angle 0, and circle
            // radius 1.5 at (3,0) give offset (1,0), normal (−1,0), point_a (1.5,0), depth 0.5 and
            // point_b (2,0), the box surface point.
            local_position  = RigidbodyUtility.GetRotated(nearest_point, b.angle);
            normal          = Vector2.Normalize(-local_position);
            point_a       = a.position + normal * ca.radius;
            depth           = -(depth - ca.radius);
            point_b         = a.position + normal * (ca.radius - depth);
        }

        return true;
    }
    /// <summary>
    /// Tests overlap of a's local box with the bounding box of b's corners. The contact lies on
    /// a's side facing b, along the axis of least overlap in a's frame.
    /// </summary>
    private bool Solve(Rigidbody2D a, RigidRectangle ca, Rigidbody2D b, RigidRectangle cb)
    {
        // normal briefly holds b's centre relative to a's; it is replaced before returning true
        // but left as this offset when there is no overlap.
        normal          = b.position - a.position;
            
        Vector2 tl      = RigidbodyUtility.GetRotated(new Vector2(-cb.width_half, -cb.height_half), b.angle);
        Vector2 tr      = RigidbodyUtility.GetRotated(new Vector2(cb.width_half, -cb.height_half), b.angle);
        Vector2 bl      = RigidbodyUtility.GetRotated(new Vector2(-cb.width_half, cb.height_half), b.angle);
        Vector2 br      = RigidbodyUtility.GetRotated(new Vector2(cb.width_half, cb.height_half), b.angle);
            
        // b's corners, already rotated by b's angle, are shifted by the centre offset and rotated
        // by −a.angle into a's frame, where a's box is axis-aligned.
        tl              = RigidbodyUtility.GetRotated(tl + normal, -a.angle);
        tr              = RigidbodyUtility.GetRotated(tr + normal, -a.angle);
        bl              = RigidbodyUtility.GetRotated(bl + normal, -a.angle);
        br              = RigidbodyUtility.GetRotated(br + normal, -a.angle);
            
        VectorRectangle bounds_a = RigidbodyUtility.GetBounds(ca);
        // This is the axis-aligned box around b's rotated corners, so for a rotated b it is larger
        // than b and can report overlap near its corners.
        VectorRectangle bounds_b = RigidbodyUtility.GetBounds(tl, tr, bl, br);
        // Edges that only touch do not count as overlap.
        if (!RigidbodyUtility.CollidesRect(bounds_a, bounds_b))
            return false;

        // The overlap of the two boxes in a's frame.
        VectorRectangle overlap = new VectorRectangle(Math.Max(bounds_a.x1, bounds_b.x1), Math.Max(bounds_a.y1, bounds_b.y1),
            Math.Min(bounds_a.x2, bounds_b.x2), Math.Min(bounds_a.y2, bounds_b.y2));
        Vector2 local_normal, local_point;
        // The axis with the smaller overlap gives the normal, and a tie picks the Y axis. The sign
        // depends on which side of a's centre the centre of b's bounds lies. Example: a with half
        // extents 2 and b with half extents 1 at (2.5,0), both at angle 0, overlap on x 1.5..2 and
        // y −1..1, giving normal (1,0), local_point (2,0), depth 0.5 and point_b (1.5,0).
        if (overlap.Width < overlap.Height)
        {
            local_normal = new Vector2(bounds_b.x1 + bounds_b.x2 < 0 ? -1 : 1, 0);
            local_point = new Vector2(local_normal.X * ca.width_half, (overlap.y1 + overlap.y2) / 2);
        }
        else
        {
            local_normal = new Vector2(0, bounds_b.y1 + bounds_b.y2 < 0 ? -1 : 1);
            local_point = new Vector2((overlap.x1 + overlap.x2) / 2, local_normal.Y * ca.height_half);
        }

        depth           = Math.Min(overlap.Width, overlap.Height);
        normal          = RigidbodyUtility.GetRotated(local_normal, a.angle);
        // point_a lies on a's face toward b, centred on the overlap along that face, and point_b
        // lies depth inside a, against the normal.
        point_a         = a.position + RigidbodyUtility.GetRotated(local_point, a.angle);
        point_b         = point_a - normal * depth;
        return true;
    }

    /// <summary>
    /// Returns true so Collides can return its result directly.
    /// </summary>
    private bool FlipPoints()
    {
        Vector2 temp = point_a;
        point_a = point_b;
        point_b = temp;
        normal = -normal;
        return true;
    }
}
