/*
 * Vertex layout for vehicle sprites: each vertex carries a position, two tint colours and two
 * texture coordinate pairs, packed without gaps so the struct's memory matches the declared
 * element offsets.
 */
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace JALVOTRO.Drawing;
/// <summary>
/// Vehicle vertex: a main and a secondary colour, with texture coordinates for the sprite (A) and
/// its colour mask (B). 12 + 4 + 4 + 8 + 8 = 36 bytes per vertex.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct VertexPosition2Color2Texture(Vector3 position, Color colorA, Color colorB, Vector2 textureCoordinateA, Vector2 textureCoordinateB) : IVertexType
{
    public Vector3 Position = position;

    public Color ColorA = colorA;

    public Color ColorB = colorB;

    public Vector2 TextureCoordinateA = textureCoordinateA;

    public Vector2 TextureCoordinateB = textureCoordinateB;

    /// <summary>
    /// Offsets 0, 12, 16, 20 and 28 follow the field order under Pack = 1; the second colour and
    /// second coordinate use usage index 1, so a field added or moved must change both.
    /// </summary>
    public static readonly VertexDeclaration VertexDeclaration = new(new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                                            new VertexElement(12, VertexElementFormat.Color, VertexElementUsage.Color, 0),
                                            new VertexElement(16, VertexElementFormat.Color, VertexElementUsage.Color, 1),
                                            new VertexElement(20, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
                                            new VertexElement(28, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 1));

    /// <summary>
    /// Every instance reports the one shared static declaration.
    /// </summary>
    VertexDeclaration IVertexType.VertexDeclaration => VertexDeclaration;
}
