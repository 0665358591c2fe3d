namespace PriraVio.Utility
{
	/// <summary>
	/// Sorts items[left..right], both bounds inclusive, by the caller's "a is smaller than b".
	/// </summary>
	public static class QuickSort
	{
		public static void Sort<T>(T[] items, int left, int right, Func<T, T, bool> smaller)
		{
			while (left < right)
			{
				T pivot = items[left + (right - left) / 2];
				int i = left, j = right;
				while (i <= j)
				{
					while (smaller(items[i], pivot)) i++;
					while (smaller(pivot, items[j])) j--;
					if (i <= j)
					{
						(items[i], items[j]) = (items[j], items[i]);
						i++;
						j--;
					}
				}
				// Recurses into the smaller part and loops on the larger one to bound the depth.
				if (j - left < right - i)
				{
					Sort(items, left, j, smaller);
					left = i;
				}
				else
				{
					Sort(items, i, right, smaller);
					right = j;
				}
			}
		}
	}

	/// <summary>
	/// Stable sort of items[start..end), end exclusive, by the caller's "a is smaller than b";
	/// quick on the nearly sorted lists it is kept for.
	/// </summary>
	public static class InsertionSort
	{
		public static void Sort<T>(T[] items, int start, int end, Func<T, T, bool> smaller)
		{
			for (int i = start + 1; i < end; i++)
			{
				T item = items[i];
				int j = i - 1;
				while (j >= start && smaller(item, items[j]))
				{
					items[j + 1] = items[j];
					j--;
				}
				items[j + 1] = item;
			}
		}
	}
}
