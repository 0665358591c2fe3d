/*
 * Draws many copies of one textured quad with hardware instancing. Construction builds a
 * four-corner quad, a six-index list making two triangles, and an instance buffer sized for
 * Max_instances per-copy records, and binds the instance buffer to step once per copy. Render
 * refreshes the quad's texture coordinates, sets the buffers on the device and draws the items in
 * batches; Dispose frees the three GPU buffers.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.M3D;
using JALVOTRO.UI;
using PriraVio.Utility;
using System;

namespace IXVIRO.GameWorld;
public class SpriteDataInstance : IDisposable
{
    public SpriteDataInstance(GraphicsDevice device, GameSprite sprite)
    {
        this.Generate(device, sprite);
    }

    public const ushort Max_instances = ushort.MaxValue;
    VertexBufferBinding[] bindings;
    VertexBuffer vertices;
    IndexBuffer indices;
    VertexBuffer instances;

    /// <summary>
    /// Rewrites the quad on every call so its texture coordinates follow the sprite passed here; a
    /// null sprite uses the whole texture, 0,0 to 1,1.
    /// </summary>
    public void Render(GrowArray<VertexPositionDataTexture> items, GameSprite sprite, GameEngine engine)
    {
        if (items.Count == 0)
            return;

        VectorRectangle r = new VectorRectangle(0, 0, 1, 1);
        if (sprite != null)
            r = sprite.UV;

        var v = new VertexPositionTexture[] {
                new VertexPositionTexture(new Vector3(-1, -1, 0 ), new Vector2(r.x1, r.y1)),
                new VertexPositionTexture(new Vector3(+1, -1, 0 ), new Vector2(r.x2, r.y1)),
                new VertexPositionTexture(new Vector3(-1, +1, 0 ), new Vector2(r.x1, r.y2)),
                new VertexPositionTexture(new Vector3(+1, +1, 0 ), new Vector2(r.x2, r.y2)) };

        this.vertices.SetData(v);

        engine.Device.Indices = this.indices;
        engine.Device.SetVertexBuffers(this.bindings);

        // Batches through the items: 70000 items give one draw of 65535 starting at 0 and one of
        // 4465 starting at 65535, each copied to the start of the instance buffer.
        for (int i = 0; i < items.Count; i += Max_instances)
        {
            int ic = items.Count - i;

            if (ic > Max_instances)
                ic = Max_instances;

            this.instances.SetData(items.Items, i, ic);

            // The index count of 6 divided by 3 gives the two triangles drawn per copy.
            engine.Device.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, this.indices.IndexCount / 3, ic);
        }
    }

    public void Dispose()
    {
        this.vertices.Dispose();
        this.indices.Dispose();
        this.instances.Dispose();
    }

    /// <summary>
    /// Needs a non-null sprite, since its UV sets the initial quad.
    /// </summary>
    private void Generate(GraphicsDevice device, GameSprite sprite)
    {
        var vertices = new VertexPositionTexture[] {
                new VertexPositionTexture(new Vector3(-1, -1, 0 ), new Vector2(sprite.UV.x1, sprite.UV.y1)),
                new VertexPositionTexture(new Vector3(+1, -1, 0 ), new Vector2(sprite.UV.x2, sprite.UV.y1)),
                new VertexPositionTexture(new Vector3(-1, +1, 0 ), new Vector2(sprite.UV.x1, sprite.UV.y2)),
                new VertexPositionTexture(new Vector3(+1, +1, 0 ), new Vector2(sprite.UV.x2, sprite.UV.y2)) };

        this.vertices = new VertexBuffer(device, VertexPositionTexture.VertexDeclaration, vertices.Length, BufferUsage.WriteOnly);
        this.vertices.SetData(vertices);

        ushort[] inds = new ushort[] { 0, 1, 2, 1, 3, 2 };

        this.indices = new IndexBuffer(device, IndexElementSize.SixteenBits, inds.Length, BufferUsage.WriteOnly);
        this.indices.SetData(inds);

        this.instances = new VertexBuffer(device, VertexPositionDataTexture.VertexDeclaration, Max_instances, BufferUsage.WriteOnly);

        this.bindings = new VertexBufferBinding[2];
        this.bindings[0] = new VertexBufferBinding(this.vertices);
        // The final 1 makes this stream advance once per instance rather than once per vertex.
        this.bindings[1] = new VertexBufferBinding(this.instances, 0, 1);
    }
}
