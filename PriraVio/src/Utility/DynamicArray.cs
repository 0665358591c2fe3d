/*
 * Extends GrowArray with a ref indexer, bulk inserts, locked add and remove, and a Populate mode.
 * Populate fills unused slots with new T instances so that GetNext can hand out reusable objects.
 * Growth goes through the Expand override, which fills the newly added slots when Populate is on.
 */
using System;
using System.Collections.Generic;

namespace PriraVio.Utility
{
	public class DynamicArray<T> : GrowArray<T> where T : new()
	{
		private bool populate;

		public bool Populate
		{
			get { return populate; }
			set
			{
				populate = true;
				for (int i = count; i < items.Length; i++)
				{
					if (items[i] == null)
						items[i] = new T();
				}
			}
		}

		/// <summary>
		/// Returns a reference into the backing array, so callers can change the stored element in
		/// place. The index is checked only against the array length, not against count.
		/// </summary>
		public new ref T this[int i] { get { return ref items[i]; } }


		public DynamicArray(int initial_count = 8)
			: base(initial_count)
		{ }

		public DynamicArray(T[] array) : base(array) { }

		public DynamicArray(DynamicArray<T> array, int buffer = 8)
			: base(8)
		{
			items = new T[array.items.Length + buffer];
			array.items.CopyTo(items, 0);
			count = array.count;
		}

		public void Insert(T[] add_items, int offset)
		{
			// Grows to twice the end index when the block would reach the end. Count only rises,
			// so overwriting earlier items leaves it unchanged.
			if(offset + add_items.Length >= items.Length)
				Expand((offset + add_items.Length) * 2);
			
			add_items.CopyTo(items, offset);
			count = (offset + add_items.Length > count) ? offset + add_items.Length : count;
		}

		/// <summary>
		/// There is no capacity check, so the caller must ensure four free slots past count.
		/// </summary>
		public void InsertFastFour(T[] add_items)
		{
			items[count] = add_items[0];
			items[count+1] = add_items[1];
			items[count+2] = add_items[2];
			items[count+3] = add_items[3];
			count += 4;
		}

		public void AppendEnd(T[] append_items, int amount)
		{
			if(count + amount >= items.Length)
				Expand((count + amount) * 2);
			for (int i = 0; i < amount; i++)
				items[count + i] = append_items[i];
			count += amount;
		}

		public int AddSafe(T item)
		{
			lock (this)
			{
				Add(item);
				return count - 1;
			}
		}

		public void Add(T item, Func<T, T, bool> compare)
		{
			if (!Contains(item, compare))
				AddSafe(item);
		}

		public void RemoveSafeAt(int i)
		{
			lock (this)
			{
				// Shifts each later item down by one; the old last slot keeps its reference.
				count--;
				for (; i < count; i++)
					items[i] = items[i + 1];
			}
		}

		public void Remove(T item, Func<T, T, bool> compare)
		{
			for (int i = 0; i < count; i++)
			{
				if (compare(item, items[i]))
				{
					RemoveSafeAt(i);
					break;
				}
			}
		}

		public T GetLast()
		{
			return items[count - 1];
		}

		public T GetNext()
		{
			// Hands out the slot at count and advances count, so with Populate on it returns an
			// already allocated object for reuse.
			if (items.Length == count)
				Expand(items.Length * 2);
			return items[count++];
		}

		public bool ContainsFromBack(T item, Func<T, T, bool> compare)
		{
			for (int i = count-1; i >= 0; i--)
			{
				if (compare(items[i], item))
					return true;
			}
			return false;
		}

		public void CopyTo(DynamicArray<T> array)
		{
			array.EnsureCapacity(items.Length);
			items.CopyTo(array.items, 0);
			array.Count = count;
		}

		/// <summary>
		/// Copies the half-open range start to end into the front of the target and sets its count
		/// to end - start.
		/// </summary>
		public void CopyTo(DynamicArray<T> array, int start, int end)
		{
			array.EnsureCapacity(end-start);
			Array.Copy(items, start, array.items, 0, end-start);
			array.Count = end-start;
		}

		protected override void Expand(int new_size)
		{
			int start = items.Length;
			base.Expand(new_size);

			if (populate)
			{
				for (; start < items.Length; start++)
					items[start] = new T();
			}
		}
	}
}
