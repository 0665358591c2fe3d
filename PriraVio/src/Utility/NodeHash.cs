namespace PriraVio.Utility
{
	/// <summary>
	/// Closed list of a search: nodes in the order they were added, found by hash code. A node is
	/// already held when a stored node with the same hash says Compare(node), i.e. it covers it.
	/// </summary>
	public class NodeHash<T> where T : class, INode
	{
		private readonly List<T> items;
		private readonly Dictionary<int, List<T>> buckets;

		public int Count => items.Count;

		/// <summary>
		/// The node at the position it was added in, which is what a node's parent index points to.
		/// </summary>
		public T this[int index] => items[index];

		public NodeHash(int capacity)
		{
			items = new List<T>(capacity);
			buckets = new Dictionary<int, List<T>>(capacity);
		}

		/// <summary>
		/// Adds the node unless a stored node covers it; returns whether it was added.
		/// </summary>
		public bool Add(T node)
		{
			int key = node.GetHashCode();
			if (!buckets.TryGetValue(key, out List<T> bucket))
			{
				bucket = new List<T>(2);
				buckets.Add(key, bucket);
			}
			else if (Covers(bucket, node))
			{
				return false;
			}
			bucket.Add(node);
			items.Add(node);
			return true;
		}

		public bool Contains(T node)
		{
			return buckets.TryGetValue(node.GetHashCode(), out List<T> bucket) && Covers(bucket, node);
		}

		public void Clear()
		{
			items.Clear();
			buckets.Clear();
		}

		private static bool Covers(List<T> bucket, T node)
		{
			for (int i = 0; i < bucket.Count; i++)
			{
				if (bucket[i].Compare(node))
				{
					return true;
				}
			}
			return false;
		}
	}
}
