/*
 * Keeps a chain of ring buffers. Each written value goes into the first interval, and whenever an
 * interval wraps, func_sum over its whole array is written into the next one. With intervals 4 and
 * 3, every fourth write adds one summary to the second interval, and every twelfth write wraps it.
 */
using System;

namespace PriraVio.Utility
{
	public class ValueHistory<T>
	{
		public class Interval
		{
			public T[] values;
			public int last;

			public Interval(int length)
			{
				values = new T[length];
				last = 0;
			}
			public Interval(T[] values, int last)
			{
				this.values = values;
				this.last = last;
			}

			public bool Write(T value)
			{
				values[last++] = value;

				if (last == values.Length)
				{
					last = 0;
					return true;
				}
				return false;
			}
			/// <summary>
			/// Index 0 is the oldest value, since last points at the slot that is written next.
			/// </summary>
			public T GetStep(int id) => values[(last + id) % values.Length];
			public T LastValue()
			{
				if (last == 0)
					return values[^1];

				return values[last - 1];
			}
		}

		public Interval[] intervals;
		public Func<T[], T> func_sum;

		public ValueHistory(Func<T[], T> func_sum, params int[] intervals)
		{
			this.intervals = new Interval[intervals.Length];
			this.func_sum = func_sum;

			for (int i = 0; i < intervals.Length; i++)
				this.intervals[i] = new Interval(intervals[i]);
		}
		public ValueHistory(Func<T[], T> func_sum, params Interval[] intervals)
		{
			this.intervals = intervals;
			this.func_sum = func_sum;
		}

		public void Write(T value)
		{
			for (int i = 0; i < intervals.Length; i++)
			{
				if (!intervals[i].Write(value))
					break;
				value = func_sum.Invoke(intervals[i].values);
			}
		}
		/// <summary>
		/// Copies the interval in order from oldest to newest.
		/// </summary>
		public T[] GetInterval(int id)
		{
			T[] v = new T[intervals[id].values.Length];

			int j = 0;
			for (int i = intervals[id].last; i < intervals[id].values.Length; i++)
				v[j++] = intervals[id].values[i];

			for (int i = 0; i < intervals[id].last; i++)
				v[j++] = intervals[id].values[i];

			return v;
		}
	}
}
