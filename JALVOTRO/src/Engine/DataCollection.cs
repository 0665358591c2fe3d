/*
 * Wraps a fixed array of named load data and finds items by name with a linear scan, returning the
 * first match or null when none matches.
 */
namespace JALVOTRO.Engine
{
	public class DataCollection<T>
		where T : class, ILoadData
	{
		private readonly T[] items;
		public int Count { get { return items.Length; } }
		public T this[int i] { get { return items[i]; } }
		public T this[string name] { get { return Get(name); } }

		public DataCollection(T[] items)
		{
			this.items = items;
		}

		public T Get(string name)
		{
			for (int i = 0; i < items.Length; i++)
			{
				if (items[i].Name == name)
				{
					return items[i];
				}
			}

			return null;
		}
	}
}
