/*
 * Extension helpers that turn a screen rectangle into the four vertices of one quad and pass them
 * with a texture to a layer. In both the screen and texture coordinate vectors, X and Y hold the
 * left and top edges and Z and W hold the right and bottom edges.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace JALVOTRO.Drawing
{
    public static class DrawBatchHelper
    {
        public static void Add(this DrawBatchLayer<VertexPositionColorTexture,DrawTexture> layer, DrawTexture texture, Vector4 uv, Vector4 screen, Color color)
        {
            // Vertex order is left-top, right-top, left-bottom, right-bottom, which matches the
            // index pattern DrawBatch fills for each group of four: triangles 0,1,2 and 1,3,2.
            var vertices = new VertexPositionColorTexture[]
            {
                    new VertexPositionColorTexture(new Vector3(screen.X, screen.Y, 0), color, new Vector2(uv.X, uv.Y)),
                    new VertexPositionColorTexture(new Vector3(screen.Z, screen.Y, 0), color, new Vector2(uv.Z, uv.Y)),
                    new VertexPositionColorTexture(new Vector3(screen.X, screen.W, 0), color, new Vector2(uv.X, uv.W)),
                    new VertexPositionColorTexture(new Vector3(screen.Z, screen.W, 0), color, new Vector2(uv.Z, uv.W)),
            };

            layer.Add(texture, vertices);
        }
        public static void Add(this DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, DrawTexture texture, Vector4 screen, Color color)
        {
            // Same quad with texture coordinates fixed from 0 to 1, so the whole texture is
            // stretched over the rectangle.
            var vertices = new VertexPositionColorTexture[]
            {
                    new VertexPositionColorTexture(new Vector3(screen.X, screen.Y, 0), color, new Vector2(0, 0)),
                    new VertexPositionColorTexture(new Vector3(screen.Z, screen.Y, 0), color, new Vector2(1, 0)),
                    new VertexPositionColorTexture(new Vector3(screen.X, screen.W, 0), color, new Vector2(0, 1)),
                    new VertexPositionColorTexture(new Vector3(screen.Z, screen.W, 0), color, new Vector2(1, 1)),
            };

            layer.Add(texture, vertices);
        }
    }
}
