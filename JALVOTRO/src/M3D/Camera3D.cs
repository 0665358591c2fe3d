/*
 * A camera that makes a view-projection matrix, either perspective or orthographic, and converts
 * points between world space and pixel coordinates. Setters only mark the camera dirty. GetMatrix
 * runs Calculate when needed, and Calculate rebuilds the screen matrix and its inverse. The
 * ToScreen and ToWorld methods read those cached matrices without checking dirty, so GetMatrix or
 * Calculate must run after the last change for them to match.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using JALVOTRO.Engine;

namespace JALVOTRO.M3D;

public class Camera3D : ICamera
{
    public Vector3 Position
    {
        get => pos;
        set
        {
            pos = value;
            dirty = true;
        }
    }
    public Vector3 Target
    {
        get => target;
        set
        {
            target = value;
            dirty = true;
        }
    }
    /// <summary>
    /// Unlike the other setters, assigning an equal size leaves the camera clean.
    /// </summary>
    public Vector2 Size
    {
        get => size;
        set
        {
            if(size == value)
                return;

            size = value;
            dirty = true;
        }
    }
    /// <summary>
    /// Stored in radians and exposed in degrees. Fov_radians returns the raw stored value.
    /// </summary>
    public float Fov
    {
        get => MathHelper.ToDegrees(fov);
        set
        {
            fov = MathHelper.ToRadians(value);
            dirty = true;
        }
    }
    /// <summary>
    /// A value above zero selects orthographic projection, with this value as the view height in
    /// world units. Zero or a negative value selects perspective.
    /// </summary>
    public float Orthographical
    {
        get => ortho;
        set
        {
            ortho = value;
            dirty = true;
        }
    }
    public float Fov_radians => fov;

    private Vector3 pos;
    private Vector3 target;
    private Vector2 size;
    private float ortho;
    private float fov;

    private Matrix matrix_to_screen;
    private Matrix matrix_to_world;

    private bool dirty;

    /// <summary>
    /// These public fields do not mark the camera dirty, so a change takes effect only at the next
    /// Calculate.
    /// </summary>
    public Vector3 up = Vector3.Up;
    public float z_near_plane = 0.1f;
    public float z_far_plane = 1000;

    public Camera3D(Vector3 position, Vector3 target, Vector2 size)
    {
        up = Vector3.Up;
        pos = position;
        this.target = target;
        // Going through the Fov setter sets dirty, so the first GetMatrix call builds the
        // matrices.
        Fov = 45f;
        this.size = size;
    }

    public Vector2 ToScreen2D(Vector3 position)
    {
        var result = ToScreen3D(position);
        return new Vector2(result.X, result.Y);
    }
    public Vector2 ToScreen2D(Vector2 position) 
    {
        var result = ToScreen3D(position);
        return new Vector2(result.X, result.Y);
    }
    /// <summary>
    /// After the perspective divide, NDC from -1 to 1 is mapped to 0..1, then Y is flipped because
    /// screen Y grows downward. For example, NDC (-1, 1) lands at pixel (0, 0) and NDC (0, 0) lands
    /// at the screen centre. Z keeps the projected depth.
    /// </summary>
    public Vector3 ToScreen3D(Vector3 position)
    {
        Vector4 result = Vector4.Transform(new Vector4(position, 1), matrix_to_screen);
        result.X /= result.W;
        result.Y /= result.W;
        result.Z /= result.W;


        result.X = result.X * 0.5f + 0.5f;
        result.Y = result.Y * 0.5f + 0.5f;

        result.Y = 1 - result.Y;


        return new Vector3(result.X * size.X, result.Y * size.Y, result.Z);
    }
    public Vector3 ToScreen3D(Vector2 position)
        => ToScreen3D(new Vector3(position.X, 0, position.Y));
    public Vector2 ToWorld2D(Vector2 position)
    {
        var result = ToWorld3D(position);
        return new Vector2(result.X, result.Z);
    }
    public Vector2 ToWorld2D(Vector3 position)
        => ToWorld2D(new Vector2(position.X, position.Y));
    public Vector3 ToWorld3D(Vector2 position)
    {
        var start = ToWorld3D(new Vector3(position.X, position.Y, 0));
        var result = ToWorld3D(new Vector3(position.X, position.Y, 1));
        // Finds where the ray from start to result meets the plane Y = 0, using start + (result -
        // start) * start.Y / (start.Y - result.Y). For example, start.Y = 10 and result.Y = -10
        // gives the midpoint. A ray parallel to the ground gives a zero divisor.
        result = (result - start) / (start.Y - result.Y) * start.Y + start;
        result.Y = 0;

        return result;
    }
    /// <summary>
    /// Turns pixels back into NDC and unprojects the point at far depth 1. The ray origin is the
    /// camera in perspective mode. In orthographic mode it is that point's foot on the line through
    /// the camera along the view direction, which keeps the rays parallel. The input Z is then a
    /// distance along the ray, not a depth.
    /// </summary>
    public Vector3 ToWorld3D(Vector3 position)
    {
        position.X /= size.X;
        position.Y /= size.Y;
        position.Y = 1 - position.Y;
        position.X = (position.X - .5f) * 2;
        position.Y = (position.Y - .5f) * 2;

        Vector4 result = Vector4.Transform(new Vector4(position.X , position.Y, 1, 1), matrix_to_world);
        var v3Result = new Vector3(result.X, result.Y, result.Z) / result.W;

        Vector3 origin = pos;
        if(ortho > 0)
        {
            Vector3 forward = Vector3.Normalize(target - pos);
            origin = v3Result - forward * Vector3.Dot(v3Result - pos, forward);
        }

        v3Result = (v3Result - origin) / Vector3.Distance(origin, v3Result) * position.Z + origin;

        return v3Result;
    }

    /// <summary>
    /// Takes the render target's size as the camera size and recalculates whenever the size differs
    /// or the camera is dirty.
    /// </summary>
    public Matrix GetMatrix(Point size)
    {
        if(dirty || this.size != size.ToVector2())
        {
            this.size = size.ToVector2();
            Calculate();
        }
        return matrix_to_screen;
    }
    public Matrix GetMatrix()
    {
        if(dirty)
            Calculate();
        return matrix_to_screen;
    }

    public void Calculate()
    {
        dirty = false;
        // The orthographic width is aspect times the height. For example, an 800×600 camera with
        // Orthographical 10 spans about 13.3 by 10 units.
        float aspect = size.X / size.Y;
        matrix_to_screen = Matrix.CreateLookAt(pos, target, up);

        if(ortho > 0)
            matrix_to_screen = Matrix.Multiply(matrix_to_screen, Matrix.CreateOrthographic(aspect * ortho, ortho, z_near_plane, z_far_plane));
        else
            matrix_to_screen = Matrix.Multiply(matrix_to_screen, Matrix.CreatePerspectiveFieldOfView(fov, aspect, z_near_plane, z_far_plane));

        matrix_to_world = Matrix.Invert(matrix_to_screen);
    }
}
