/*
 * Packs rectangles into a fixed area as a binary tree of regions. Insert returns a reserved leaf
 * whose X and Y give the placement, or null when nothing fits, and Remove frees a leaf and
 * collapses empty branches. Splits alternate: a vertical split cuts a column of the requested
 * width, and a horizontal split cuts a row of the requested height. Only leaves are split; a node
 * with children passes the search to child_a, then child_b.
 */
using PriraVio.Image;

namespace PriraVio.Utility
{
	public class DynamicRectTree
	{
		private DynamicRectTree parent;
		private DynamicRectTree child_a;
		private DynamicRectTree child_b;
		private bool reserved;

		public int X { get; private set; }
		public int Y { get; private set; }
		public int Width { get; private set; }
		public int Height { get; private set; }

		public int block_size = 32;

		public DynamicRectTree(AtlasRectangle rectangle)
		{
			X = rectangle.x;
			Y = rectangle.y;
			Width = rectangle.Width;
			Height = rectangle.Height;
		}

		private DynamicRectTree(int x, int y, int width, int height, DynamicRectTree parent)
		{
			this.parent = parent;
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		public DynamicRectTree Insert(int width, int height)
		{
			// Rounds both sizes up to multiples of block_size, e.g. 40 by 10 becomes 64 by 32 with
			// the default of 32.
			width = ((width + block_size-1) / block_size) * block_size;
			height = ((height + block_size - 1) / block_size) * block_size;
			return InsertVertical(width, height);
		}

		public void Remove()
		{
			reserved = false;
			TryMergeWithParent();
		}

		private DynamicRectTree InsertVertical(int width, int height)
		{
			if (reserved || Width < width || Height < height)
				return null;

			DynamicRectTree search_for;
			if (child_a == null)
			{
				// child_a is the requested width at full height. child_b is the leftover strip to
				// the right and is absent when the width fits exactly.
				child_a = new DynamicRectTree(X, Y, width, Height, this);
				if (Width > width)
					child_b = new DynamicRectTree(X + width, Y, Width - width, Height, this);
				if (child_a.Height == height)
				{
					child_a.reserved = true;
					return child_a;
				}
				else
					return child_a.InsertHorizontal(width, height);
			}
			else
			{
				search_for = child_a.InsertHorizontal(width, height);
				if (search_for == null && child_b != null)
					search_for = child_b.InsertHorizontal(width, height);
			}

			return search_for;
		}

		private DynamicRectTree InsertHorizontal(int width, int height)
		{
			if (reserved || Width < width || Height < height)
				return null;

			DynamicRectTree search_for;
			if (child_a == null)
			{
				child_a = new DynamicRectTree(X, Y, Width, height, this);
				if (Height > height)
					child_b = new DynamicRectTree(X, Y + height, Width, Height - height, this);
				if (child_a.Width == width)
				{
					child_a.reserved = true;
					return child_a;
				}
				else
					return child_a.InsertVertical(width, height);
			}
			else
			{
				search_for = child_a.InsertVertical(width, height);
				if (search_for == null && child_b != null)
					search_for = child_b.InsertVertical(width, height);
			}

			return search_for;
		}

		/// <summary>
		/// When this node and its sibling are both empty, the parent drops both children and
		/// becomes a free leaf, and the check repeats one level up.
		/// </summary>
		private void TryMergeWithParent()
		{
			if (parent == null)
				return;
			if (!Empty())
				return;
			if (parent.child_a == this)
			{
				if (parent.child_b == null || parent.child_b.Empty())
					parent.MergeChildren();
			}
			else if (parent.child_a.Empty())
				parent.MergeChildren();
		}

		private void MergeChildren()
		{ child_a = null; child_b = null; TryMergeWithParent(); }

		/// <summary>
		/// A node is empty when it is not reserved and every descendant is empty.
		/// </summary>
		private bool Empty()
		{
			if (reserved)
				return false;
			if (child_a == null)
				return true;
			return child_a.Empty() && (child_b == null || child_b.Empty());
		}
	}
}
