/*
 * A list backed by an array that doubles when full. It offers insertion, removal by shifting,
 * linear search by Equals or by delegate, sorting through routines the caller supplies, and read
 * views, with GrowArrayRead as a read-only wrapper over a GrowArray. Only the first Count slots of
 * items are live, and removal and Clear lower count without clearing slots. Items, ToArrayOrSelf,
 * GetSpan and GetSpanGrow expose the backing array itself, so writes made through them show up in
 * the list, and of its members only AddLocked takes a lock.
 */
namespace PriraVio.Utility
{
    public class GrowArray <T>
    {
        protected T[] items;
        protected int count;

        public int Count
        {
            get
            {
                return count;
            }
            // Sets count with no check; GrowArrayRead uses it to mark how many slots of a wrapped
            // array are live.
            set
            {
                count = value;
            }
        }

        /// <summary>
        /// Index of the last live item, or -1 when the list is empty, so Last on an empty list
        /// reads items[-1] and throws.
        /// </summary>
        public int Last_int
        {
            get
            {
                return count - 1;
            }
        }
        public T Last
        {
            get
            {
                return items[Last_int];
            }
        }

        /// <summary>
        /// The whole backing array, including the slots past Count.
        /// </summary>
        public T[] Items
        {
            get
            {
                return items;
            }
        }

        public T this[int i]
        {
            get
            {
                return items[i];
            }
            set
            {
                items[i] = value;
            }
        }

        public GrowArray(int initial_count = 8)
        {
            // Capacity is at least 1, so the doubling in Add always grows the array.
            items = new T[initial_count < 1 ? 1 : initial_count];
        }
        public GrowArray(params T[] items)
        {
            // The given array becomes the storage and counts as full, so the first Add doubles it;
            // until then, writes also show in the caller's array.
            this.items = items;
            this.count = items.Length;
        }

        /// <summary>
        /// Only the upper bound is checked: ids at or past Count give default_value.
        /// </summary>
        public T TryGet(int id, T default_value)
        {
            if (id >= Count)
            {
                return default_value;
            }
            else
            {
                return items[id];
            }
        }

        public virtual void Add(T item)
        {
            if (count == items.Length)
            {
                // Doubling: a list holding 8 of 8 grows to 16 on the next Add.
                Expand(items.Length * 2);
            }
            items[count] = item;
            count++;
        }

        /// <summary>
        /// Locks on the instance while the other members take no lock, so this only orders
        /// AddLocked callers among themselves and with other code that locks the same object.
        /// </summary>
        public void AddLocked(T item)
        {
            lock (this)
            {
                Add(item);
            }
        }

        public virtual void AddIfNotNull(T item)
        {
            if (item != null)
            {
                Add(item);
            }
        }

        public virtual void AddUnchecked(T item)
        {
            // No capacity check is made; the caller must make room first, for example with
            // EnsureCapacity.
            items[count++] = item;
        }

        /// <summary>
        /// Items from id onward shift right by one, so inserting x at 1 in [a, b, c] gives [a, x,
        /// b, c]; an id at or past count appends.
        /// </summary>
        public virtual void Add(T item, int id)
        {
            if (id >= count)
            {
                Add(item);
                return;
            }
            if (count == items.Length)
            {
                Expand(items.Length * 2);
            }
            for (int i = count - 1; i >= id; i--)
            {
                items[i + 1] = items[i];
            }
            items[id] = item;
            count++;
        }
        public virtual bool AddSingle(T item, Func<T, T, bool> compare)
        {
            // A null item is refused; compare gets the new item first and each existing item
            // second.
            if (item == null) return false;
            for (int i = 0; i < count; i++)
            {
                if (compare.Invoke(item, items[i]))
                {
                    return false;
                }
            }
            Add(item);
            return true;
        }
        /// <summary>
        /// Equals is called on the new item, so the item must not be null.
        /// </summary>
        public virtual bool AddSingle(T item)
        {
            for (int i = 0; i < count; i++)
            {
                if (item.Equals(items[i]))
                {
                    return false;
                }
            }
            Add(item);
            return true;
        }

        public virtual bool AddSingleLast(T item)
        {
            // Only an item equal to the current last is refused: adding a, a, b, a keeps a, b, a.
            if (Count == 0 || !Last.Equals(item))
            {
                Add(item);
                return true;
            }
            return false;
        }

        public virtual void ForceInsert(T item, int pos)
        {
            // Writes a slot without changing count, so pos may lie past the live items but must be
            // below items.Length.
            items[pos] = item;
        }

        public virtual void Add(T[] items, int count)
        {
            if (this.count + count > this.items.Length)
            {
                // Growth takes the larger of doubling and the size needed: with 6 of 8 slots used,
                // adding 20 more grows the array to 26.
                Expand(Math.Max(this.items.Length * 2, this.count + count));
            }
            for (int i = 0; i < count; i++)
            {
                this.items[this.count++] = items[i];
            }
        }

        public virtual void Add(ReadOnlySpan<T> items)
        {
            if (count + items.Length > this.items.Length)
            {
                Expand(Math.Max(this.items.Length * 2, count + items.Length));
            }
            for (int i = 0; i < items.Length; i++)
            {
                this.items[count++] = items[i];
            }
        }

        public virtual void Add(GrowArray<T> items)
        {
            if (count + items.count > this.items.Length)
            {
                Expand(Math.Max(this.items.Length * 2, count + items.count));
            }
            for (int i = 0; i < items.count; i++)
            {
                this.items[count++] = items[i];
            }
        }

        public virtual void Add(GrowArrayRead<T> items)
        {
            if (count + items.Count > this.items.Length)
            {
                Expand(Math.Max(this.items.Length * 2, count + items.Count));
            }
            for (int i = 0; i < items.Count; i++)
            {
                this.items[count++] = items[i];
            }
        }

        /// <summary>
        /// A found item moves to the end, while MoveToTop moves it to index 0; an item that is not
        /// present is left out.
        /// </summary>
        public virtual void MoveToBottom(T item)
        {
            if (Remove(item))
            {
                Add(item);
            }
        }
        public virtual void MoveToTop(T item)
        {
            if (Remove(item))
            {
                Add(item, 0);
            }
        }

        /// <summary>
        /// i is not checked; later items shift left by one, and the old last slot keeps a copy of
        /// its item.
        /// </summary>
        public virtual void RemoveAt(int i)
        {
            count--;
            while (i < count)
            {
                items[i] = items[i + 1];
                i++;
            }
        }

        public virtual bool Remove(T item)
        {
            for (int i = 0; i < count; i++)
            {
                // Only the first item equal to the argument is removed.
                if (items[i].Equals(item))
                {
                    RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        public virtual void Remove(Func<T, bool> compare)
        {
            int id = Find(compare);
            if (id != -1)
            {
                RemoveAt(id);
            }
        }

        /// <summary>
        /// Drops the first steps items by shifting the rest down: MoveLeft(1) on [a, b, c, d]
        /// leaves [b, c, d].
        /// </summary>
        public virtual void MoveLeft(int steps)
        {
            for (int i = 0; i + steps < count; i++)
            {
                items[i] = items[i + steps];
            }
            count -= steps;
        }

        /// <summary>
        /// Only count is reset; the array and the references in it are kept for reuse.
        /// </summary>
        public virtual void Clear()
        {
            this.count = 0;
        }

        /// <summary>
        /// The match is cast to G, which throws InvalidCastException when the stored item is not a
        /// G; null is returned when nothing matches.
        /// </summary>
        public virtual G? Get<G>(T item) where G : class, T
        {
            for (int i = 0; i < count; i++)
            {
                if (item.Equals(items[i]))
                {
                    return (G)items[i];
                }
            }
            return null;
        }

        public virtual G? Get<G>(Func<T, bool> compare) where G : class, T
        {
            for (int i = 0; i < count; i++)
            {
                if (compare.Invoke(items[i]))
                {
                    return (G)items[i];
                }
            }
            return null;
        }

        /// <summary>
        /// The first item that matches, or default when none does.
        /// </summary>
        public virtual T Get(Func<T, bool> compare)
        {
            for (int i = 0; i < count; i++)
            {
                if (compare.Invoke(items[i]))
                {
                    return items[i];
                }
            }
            return default;
        }

        public virtual G? Get<G>(T item, Func<T, T, bool> compare) where G : class, T
        {
            for (int i = 0; i < count; i++)
            {
                if (compare.Invoke(items[i], item))
                {
                    return (G)items[i];
                }
            }
            return null;
        }

        public virtual int Find(T item)
        {
            for (int i = 0; i < count; i++)
            {
                if (item.Equals(items[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        public virtual int Find(Func<T, bool> compare)
        {
            for (int i = 0; i < count; i++)
            {
                if (compare.Invoke(items[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        public virtual int Find(T item, Func<T, T, bool> compare)
        {
            for (int i = 0; i < count; i++)
            {
                if (compare.Invoke(items[i], item))
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Searches the first until slots, bounded by until instead of by count.
        /// </summary>
        public virtual int Find(T item, Func<T, T, bool> compare, int until)
        {
            for (int i = 0; i < until; i++)
            {
                if (compare.Invoke(items[i], item))
                {
                    return i;
                }
            }
            return -1;
        }

        public virtual bool Contains(Func<T, bool> compare)
        {
            for (int i = 0; i < count; i++)
            {
                if (compare.Invoke(items[i]))
                {
                    return true;
                }
            }
            return false;
        }

        public bool Contains(T item)
        {
            for (int i = 0; i < count; i++)
            {
                if (item.Equals(items[i]))
                {
                    return true;
                }
            }
            return false;
        }

        public virtual bool Contains(T item, Func<T, T, bool> compare)
        {
            for (int i = 0; i < count; i++)
            {
                if (compare.Invoke(items[i], item))
                {
                    return true;
                }
            }
            return false;
        }

        public virtual T[] ToArrayOrSelf()
        {
            // When the array is exactly full, the backing array itself is returned and the caller
            // shares storage with the list; otherwise the live items are copied.
            if (count == items.Length)
            {
                return items;
            }
            return ToArray();
        }

        public virtual T[] ToArray()
        {
            T[] result = new T[count];
            for (int i = 0; i < count; i++)
            {
                result[i] = items[i];
            }
            return result;
        }
        /// <summary>
        /// The count parameter hides the field, so this copies count items starting at start,
        /// however many are live.
        /// </summary>
        public virtual T[] ToArray(int start, int count)
        {
            T[] result = new T[count];
            for (int i = 0; i < count; i++)
            {
                result[i] = items[i + start];
            }
            return result;
        }

        public virtual void Sort(Func<T, T, bool> Smaller)
        {
            if (count > 1)
            {
                // QuickSort.Sort gets the inclusive bounds 0 and Count - 1 along with Smaller;
                // lists of 0 or 1 items are left alone.
                QuickSort.Sort(items, 0, Count - 1, Smaller);
            }
        }

        public virtual void Sort(Action<T[], int, int> sort)
        {
            if (count > 1)
            {
                sort.Invoke(items, 0, Count - 1);
            }
        }

        public virtual void EnsureCapacity(int capacity)
        {
            if (items.Length >= capacity)
            {
                return;
            }
            Expand(capacity);
        }

        /// <summary>
        /// A live view that reads through this list, so it sees later adds and a replaced backing
        /// array.
        /// </summary>
        public GrowArrayRead<T> GetReadOnly()
        {
            return new GrowArrayRead<T>(this);
        }

        public ReadOnlySpan<T> GetSpan()
        {
            // The span covers the array held at this moment; after an Expand it still points at
            // the old array and misses later items.
            return items.AsSpan(0, count);
        }

        public GrowArrayRead<T> GetSpanGrow()
        {
            // Wraps the current array and Count in a new GrowArray: existing slots are shared, but
            // this list's later growth or count changes are not seen.
            return new GrowArrayRead<T>(items, Count);
        }

        public void Invoke(Action<T> action)
        {
            for (int i = 0; i < count; i++)
            {
                action.Invoke(items[i]);
            }
        }

        public T ReturnIf(Func<T, bool> condition, T result_default)
        {
            for (int i = 0; i < count; i++)
            {
                if (condition.Invoke(items[i]))
                {
                    return items[i];
                }
            }
            return result_default;
        }

        public T TakeLast()
        {
            // Returns the last item and lowers count by one; the slot keeps its reference.
            return items[count-- - 1];
        }

        public void Invert()
        {
            // Builds a reversed copy sized exactly to count, so capacity shrinks to count and the
            // next Add doubles it, whereas Reverse swaps in place and keeps capacity.
            var nodes = new T[count];
            for (int i = 0; i < this.count; i++)
            {
                nodes[i] = this.items[this.count - i - 1];
            }
            this.items = nodes;
        }

        public int CountItems(Func<T, bool> compare)
        {
            int count = 0;
            for (int i = 0; i < Count; i++)
            {
                if (compare.Invoke(items[i]))
                {
                    count++;
                }
            }
            return count;
        }

        public void Reverse()
        {
            for (int i = 0; i < count / 2; i++)
            {
                int other = count - i - 1;
                T item = items[other];
                items[other] = items[i];
                items[i] = item;
            }
        }

        protected virtual void Expand(int new_size)
        {
            // A size of zero or below becomes 2; the whole old array is copied, so new_size must
            // be at least items.Length or CopyTo throws.
            if (new_size <= 0) new_size = 2;
            T[] nodes = new T[new_size];
            items.CopyTo(nodes, 0);
            items = nodes;
        }
    }

    /// <summary>
    /// A read-only facade over a GrowArray: it offers indexing, Count, iteration and search, but no
    /// writes.
    /// </summary>
    public class GrowArrayRead <T>
    {
        private GrowArray<T> array;
        public T this[int i]
        {
            get
            {
                return array[i];
            }
        }

        public int Count
        {
            get
            {
                return array.Count;
            }
        }

        public GrowArrayRead(GrowArray<T> array)
        {
            this.array = array;
        }

        public GrowArrayRead(T[] array, int count)
        {
            // The array is used as it is, and Count is then set so only the first count slots are
            // read.
            this.array = new GrowArray<T>(array);
            this.array.Count = count;
        }

        /// <summary>
        /// True when both views read the same backing array object, compared by reference and not
        /// by contents.
        /// </summary>
        public bool Same(GrowArrayRead<T> other)
        {
            return this.array.Items == other.array.Items;
        }

        public void Invoke(Action<T> action)
        {
            for (int i = 0; i < Count; i++)
            {
                action.Invoke(array[i]);
            }
        }

        public virtual bool Contains(Func<T, bool> compare)
        {
            for (int i = 0; i < Count; i++)
            {
                if (compare.Invoke(array[i]))
                {
                    return true;
                }
            }
            return false;
        }

        public virtual bool Contains(T item, Func<T, T, bool> compare)
        {
            for (int i = 0; i < Count; i++)
            {
                if (compare.Invoke(array[i], item))
                {
                    return true;
                }
            }
            return false;
        }

        public int CountItems(Func<T, bool> compare)
        {
            return array.CountItems(compare);
        }
    }
}
