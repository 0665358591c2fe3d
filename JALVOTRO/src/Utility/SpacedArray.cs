using System;

namespace JALVOTRO.Utility
{
    /// <summary>
    /// Array whose items keep their index for life: removing leaves an empty slot and Add fills the
    /// lowest empty slot, so an index can serve as an item's ID. Capacity is the slot count, Count
    /// the number of filled slots.
    /// </summary>
    public class SpacedArray<T> where T : class
    {
        private T[] items;
        private int count;

        public int Count => count;
        public int Capacity => items.Length;
        /// <summary>
        /// Null for an empty slot.
        /// </summary>
        public T this[int i] => items[i];

        public SpacedArray(int capacity = 8)
        {
            items = new T[Math.Max(capacity, 1)];
        }

        /// <summary>
        /// Reads the capacity that was saved, so items can be put back at their saved IDs.
        /// </summary>
        public SpacedArray(PriraVio.IO.ReadingStream stream) : this((int)stream)
        {
        }

        /// <summary>
        /// Puts the item in the lowest empty slot, doubling the capacity when none is left, and
        /// returns its index.
        /// </summary>
        public int Add(T item)
        {
            int id = count < items.Length ? Array.IndexOf(items, null) : items.Length;
            Add(item, id);
            return id;
        }

        /// <summary>
        /// Puts the item at the given index, growing the array to reach it; an item already there
        /// is replaced.
        /// </summary>
        public void Add(T item, int id)
        {
            if (id >= items.Length)
                EnsureCapacity(Math.Max(id + 1, items.Length * 2));
            if (items[id] == null)
                count++;
            items[id] = item;
        }

        public void RemoveAt(int id)
        {
            if (items[id] == null)
                return;
            items[id] = null;
            count--;
        }

        public void EnsureCapacity(int capacity)
        {
            if (capacity > items.Length)
                Array.Resize(ref items, capacity);
        }

        /// <summary>
        /// Runs the action on each item in index order and stops after the Count-th, so the action
        /// must not add or remove items.
        /// </summary>
        public void Invoke(Action<T> action)
        {
            for (int i = 0, found = 0; i < items.Length && found < count; i++)
            {
                if (items[i] != null)
                {
                    found++;
                    action(items[i]);
                }
            }
        }

        /// <summary>
        /// Runs the action on each item in every slot, so the action may remove items.
        /// </summary>
        public void InvokeIgnoreCount(Action<T> action)
        {
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] != null)
                    action(items[i]);
            }
        }
    }
}
