/*
 * Builds one world map chunk as a quadtree of tiles and reads its compressed tile textures from a
 * single file. The constructor splits the bounds into four children five levels deep and reads the
 * file header into five offset tables, one per tile size. Render walks the children for the chunk
 * and for each copy shifted by whole 400.75-unit steps left or right while it still meets the
 * view, so the map repeats horizontally. Children add one instance per visible tile to the shared
 * static items buffer. FinishRender then draws that buffer in one pass with one of four shared
 * meshes and clears it, so GenerateMesh must run before it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using IXVIRO.UI;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;

namespace IXVIRO.GameWorld
{
	public class WorldMapChunk : IDisposable
	{
		public WorldAtlas Atlas { get; private set; } = null;
		private WorldMapChunkChild[] children;
		public VectorRectangle Bounds { get { return bounds; } } private VectorRectangle bounds;

		/// <summary>
		/// Per-instance data shared by every chunk, filled by child Render calls and emptied by
		/// FinishRender.
		/// </summary>
		static GrowArray<VertexPositionNormalTexture> items = new GrowArray<VertexPositionNormalTexture>(8);

		static WorldMapMesh low = null, medium = null, high = null, ultra = null;

		string texture;

		/// <summary>
		/// Header offsets per tile size, indexed by the value WorldMapChunkChild.GetOffset
		/// computes: 1024 entries for size 1, then 256, 64, 16 and 4 for size 16.
		/// </summary>
		int[] offsets_1, offsets_2, offsets_4, offsets_8, offsets_16;

		public WorldMapChunk(VectorRectangle bounds, string texture, WorldAtlas atlas, int x, int y, GraphicsDevice device)
		{
			this.Atlas = atlas;

			this.bounds = bounds;
			// The midpoint is truncated to four decimals, so children built from the same edge
			// agree exactly; 0 to 50.09375 gives 25.0468.
			float x_mid = (int)(((Bounds.x2 - Bounds.x1) / 2 + Bounds.x1)*10000) / 10000f;
			float y_mid = (int)(((Bounds.y2 - Bounds.y1) / 2 + Bounds.y1)*10000) / 10000f;

			children = [
				new WorldMapChunkChild(this, null, new VectorRectangle(Bounds.x1, Bounds.y1, x_mid, y_mid), 5),
				new WorldMapChunkChild(this, null, new VectorRectangle(x_mid, Bounds.y1, Bounds.x2, y_mid), 5),
				new WorldMapChunkChild(this, null, new VectorRectangle(Bounds.x1, y_mid, x_mid, Bounds.y2), 5),
				new WorldMapChunkChild(this, null, new VectorRectangle(x_mid, y_mid, Bounds.x2, Bounds.y2), 5)];

			items = new GrowArray<VertexPositionNormalTexture>(8);

			this.texture = texture;

			GetTextureStream();
			GetTextureData();

			for (int i = 0; i < children.Length; i++)
			{
				// Top-level tiles are asked for with priority 255 and load set, so they are
				// fetched as soon as the chunk exists.
				children[i].RequestTexture(255, true);
			}

		}

		public void Render(GameEngine engine, GameShader shader, VectorRectangle bounds, int resolution)
		{
			VectorRectangle chunk_bounds = this.bounds;

			if (chunk_bounds.Intersects(bounds))
			{
				for (int i = 0; i < children.Length; i++)
				{
					// Inside(chunk_bounds) marks a chunk lying wholly in the view, so children can
					// skip their own intersection tests.
					children[i].Render(engine, shader, bounds, 0, resolution, bounds.Inside(chunk_bounds), items);
				}
			}

			VectorRectangle CB = chunk_bounds;
			int offset_num = -1;
			// Wrap-around copies: offset_num counts the 400.75-unit steps and is passed on, so
			// children shift their own bounds by the same amount.
			CB.Offset(-400.75f, 0);
			while (CB.Intersects(bounds))
			{
				for (int i = 0; i < children.Length; i++)
				{
					children[i].Render(engine, shader, bounds, offset_num, resolution, bounds.Inside(CB), items);
				}

				CB.Offset(-400.75f, 0);
				offset_num--;
			}

			CB = chunk_bounds;
			offset_num = 1;
			CB.Offset(400.75f, 0);
			while (CB.Intersects(bounds))
			{
				for (int i = 0; i < children.Length; i++)
				{
					children[i].Render(engine, shader, bounds, offset_num, resolution, bounds.Inside(CB), items);
				}

				CB.Offset(400.75f, 0);
				offset_num++;
			}
		}

		public static void FinishRender(GameEngine engine, int resolution)
		{
			if (items.Count == 0)
				return;

			if (Main.Settings.world_quality == 0)
			{
				low.Render(items, engine);
			}
			else if (Main.Settings.world_quality == 1)
			{
				// world_resolution shifts the level: with setting 2 a resolution of 3 stays 3 and
				// picks high, and with setting 0 it drops to 1 and picks medium.
				resolution -= (2 - Main.Settings.world_resolution);

				if (resolution <= 0)
					low.Render(items, engine);
				else if (resolution == 1 || resolution == 2)
					medium.Render(items, engine);
				else
					high.Render(items, engine);
			}
			else
			{
				// Same shift, one mesh step finer: at most 0 gives medium, 1 to 3 gives high, and
				// above 3 gives ultra.
				resolution -= (2 - Main.Settings.world_resolution);

				if (resolution <= 0)
					medium.Render(items, engine);
				else if (resolution == 1 || resolution == 2 || resolution == 3)
					high.Render(items, engine);
				else
					ultra.Render(items, engine);
			}
			// Clearing here means each frame's Render calls start from an empty buffer.
			items.Clear();
		}

		public TextureData GetTexture1(int id)
		{
			return GetTexture(offsets_1[id]);
		}
		public TextureData GetTexture2(int id)
		{
			return GetTexture(offsets_2[id]);
		}
		public TextureData GetTexture4(int id)
		{
			return GetTexture(offsets_4[id]);
		}
		public TextureData GetTexture8(int id)
		{
			return GetTexture(offsets_8[id]);
		}
		public TextureData GetTexture16(int id)
		{
			return GetTexture(offsets_16[id]);
		}

		public void Dispose()
		{
		}

		public static void DisposeMesh()
		{
			low?.Dispose();
			medium?.Dispose();
			high?.Dispose();
			ultra?.Dispose();
			low = null;
			medium = null;
			high = null;
			ultra = null;
		}


		public static void GenerateMesh(GraphicsDevice device)
		{
			// The four meshes are created together, so a non-null low means all exist; DisposeMesh
			// resets them so this can build them again.
			if (low != null)
				return;

			low = new WorldMapMesh(device, 4);
			medium = new WorldMapMesh(device, 8);
			high = new WorldMapMesh(device, 16);
			ultra = new WorldMapMesh(device, 32);
		}


		void GetTextureData()
		{
			offsets_1 = new int[1024];
			offsets_2 = new int[offsets_1.Length / 4];
			offsets_4 = new int[offsets_2.Length / 4];
			offsets_8 = new int[offsets_4.Length / 4];
			offsets_16 = new int[offsets_8.Length / 4];

			// The header holds 1024 + 256 + 64 + 16 + 4 = 1364 entries of 4 bytes, 5456 bytes in
			// all.
			int index_lenght = offsets_1.Length + offsets_2.Length + offsets_4.Length + offsets_8.Length + offsets_16.Length;
			index_lenght *= 4;

			ReadingStream stream = new ReadingStream(texture, 0, index_lenght);

			for (int i = 0; i < offsets_1.Length; i++)
			{
				// Each entry is the value cast from the stream plus the header length, so stored
				// offsets count from the start of the file.
				offsets_1[i] = (int)stream + index_lenght;
			}
			for (int i = 0; i < offsets_2.Length; i++)
			{
				offsets_2[i] = (int)stream + index_lenght;
			}
			for (int i = 0; i < offsets_4.Length; i++)
			{
				offsets_4[i] = (int)stream + index_lenght;
			}
			for (int i = 0; i < offsets_8.Length; i++)
			{
				offsets_8[i] = (int)stream + index_lenght;
			}
			for (int i = 0; i < offsets_16.Length; i++)
			{
				offsets_16[i] = (int)stream + index_lenght;
			}
		}

		TextureData GetTexture(int offset)
		{
			ReadingStream stream;
			lock (this)
			{
				// The 4 bytes at offset + 4 give the payload length; adding 8 covers those first 8
				// bytes, so the second stream spans the whole record.
				stream = new ReadingStream(texture, offset + 4, 4);
				int length = (int)stream + 8;
				stream = new ReadingStream(texture, offset, length);
			}

			byte[] data = PriraVio.IO.Compressor.Decode(((PriraVio.IO.ReadingStream)stream).GetData()).GetData();

			Color[] colors = new Color[data.Length / 4];
			for (int i = 0; i < colors.Length; i++)
			{
				// The decoded bytes are four planes, one per channel: with 16 bytes, pixel 0 takes
				// bytes 0, 4, 8 and 12 as red, green, blue and alpha.
				colors[i] = new Color(data[i], data[i + colors.Length], data[i + colors.Length * 2], data[i + colors.Length * 3]);
			}

			return new TextureData(colors, WorldAtlas.Resolution, WorldAtlas.Resolution);
		}

		void GetTextureStream()
		{
		}
	}
}
