/*
 * Describes a vertex with position, normal, tangent and texture coordinate for XNA-style vertex
 * buffers, with value equality over all four fields.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace JALVOTRO.Drawing;
/// <summary>
/// Pack = 1 keeps the fields back to back so their byte offsets match the declaration below.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct VertexPositionNormalTangentTexture(Vector3 position, Vector3 normal, Vector3 tangent, Vector2 textureCoordinate) : IVertexType
{
    public Vector3 Position = position;

    public Vector3 Normal = normal;

    public Vector3 Tangent = tangent;

    public Vector2 TextureCoordinate = textureCoordinate;

    /// <summary>
    /// Offsets follow the field sizes: three 12-byte Vector3 fields at 0, 12 and 24, then the
    /// 8-byte Vector2 at 36, for 44 bytes per vertex.
    /// </summary>
    public static readonly VertexDeclaration VertexDeclaration = new(new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                                            new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
                                            new VertexElement(24, VertexElementFormat.Vector3, VertexElementUsage.Tangent, 0),
                                            new VertexElement(36, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0));

    VertexDeclaration IVertexType.VertexDeclaration
    {
        get
        {
            return VertexDeclaration;
        }
    }

    /// <summary>
    /// Hashes the same four fields that == compares, so equal vertices hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Position, Normal, Tangent, TextureCoordinate);

    public override string ToString() => "{{Position:" + Position.ToString() + " Normal:" + Normal.ToString() + " Tangent:" + Tangent.ToString() + " TextureCoordinate:" + TextureCoordinate.ToString() + "}}";

    public static bool operator ==(VertexPositionNormalTangentTexture left, VertexPositionNormalTangentTexture right) =>
        left.Position == right.Position && 
        left.Normal == right.Normal && 
        left.Tangent == right.Tangent && 
        left.TextureCoordinate == right.TextureCoordinate;

    public static bool operator !=(VertexPositionNormalTangentTexture left, VertexPositionNormalTangentTexture right) => !(left == right);

    /// <summary>
    /// Requires the exact same runtime type, so null or a boxed value of another type is unequal
    /// before the cast runs.
    /// </summary>
    public override bool Equals(object obj) => obj != null && obj.GetType() == GetType() && this == (VertexPositionNormalTangentTexture)obj;
}
