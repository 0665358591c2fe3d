/*
 * Holds one body's motion state: pending linear and angular impulses, mass, moment of inertia,
 * position, velocity, angle and its collision shape. Impulses gather through AddImpulse or direct
 * writes to impulse_linear. ApplyImpulses turns them into velocity once per step and then clears
 * them, and static bodies discard them.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;

namespace JALVOTRO.Rigidbody;

public class Rigidbody2D
{
    public Vector2                  impulse_linear;
    public float impulse_angular;
    public Vector2 position;
    public Vector2 velocity;
    public float mass;
    public float moment_of_inertia;
    public IRigidCollision2D    Collision { get; private set; }
    public float                angle;
    public float                angular_velocity;
    public bool                 @dynamic;

    public Rigidbody2D(Vector2 position, float mass, IRigidCollision2D collision, bool @dynamic = true)
    {
        this.position   = position;
        this.mass       = mass;
        this.@dynamic   = @dynamic;
        Collision       = collision;
            
        // Inertia is taken as 100 times the mass, whatever the shape's size.
        moment_of_inertia = 100 * mass;
    }
        
    /// <summary>
    /// Each call also damps both velocities by 0.3 percent after adding the impulses.
    /// </summary>
    internal void ApplyImpulses(float delta)
    {
        if (@dynamic)
        {
            velocity            += impulse_linear / mass;
            angular_velocity    += impulse_angular / moment_of_inertia;
            velocity            *= 0.997f;
            angular_velocity    *= 0.997f;
        }
            
        impulse_linear  = Vector2.Zero;
        impulse_angular = 0;
    }
        
    /// <summary>
    /// Static bodies ignore impulses. The angular part is the cross product of j with the unit
    /// direction from the centre to the point, so it depends only on that direction. A point at the
    /// centre gives a zero vector, and normalising it yields NaN components.
    /// </summary>
    public  void AddImpulse(Vector2 position, Vector2 j)
    {
        if (!@dynamic) return;
            
        impulse_linear  += j;

        Vector2 rotation_force = Vector2.Normalize(position - this.position);
        impulse_angular += GetCrossProduct(j, rotation_force);
    }

    public  void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, GameSprite sprite, ICamera camera, float zoom)
    {
        Collision.Draw(layer, position, sprite, camera, angle, zoom);
    }
        
    private float GetCrossProduct(Vector2 a, Vector2 b)
    {
        return (a.X * b.Y) - (b.X * a.Y);
    }
}
