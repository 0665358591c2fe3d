/*
 * Draws many tiles at once by instancing: a flat size-by-size grid of vertices over the unit
 * square is bound as stream 0, and per-tile data is bound as stream 1, which advances once per
 * instance. Render uploads the caller's instances in batches of up to Max_instances and issues one
 * instanced draw per batch.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using IXVIRO.UI;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using PriraVio.Utility;
using System;

namespace IXVIRO.GameWorld
{
	public class WorldMapMesh : IDisposable
	{
		public const ushort Max_instances = 2048;

		VertexBufferBinding[] bindings;

		VertexBuffer vertices;
		IndexBuffer indices;

		VertexBuffer instances;

		public WorldMapMesh(GraphicsDevice device, int size)
		{
			GenerateMesh(device, size);
		}

		public void Render(GrowArray<VertexPositionNormalTexture> items, GameEngine engine)
		{
			if (items.Count == 0)
				return;
			engine.Device.SetVertexBuffers(bindings);
			engine.Device.Indices = indices;

			// With 5000 items this draws 2048, 2048 and 904 instances.
			for (int i = 0; i < items.Count; i += Max_instances)
			{
				int number = items.Count - i;
				if (number > Max_instances)
					number = Max_instances;
				instances.SetData(items.Items, i, number);

				// Each draw covers every triangle of the grid: a size-4 mesh has 54 indices, so 18
				// triangles.
				engine.Device.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, indices.IndexCount / 3, number);
			}
		}

		public void Dispose()
		{
			vertices.Dispose();
			indices.Dispose();
			instances.Dispose();
		}

		

		void GenerateMesh(GraphicsDevice device, int size)
		{
			VertexPosition[] vertices = new VertexPosition[size * size];

			for (int y = 0, count = 0; y < size; y++)
			{
				for (int x = 0; x < size; x++, count++)
				{
					// Dividing by size - 1 puts the last row and column exactly on 1, so the grid
					// spans 0 to 1 in both axes.
					vertices[count] = new VertexPosition(new Vector3((x) / (float)(size-1), (y) / (float)(size - 1), 0));
				}
			}
			this.vertices = new VertexBuffer(device, VertexPosition.VertexDeclaration, vertices.Length, BufferUsage.WriteOnly);
			this.vertices.SetData(vertices);

			// Each of the (size - 1)² cells takes two triangles, six indices; sizes up to 32 keep
			// vertex indices within the 16-bit range.
			ushort[] indices = new ushort[((size - 1) * (size - 1)) * 6];

			for (int i = 0; i < indices.Length; i+=6)
			{
				var id = i / 6;

				int x = id % (size - 1);
				int y = id / (size - 1);

				indices[i] = (ushort)(x + y * size);
				indices[i+1] = (ushort)(x + 1 + y * size);
				indices[i+2] = (ushort)(x + (y+1) * size);
				indices[i+3] = (ushort)(x + 1 + y * size);
				indices[i+4] = (ushort)(x + 1 + (y + 1) * size);
				indices[i+5] = (ushort)(x + (y + 1) * size);
			}

			this.indices = new IndexBuffer(device, IndexElementSize.SixteenBits, indices.Length, BufferUsage.WriteOnly);
			this.indices.SetData(indices);

			this.instances = new VertexBuffer(device, VertexPositionNormalTexture.VertexDeclaration, Max_instances, BufferUsage.WriteOnly);

			this.bindings = new VertexBufferBinding[2];
			this.bindings[0] = new VertexBufferBinding(this.vertices);//Vertex
			this.bindings[1] = new VertexBufferBinding(this.instances, 0, 1);//Instance
		}
	}
}
