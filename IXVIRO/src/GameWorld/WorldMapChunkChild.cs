/*
 * Quadtree node of a world map chunk: it maps its depth to a tile size, finds its slot in the
 * parent's offset tables, and either queues a texture request or adds one drawing instance for its
 * tile. Render recurses while resolution stays above zero, building missing children on demand.
 * Nodes without their own slot pass texture requests up to parent_chunk.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using JALVOTRO.Engine;
using PriraVio.Utility;


namespace IXVIRO.GameWorld
{
	public class WorldMapChunkChild
	{
		public VectorRectangle Bounds { get; private set; }

		WorldMapChunk parent;
		WorldMapChunkChild parent_chunk;
		WorldMapChunkChild[] children;

		byte size;
		int offset;

		public WorldMapChunkChild(WorldMapChunk parent, WorldMapChunkChild parent_chunk, VectorRectangle bounds, int children)
		{
			this.parent = parent;
			this.parent_chunk = parent_chunk;
			this.Bounds = bounds;

			// Depths 5, 4 and 3 become sizes 16, 8 and 4, while depths 2, 1 and 0 keep their value
			// as the size.
			this.size = (byte)children;
			if (size == 5)
				size = 16;
			else if (size == 4)
				size = 8;
			else if (size == 3)
				size = 4;

			GetOffset();

			if (children > 0)
				GetChildren(children - 1);
			else
				this.children = new WorldMapChunkChild[0];
		}

		public void Render(GameEngine engine, GameShader shader, VectorRectangle bounds, int offset, int resolution, bool full, GrowArray<VertexPositionNormalTexture> instance)
		{
			VectorRectangle offset_bounds = Bounds;
			offset_bounds.Offset(offset * 400.75f, 0);

			if (!full && !offset_bounds.Intersects(bounds))
			{
				return;
			}

			if (resolution > 0)
			{
				if (children.Length == 0)
					GetChildren(-100);

				// Coarser tiles are only marked (load false) while finer ones are drawn.
				RequestTexture(3, false);
				for (int i = 0; i < children.Length; i++)
				{
					children[i].Render(engine, shader, bounds, offset, resolution - 1, full || bounds.Inside(offset_bounds), instance);
				}

				return;
			}

			// Width and height of a size-16 tile in the atlas, scaled by the atlas's size and
			// resolution, used to turn world bounds into texture coordinates.
			float x_size = 50.09375f * WorldAtlas.Atlas_size;
			float y_size = 50.01f * WorldAtlas.Atlas_size;

			x_size *= 512 / WorldAtlas.Resolution;
			y_size *= 512 / WorldAtlas.Resolution;

			RequestTexture(3);

			offset_bounds.Offset(0.001f, 0.001f);

			VectorRectangle source_bounds = Bounds;
			source_bounds.Offset(0.001f, 0.001f);

			VertexPositionNormalTexture vert = new VertexPositionNormalTexture();
			// Instance data is packed into vertex fields: Position holds the corner and width,
			// Normal holds the texture-space size and the height, and TextureCoordinate holds the
			// texture-space corner.
			vert.Position = new Vector3(offset_bounds.x1, offset_bounds.y1, offset_bounds.Width);
			vert.Normal = new Vector3(source_bounds.Width / x_size, source_bounds.Height / y_size, offset_bounds.Height);
			vert.TextureCoordinate = new Vector2((source_bounds.x1) / x_size, (source_bounds.y1) / y_size);
			instance.Add(vert);
		}

		public void RequestTexture(byte priority = 3, bool load = true)
		{
			if (offset == -1)
			{
				parent_chunk.RequestTexture(priority, load);
				return;
			}

			float x_size = 3.1308594f;
			float y_size = 3.125625f;

			// Positions are counted in size-1 cells and rounded: x1 = 50.09375 gives 16.
			float x = Bounds.x1 / x_size;
			float y = Bounds.y1 / y_size;

			LookupRequest request = new LookupRequest()
			{
				chunk = parent,
				size = size,
				mark_only = !load,
				offset = offset,
				priority = priority,
				x = (ushort)(x + 0.5f),
				y = (ushort)(y + 0.5f),
			};

			parent.Atlas.AddRequest(request);
		}

		void GetChildren(int children)
		{
			float x_mid = (int)(((Bounds.x2 - Bounds.x1) / 2 + Bounds.x1)*10000) / 10000f;
			float y_mid = (int)(((Bounds.y2 - Bounds.y1) / 2 + Bounds.y1)*10000) / 10000f;
			this.children = [
				new WorldMapChunkChild(parent, this, new VectorRectangle(Bounds.x1, Bounds.y1, x_mid, y_mid), children),
				new WorldMapChunkChild(parent, this, new VectorRectangle(x_mid, Bounds.y1, Bounds.x2, y_mid), children),
				new WorldMapChunkChild(parent, this, new VectorRectangle(Bounds.x1, y_mid, x_mid, Bounds.y2), children),
				new WorldMapChunkChild(parent, this, new VectorRectangle(x_mid, y_mid, Bounds.x2, Bounds.y2), children)];
		}

		void GetOffset()
		{
			if (this.size == 16)
			{
				float base_x = 50.09375f;
				float base_y = 50.01f;

				int x = (int)(Bounds.x1 / base_x + 0.5f) % 2;
				int y = (int)(Bounds.y1 / base_y + 0.5f) % 2;

				// Each size uses a cell width twice the previous one and takes the cell index
				// modulo the count per row, so slots run 0 to 3 here, 0 to 15 for size 8, 0 to 63,
				// 0 to 255 and 0 to 1023, matching the lengths of the offset tables.
				offset = x + y * (16 / 8);
			}
			else if (this.size == 8)
			{
				float base_x = 25.046875f;
				float base_y = 25.005f;

				int x = (int)(Bounds.x1 / base_x + 0.5f) % 4;
				int y = (int)(Bounds.y1 / base_y + 0.5f) % 4;

				offset = x + y * (16 / 4);
			}
			else if (this.size == 4)
			{
				float base_x = 12.5234375f;
				float base_y = 12.5025f;

				int x = (int)(Bounds.x1 / base_x + 0.5f) % 8;
				int y = (int)(Bounds.y1 / base_y + 0.5f) % 8;

				offset = x + y * (16 / 2);
			}
			else if (this.size == 2)
			{
				float base_x = 6.2617188f;
				float base_y = 6.25125f;

				int x = (int)(Bounds.x1 / base_x + 0.5f) % 16;
				int y = (int)(Bounds.y1 / base_y + 0.5f) % 16;

				offset = x + y * (16 / 1);
			}
			else if (this.size == 1)
			{
				float base_x = 3.1308594f;
				float base_y = 3.125625f;

				int x = (int)(Bounds.x1 / base_x + 0.5f) % 32;
				int y = (int)(Bounds.y1 / base_y + 0.5f) % 32;

				offset = x + y * (16 * 2);
			}
			else
			{
				// Any other size has no slot, and RequestTexture then relies on parent_chunk.
				offset = -1;
			}
		}
	}

}
