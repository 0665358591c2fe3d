namespace PriraVio.Utility
{
	/// <summary>
	/// An item with its weight; a list of them is walked by cumulative factor to pick one.
	/// </summary>
	public struct ItemFactor<T>
	{
		public T Item;
		public float factor;

		public ItemFactor(T item, float factor)
		{
			Item = item;
			this.factor = factor;
		}
	}
}
