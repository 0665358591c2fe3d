namespace PriraVio.Utility
{
	/// <summary>
	/// SortedNodeHash for pooled search data that is cleared and reused between searches: its
	/// bucket lists are made up front and kept across Clear, so a search allocates none.
	/// </summary>
	public class MemorySortedNodeHash<T> : SortedNodeHash<T> where T : class, INode
	{
		/// <param name="capacity">Room for nodes in the sorted list.</param>
		/// <param name="hash_capacity">Room for hash codes.</param>
		/// <param name="pooled_buckets">Bucket lists made up front for reuse.</param>
		public MemorySortedNodeHash(int capacity, int hash_capacity, int pooled_buckets) : base(capacity, hash_capacity, pooled_buckets)
		{
		}
	}
}
