using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace JALVOTRO.Drawing;
/// <summary>
/// Per-instance data for instanced sprites (second vertex stream beside a VertexPositionTexture
/// quad, so its usage indices start at 1): centre position, four data values and a size.
/// 12 + 16 + 8 = 36 bytes per instance.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct VertexPositionDataTexture(Vector3 position, Vector4 data, Vector2 textureCoordinate) : IVertexType
{
    public Vector3 Position = position;

    public Vector4 Data = data;

    public Vector2 TextureCoordinate = textureCoordinate;

    public static readonly VertexDeclaration VertexDeclaration = new(new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 1),
                                            new VertexElement(12, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 1),
                                            new VertexElement(28, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 2));

    VertexDeclaration IVertexType.VertexDeclaration => VertexDeclaration;
}
