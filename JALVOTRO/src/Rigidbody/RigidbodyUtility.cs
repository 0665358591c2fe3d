/*
 * Small geometry helpers for the rigid-body code: rotating a vector by an angle, building
 * axis-aligned bounds for a rectangle in its own frame or around four points, and testing two such
 * bounds for overlap.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using PriraVio.Utility;

namespace JALVOTRO.Rigidbody;

public static class RigidbodyUtility
{
    /// <summary>
    /// Applies the standard rotation by angle radians, so (1,0) rotated by π/2 gives about (0,1).
    /// </summary>
    public static Vector2 GetRotated(Vector2 vector, float angle)
    {
        return new Vector2(
            (float) (vector.X * Math.Cos(angle) - vector.Y * Math.Sin(angle)),
            (float) (vector.X * Math.Sin(angle) + vector.Y * Math.Cos(angle))
        );
    }

    /// <summary>
    /// Gives bounds in the rectangle's own frame, centred on the origin.
    /// </summary>
    public static VectorRectangle GetBounds(RigidRectangle rectangle)
    {
        return new VectorRectangle(
            -rectangle.width_half,
            -rectangle.height_half,
            rectangle.width_half,
            rectangle.height_half);
    }
    /// <summary>
    /// Takes the smallest and largest coordinate of the four points on each axis, so the result
    /// encloses them whatever their order.
    /// </summary>
    public static VectorRectangle GetBounds(Vector2 tl, Vector2 tr, Vector2 bl, Vector2 br)
    {
        return new VectorRectangle(
            Min(tl.X, tr.X, bl.X, br.X), 
            Min(tl.Y, tr.Y, bl.Y, br.Y), 
            Max(tl.X, tr.X, bl.X, br.X), 
            Max(tl.Y, tr.Y, bl.Y, br.Y)
        );
    }

    public static float Min(float a, float b, float c, float d)
    {
        if (b < a) a = b;
        if (c < a) a = c;
        if (d < a) a = d;

        return a;
    }
    public static float Max(float a, float b, float c, float d)
    {
        if (b > a) a = b;
        if (c > a) a = c;
        if (d > a) a = d;

        return a;
    }

    /// <summary>
    /// Overlap is strict: rectangles that share only an edge do not collide.
    /// </summary>
    public static bool CollidesRect(VectorRectangle a, VectorRectangle b)
    {
        return !(a.x1 >= b.x2 || a.x2 <= b.x1 || a.y1 >= b.y2 || a.y2 <= b.y1);
    }
}
