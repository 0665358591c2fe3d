/*
 * Vertex layout for UI quads drawn with two textures: a position, one tint and two texture
 * coordinate pairs, packed so memory matches the declared offsets; GamePanel fills B from the
 * screen position for overlays.
 */
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace JALVOTRO.Drawing;
/// <summary>
/// UI vertex with two texture coordinates: A samples the sprite, B samples the second texture of a
/// DrawMultiTexture. 12 + 4 + 8 + 8 = 32 bytes per vertex.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct VertexPositionColor2Texture(Vector3 position, Color color, Vector2 textureCoordinateA, Vector2 textureCoordinateB) : IVertexType
{
    public Vector3 Position = position;

    public Color Color = color;

    public Vector2 TextureCoordinateA = textureCoordinateA;

    public Vector2 TextureCoordinateB = textureCoordinateB;

    /// <summary>
    /// Offsets 0, 12, 16 and 24 follow the field order under Pack = 1; coordinate B uses usage
    /// index 1, so the shader reads it as a second texture coordinate input.
    /// </summary>
    public static readonly VertexDeclaration VertexDeclaration = new(new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                                            new VertexElement(12, VertexElementFormat.Color, VertexElementUsage.Color, 0),
                                            new VertexElement(16, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
                                            new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 1));

    VertexDeclaration IVertexType.VertexDeclaration => VertexDeclaration;
}
