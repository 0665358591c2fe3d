/*
 * Contract for converting positions between world and screen space in 2D and 3D forms, each
 * overload accepting either vector type, and for producing a transform matrix, optionally for a
 * given size.
 */
using Microsoft.Xna.Framework;

namespace JALVOTRO.Engine;

public interface ICamera
{
Vector2 ToScreen2D(Vector3 position);
Vector2 ToScreen2D(Vector2 position);

Vector3 ToScreen3D(Vector3 position);
Vector3 ToScreen3D(Vector2 position);

Vector2 ToWorld2D(Vector3 position);
Vector2 ToWorld2D(Vector2 position);

Vector3 ToWorld3D(Vector3 position);
Vector3 ToWorld3D(Vector2 position);

Matrix GetMatrix(Point size);

Matrix GetMatrix();
}
