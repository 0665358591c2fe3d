/*
 * Holds a non-negative counter that is changed under a lock on the instance. GetLoopRange hands
 * out consecutive slices of [0, total) so several threads can split one loop.
 */
using System;
using System.Threading;

namespace PriraVio.Threading
{
	/// <summary>
	/// Lock more performant than Lock(var) { var += N }, since we don't need to keep two threads running.
	/// </summary>
	public class LockInt
	{
		private int value;
		public int total;
		public int threads_count;
		public int Value => value;
		public int Increment(int amount)
		{
			lock (this)
			{
				int temp = value;
				value += amount;
				value = (value > 0 ? value : 0);
				return temp;
			}
		}
		public LoopRange GetLoopRange()
		{
			LoopRange range = new LoopRange();
			if (value >= total)
				range.start = range.end = total;

			else
			{
				int temp;
				// With total 100 and threads_count 4, each call claims 25: value 0 gives the range
				// 0 to 25 and leaves value at 25. threads_count must not be zero.
				int length = Math.Max(total / threads_count, 1);
				lock (this)
				{
					temp = value;
					value += length;
					length = value;
				}

				range.start = temp;
				range.end = Math.Min(length, total);
			}

			return range;
		}
		public int Change(int value)
		{
			value = (value > 0 ? value : 0);
			lock (this)
			{
				int temp = this.value;
				this.value = value;
				return temp;
			}
		}
		public void FastChange(int value)
		{
			value = (value > 0 ? value : 0);
			lock (this)
				this.value = value;
		}
	}
}
