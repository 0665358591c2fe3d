/*
 * Packs sprite textures into one rectangle of an atlas through a DynamicRectTree, pairing each
 * placed texture with the tree branch it occupies. Insert claims free space. HardInsert first
 * takes over a region held by an unused texture, then falls back to evicting every unused entry
 * and calling Insert. Clear and GetItemsAndClear unload all textures and rebuild the tree over the
 * same rectangle. Eviction counts, failure counts and the area not held by live textures make up
 * Weight, which CompareTo compares.
 */
using PriraVio.Image;
using PriraVio.Utility;
using System;

namespace JALVOTRO.Engine
{
	public class AtlasChunk
	{
		/// <summary>
		/// Width and Height are the branch size, which includes padding and can exceed the texture
		/// when HardInsert reused a larger branch.
		/// </summary>
		private struct Reserved
		{
			public DynamicRectTree Branch { get; private set; }
			public AtlasSpriteTexture Texture { get; private set; }
			public int Width { get { return Branch.Width; } }
			public int Height { get { return Branch.Height; } }

			public Reserved(DynamicRectTree branch, AtlasSpriteTexture texture)
			{
				Branch = branch;
				Texture = texture;
			}
		}

		private DynamicRectTree tree;
		private GrowArray<Reserved> reserved;

		private int removals;
		private int fails;
		private float percent_used;

		public AtlasRectangle Rectangle { get; private set; }
		/// <summary>
		/// percent_used only changes when UpdatePercentUsed runs. Example: a 512x512 chunk with
		/// percent_used 0.75 and 3 fails scores 3 + 0.25 * 262144 = 65539.
		/// </summary>
		public float Weight { get { return removals + fails + (1 - percent_used) * Rectangle.Width * Rectangle.Height; } }

		public AtlasChunk(AtlasRectangle rectangle)
		{
			Rectangle = rectangle;
			reserved = new GrowArray<Reserved>(8);
			tree = new DynamicRectTree(Rectangle);
		}

		public AtlasRectangle? Insert(AtlasSpriteTexture item, int padding)
		{
			if (item.Real_width == 0 || item.Real_height == 0)
			{
				return new AtlasRectangle(0, 0, 0, 0);
			}

			// Padding is added only to the requested size. A 30x20 texture with padding 2 takes a
			// 32x22 region, and the returned rectangle is 30x20 at that region's corner.
			DynamicRectTree rect = tree.Insert(item.Real_width + padding, item.Real_height + padding);

			if (rect == null)
			{
				fails++;
				return null;
			}

			AtlasRectangle result = new AtlasRectangle((int)rect.X, (int)rect.Y, item.Real_width, item.Real_height);
			reserved.Add(new Reserved(rect, item));
			return result;
		}

		public AtlasRectangle? HardInsert(AtlasSpriteTexture item, int padding)
		{
			DynamicRectTree rect = null;
			for (int i = reserved.Count - 1; i >= 0; i--)
			{
				if (!reserved[i].Texture.Preload && reserved[i].Texture.usage <= 0)
				{
					// Takes the newest fitting region whose texture is not preloaded and has usage
					// at or below zero. The branch stays in the tree and only changes owner.
					if (reserved[i].Width >= item.Real_width + padding && reserved[i].Height >= item.Real_height + padding)
					{
						rect = reserved[i].Branch;
						reserved[i].Texture.Unload();
						reserved.RemoveAt(i);
						removals++;
						break;
					}
				}
			}

			if (rect == null)
			{
				fails++;
				// Evicts every unused entry and retries a normal insert, which can still return
				// null and then counts a second fail.
				UnloadUnused();
				return Insert(item, padding);
			}

			AtlasRectangle result = new AtlasRectangle((int)rect.X, (int)rect.Y, item.Real_width, item.Real_height);
			reserved.Add(new Reserved(rect, item));
			return result;
		}

		public void Clear()
		{
			for (int i = 0; i < reserved.Count; i++)
			{
				reserved[i].Texture.Unload();
			}

			fails = 0;
			removals = 0;
			reserved.Clear();
			tree = new DynamicRectTree(Rectangle);
		}

		public void UpdatePercentUsed()
		{
			int total = 0;
			for (int i = 0; i < reserved.Count; i++)
			{
				// Only preloaded or in-use textures count toward percent_used, measured by their
				// padded branch area.
				if (!reserved[i].Texture.Preload && reserved[i].Texture.usage <= 0)
				{
					continue;
				}

				total += reserved[i].Width * reserved[i].Height;
			}
			percent_used = (float)total / (Rectangle.Width * Rectangle.Height);
		}

		public void Unload(AtlasSpriteTexture item)
		{
			for (int i = reserved.Count - 1; i >= 0; i--)
			{
				if (reserved[i].Texture == item)
				{
					reserved[i].Texture.Unload();
					reserved[i].Branch.Remove();
					reserved.RemoveAt(i);
					break;
				}
			}
		}

		public int CompareTo(AtlasChunk chunk)
		{
			return (int)(Weight - chunk.Weight);
		}

		public AtlasSpriteTexture[] GetItemsAndClear()
		{
			GrowArray<AtlasSpriteTexture> result = new GrowArray<AtlasSpriteTexture>(reserved.Count);

			for (int i = 0; i < reserved.Count; i++)
			{
				reserved[i].Texture.Unload();
				result.Add(reserved[i].Texture);
			}

			fails = 0;
			removals = 0;
			reserved.Clear();
			tree = new DynamicRectTree(Rectangle);

			result.Sort((a, b) => a.Width * a.Height > b.Width * b.Height);
			return result.Items;
		}

		private void UnloadUnused()
		{
			if (reserved.Count > 1)
			{
				reserved.Sort((a, b) => a.Texture != null ? (b.Texture != null ? a.Texture.usage > b.Texture.usage : true) : false);
			}

			for (int i = reserved.Count - 1; i >= 0; i--)
			{
				if (reserved[i].Texture == null)
				{
					reserved.RemoveAt(i);
				}
			}

			for (int i = reserved.Count - 1; i >= 0; i--)
			{
				// Here the branch is removed from the tree so its space returns to the free pool,
				// unlike the reuse path in HardInsert.
				if (!reserved[i].Texture.Preload && reserved[i].Texture.usage == 0)
				{
					reserved[i].Texture.Unload();
					reserved[i].Branch.Remove();
					reserved.RemoveAt(i);
					removals++;
				}
			}
		}
	}
}
