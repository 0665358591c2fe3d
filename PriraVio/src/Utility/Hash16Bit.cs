namespace PriraVio.Utility
{
	/// <summary>
	/// The shared 16-bit table that CHash16Bit walks: each entry is the index of the next one, and
	/// the entries form one cycle through all 65536 indices, the same on every run.
	/// </summary>
	public static class Hash16Bit
	{
		public static readonly int[] Hash = Create(1 << 16, 16);

		private static int[] Create(int length, int seed)
		{
			int[] order = new int[length];
			for (int i = 0; i < length; i++)
				order[i] = i;
			// Sattolo's shuffle gives one cycle; linking each index to its successor in it makes
			// the walk visit every entry before repeating.
			Random random = new Random(seed);
			for (int i = length - 1; i > 0; i--)
			{
				int j = random.Next(i);
				(order[i], order[j]) = (order[j], order[i]);
			}
			int[] hash = new int[length];
			for (int i = 0; i < length; i++)
				hash[order[i]] = order[(i + 1) % length];
			return hash;
		}
	}
}
