namespace PriraVio.Utility
{
	/// <summary>
	/// Open list of a search: nodes kept sorted from the highest Total_cost to the lowest, so
	/// PopLast hands out the cheapest. Contains finds a held node by hash code, like NodeHash.
	/// </summary>
	public class SortedNodeHash<T> where T : class, INode
	{
		private readonly List<T> items;
		private readonly Dictionary<int, List<T>> buckets;
		/// <summary>
		/// Emptied bucket lists kept for reuse; null when buckets are not pooled.
		/// </summary>
		private readonly Stack<List<T>> pool;

		public int Count => items.Count;

		public SortedNodeHash(int capacity) : this(capacity, capacity, 0)
		{
		}

		/// <param name="pooled_buckets">Bucket lists made up front and reused after Clear; 0 pools none.</param>
		protected SortedNodeHash(int capacity, int hash_capacity, int pooled_buckets)
		{
			items = new List<T>(capacity);
			buckets = new Dictionary<int, List<T>>(hash_capacity);
			if (pooled_buckets > 0)
			{
				pool = new Stack<List<T>>(pooled_buckets);
				for (int i = 0; i < pooled_buckets; i++)
					pool.Push(new List<T>(2));
			}
		}

		/// <summary>
		/// Inserts after every node that costs the same or more, so among equal costs the newest
		/// comes out first.
		/// </summary>
		public void Add(T node)
		{
			int low = 0;
			int high = items.Count;
			while (low < high)
			{
				int mid = (low + high) / 2;
				if (items[mid].Total_cost >= node.Total_cost)
					low = mid + 1;
				else
					high = mid;
			}
			items.Insert(low, node);

			int key = node.GetHashCode();
			if (!buckets.TryGetValue(key, out List<T> bucket))
			{
				bucket = pool != null && pool.Count > 0 ? pool.Pop() : new List<T>(2);
				buckets.Add(key, bucket);
			}
			bucket.Add(node);
		}

		/// <summary>
		/// Takes out the cheapest node, or null when none is left.
		/// </summary>
		public T PopLast()
		{
			if (items.Count == 0)
				return null;
			T node = items[items.Count - 1];
			items.RemoveAt(items.Count - 1);
			if (buckets.TryGetValue(node.GetHashCode(), out List<T> bucket))
				bucket.Remove(node);
			return node;
		}

		/// <summary>
		/// True when a held node covers this one (its Compare says so).
		/// </summary>
		public bool Contains(T node)
		{
			if (!buckets.TryGetValue(node.GetHashCode(), out List<T> bucket))
				return false;
			for (int i = 0; i < bucket.Count; i++)
			{
				if (bucket[i].Compare(node))
					return true;
			}
			return false;
		}

		public void Clear()
		{
			items.Clear();
			if (pool != null)
			{
				foreach (List<T> bucket in buckets.Values)
				{
					bucket.Clear();
					pool.Push(bucket);
				}
			}
			buckets.Clear();
		}
	}
}
