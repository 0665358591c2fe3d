/*
 * Steps a list of rigid bodies and draws them with debug markers. Update runs in a fixed order:
 * gravity is added to each body's pending impulse, then twenty passes over all pairs test contact
 * through one shared RigidbodyCollision and add contact impulses to the same pending values. Only
 * then are impulses turned into velocity and positions and angles advanced. Contact impulses read
 * velocities that already include pending impulses, so later passes see the effect of earlier
 * ones. Each Collides call overwrites the shared contact fields, so AddImpulse must run right
 * after the Collides call that filled them.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using PriraVio.Utility;

namespace JALVOTRO.Rigidbody;

public class Rigidbody2DSolver
{
    /// <summary>
    /// Scratch contact data: its points, normal and depth describe only the most recently tested
    /// pair.
    /// </summary>
    private RigidbodyCollision      collision;
    private GrowArray<Rigidbody2D>  rigid_bodies;
        
    public Rigidbody2DSolver()
    {
        collision   = new RigidbodyCollision();
        rigid_bodies  = new GrowArray<Rigidbody2D>(8);
    }

    public  void Clear()
    {
        rigid_bodies.Clear();
    }

    public void Add(Rigidbody2D rigid_body)
    {
        rigid_bodies.Add(rigid_body);
    }

    public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, GameSprite circle, GameSprite square, ICamera camera)
    {
        float zoom = GetZoom(camera);
            
        for (int i = 0; i < rigid_bodies.Count; i++)
        {
            // Any shape other than RigidCircle is drawn with the square sprite.
            if (rigid_bodies[i].Collision is RigidCircle)
                rigid_bodies[i].Draw(layer, circle, camera, zoom); 
            else
                rigid_bodies[i].Draw(layer, square, camera, zoom);

            // The green marker sits at position plus velocity times 1000, showing the velocity's
            // direction and relative size.
            Vector2 velocity_point = camera.ToScreen2D(rigid_bodies[i].position + rigid_bodies[i].velocity * 1000);
            // The scale is 10 divided by the sprite width, so a 64-wide sprite gets 0.15625 and
            // draws about 10 wide.
            float marker_scale = 10f / circle.Width;
            circle.DrawCenter(layer, velocity_point, Color.Green, marker_scale);
        }
            
        for (int i = 0; i < rigid_bodies.Count; i++)
        {
            // Contact markers are drawn only for pairs whose first body is dynamic; a static body
            // paired with a later dynamic one is skipped here, though Update still resolves that
            // pair.
            if (!rigid_bodies[i].@dynamic)
                continue;
                
            for (int j = i + 1; j < rigid_bodies.Count; j++)
            {
                // Calling Collides here overwrites the shared contact data just before
                // collision.Draw reads it.
                if (collision.Collides(rigid_bodies[i], rigid_bodies[j]))
                    collision.Draw(layer, circle, camera);
            }
        }
    }

    /// <summary>
    /// Only velocities are zeroed; pending impulses, positions and angles are kept.
    /// </summary>
    public void ResetForces()
    {
        for (int i = 0; i < rigid_bodies.Count; i++)
        {
            rigid_bodies[i].velocity = Vector2.Zero;
            rigid_bodies[i].angular_velocity = 0;
        }
    }
        
    public  void Update(float delta)
    {
        // Order matters: running ApplyForces earlier would apply this step's gravity and contact
        // impulses one step late.
        AddGravity(delta);
        CheckCollisions(delta);
        ApplyForces(delta);
    }

    /// <summary>
    /// Returns screen units per world unit as the screen distance between world (0,0) and (0,1), so
    /// a camera drawing one unit as 32 pixels gives 32. Only the vertical axis is measured.
    /// </summary>
    private float GetZoom(ICamera camera)
    {
        Vector2 o = camera.ToScreen2D(Vector2.Zero);
        Vector2 a = camera.ToScreen2D(new Vector2(0, 1));
        return Vector2.Distance(o, a);
    }
    /// <summary>
    /// Gravity is added as the impulse mass times (0, −9.8) with no delta factor. After
    /// ApplyImpulses divides by mass, each Update adds 9.8 to velocity along negative Y before
    /// damping, whatever the frame time. Static bodies instead have both velocities zeroed.
    /// </summary>
    private void AddGravity(float delta)
    {
        for (int i = 0; i < rigid_bodies.Count; i++)
        {
            if (rigid_bodies[i].@dynamic)
                rigid_bodies[i].impulse_linear += new Vector2(0, -9.8f) * rigid_bodies[i].mass;
            else
            {
                rigid_bodies[i].velocity = Vector2.Zero;
                rigid_bodies[i].angular_velocity = 0;
            }
        }
    }
    private void ApplyForces(float delta)
    {
        for (int i = 0; i < rigid_bodies.Count; i++)
        {
            // All impulses become velocity before any body moves, so the integration below uses
            // post-impulse velocities.
            rigid_bodies[i].ApplyImpulses(delta);
        }
            
        for (int i = 0; i < rigid_bodies.Count; i++)
        {
            if (rigid_bodies[i].@dynamic) 
            {
                var r = rigid_bodies[i];
                // Explicit Euler step: position and angle advance by their velocities times delta.
                r.position      += r.velocity * delta;
                r.angle         += r.angular_velocity * delta;
            }
        }
    }
    private void CheckCollisions(float delta)
    {
        // Positions do not change during these passes. A pair overlapping in the first pass
        // therefore overlaps in all 20 and gains its penetration term each time, while the
        // velocity term is recomputed from velocities that include earlier impulses.
        const int iters = 20;
        for (int iter = 0; iter < iters; iter++) 
        for (int i = 0; i < rigid_bodies.Count; i++)
        {
            for (int j = i + 1; j < rigid_bodies.Count; j++)
            {
                if (collision.Collides(rigid_bodies[i], rigid_bodies[j])) 
                    AddImpulse(i, j, delta);
            }
        }
    }
    /// <summary>
    /// Computes a scalar impulse along the normal: the numerator over 1/ma + 1/mb + (ra×n)²/Ia +
    /// (rb×n)²/Ib, with ra and rb the contact points relative to each centre. Example: masses 1 and
    /// 1, closing speed 2, depth 0 and offsets parallel to the normal give 2/2 = 1, so a gets −n
    /// and b gets +n.
    /// </summary>
    private void AddImpulse(int a, int b, float delta)
    {
        if (!rigid_bodies[a].@dynamic && !rigid_bodies[b].@dynamic)
            return;
            
        float cor                           = 0.0f;
        Vector2 relative_velocity           = GetVelocity(a, collision.point_a, delta) - GetVelocity(b, collision.point_b, delta);
        // With restitution 0, contacts do not bounce. The second term pushes apart by penetration
        // depth, scaled by 1/(delta*20). The normal points from a to b and a takes the negated
        // impulse, so a closing speed (positive dot) gives a positive impulse.
        Vector2 impulse_magnitude__nominator  = new Vector2((1 + cor) * Vector2.Dot(relative_velocity, collision.normal));
        impulse_magnitude__nominator       += new Vector2((rigid_bodies[a].mass + rigid_bodies[b].mass) * collision.depth / delta / 20);
        
        Vector2 impulse_magnitude__denominator = new Vector2(1 / (rigid_bodies[a].mass) + 1 / rigid_bodies[b].mass);
        Vector2 rotational_effect               = collision.point_a - rigid_bodies[a].position;
        Vector2 rotational_effect_2             = collision.point_b - rigid_bodies[b].position;
        rotational_effect                       = new Vector2(Cross(rotational_effect, collision.normal) * Cross(rotational_effect, collision.normal) / rigid_bodies[a].moment_of_inertia);
        rotational_effect_2                     = new Vector2(Cross(rotational_effect_2, collision.normal) * Cross(rotational_effect_2, collision.normal) / rigid_bodies[b].moment_of_inertia);
        impulse_magnitude__denominator          += rotational_effect + rotational_effect_2;
            
        // Both components of numerator and denominator hold the same scalar, so this division is a
        // plain scalar division before scaling the normal.
        Vector2 impulse_magnitude           = impulse_magnitude__nominator / impulse_magnitude__denominator * collision.normal;

        Vector2 m1 = GetM(a, collision.point_a);
        Vector2 m2 = GetM(b, collision.point_b);
        impulse_magnitude__nominator /= new Vector2(1) / m1 + new Vector2(1) / m2;
            
        UpdateImpulse(a, collision.point_a, - impulse_magnitude);
        UpdateImpulse(b, collision.point_b, impulse_magnitude);
    }

    /// <summary>
    /// Returns the z component of the 3D cross product of two vectors lying in the plane.
    /// </summary>
    private static float Cross(Vector2 u, Vector2 v)
    {
        return u.X * v.Y - u.Y * v.X;
    }

    private void UpdateImpulse(int id, Vector2 position, Vector2 impulse)
    {
        rigid_bodies[id].AddImpulse(position, impulse);
    }

    /// <summary>
    /// Returns the velocity of a point on the body, predicted with pending impulses divided by mass
    /// and inertia so repeated passes see earlier impulses. The rotational part is (−r.y, r.x)
    /// times ω, with r the point's offset from the centre advanced by linear velocity times delta.
    /// Example: centre (0,0), point (1,0), no linear velocity and ω 2 give (0, 2).
    /// </summary>
    private Vector2 GetVelocity(int id, Vector2 point, float delta)
    {
        Vector2 linear_velocity     = rigid_bodies[id].velocity + rigid_bodies[id].impulse_linear / rigid_bodies[id].mass;
        float angular_velocity      = rigid_bodies[id].angular_velocity + rigid_bodies[id].impulse_angular / rigid_bodies[id].moment_of_inertia;
            
        Vector2 total               = linear_velocity + new Vector2(-(point.Y - rigid_bodies[id].position.Y + linear_velocity.Y * delta), point.X - rigid_bodies[id].position.X + linear_velocity.X * delta) * angular_velocity;
            
        return total;
    }

    /// <summary>
    /// Per component, returns 1 / (n²/(|r|·m) + 1/m), where r is the point's offset from the centre
    /// and n its unit direction; a zero offset makes n NaN.
    /// </summary>
    private Vector2 GetM(int id, Vector2 point)
    {
        point           -= rigid_bodies[id].position;
        float mag       = point.Length();
        Vector2 norm    = point / mag;
            
        float moi       = mag * rigid_bodies[id].mass;

        return new Vector2(1f) / (norm * norm * new Vector2(1) / moi + new Vector2(1) / rigid_bodies[id].mass);
    }
}
