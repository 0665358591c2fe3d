/*
 * Keeps a set of non-negative integer ids as one bit each, id n in bit n % 8 of byte n / 8.
 * Register and Unregister ignore ids past the end, and Contains reports them as absent. Expand
 * grows the store and keeps every bit already set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PriraVio.Utility
{
	public class ByteBoolList
	{
		private byte[] bytes;

		public int Capacity { get { return bytes.Length * 8; } }


		/// <summary>
		/// Capacity is rounded up to whole bytes with a minimum of 8, so 20 gives 3 bytes and 24
		/// bits.
		/// </summary>
		public ByteBoolList(int capacity = 8) 
		{
			if (capacity < 8)
				capacity = 8;
			bytes = new byte[(capacity+7)/8];
		}

		public void Register(int id)
		{
			int index = id / 8;
			if (index < 0 || index >= bytes.Length)
				return;
			bytes[index] |= (byte)(1 << (id % 8));
		}

		public void Unregister(int id)
		{
			int index = id / 8;
			if (index < 0 || index >= bytes.Length)
				return;
			bytes[index] &= (byte)~(1 << (id % 8));
		}

		public bool Contains(int id)
		{
			int index = id / 8;
			if (index < 0 || index >= bytes.Length)
				return false;
			return (bytes[index] & (byte)(1 << (id % 8))) > 0;
		}

		public void Fill()
		{
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] = 0xFF;
		}

		public void Clear()
		{
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] = 0x00;
		}

		public void Expand(int capacity)
		{
			if (capacity < Capacity)
				return;
			byte[] array = new byte[(capacity + 7) / 8];
			bytes.CopyTo(array, 0);
			bytes = array;
		}
	}
}
