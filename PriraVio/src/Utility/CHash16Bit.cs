/*
 * Produces a repeatable pseudo-random sequence by walking a table of ints. Each call moves the
 * position to the value stored there, then returns the value at the new position divided by the
 * table length. The seed is the starting position, and GetThreadCopy starts a second walker over
 * the same table from the current point.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace PriraVio.Utility
{
	public class CHash16Bit
	{
		public int Seed { get { return pos; } }

		private int[] hash;
		private int pos;

		private float Get_float { get { return (float)hash[pos] / (float)hash.Length; } }

		private int Get_int { get { return hash[pos]; } }

		public CHash16Bit(int seed = 0)
		{
			hash = Hash16Bit.Hash;
			SetSeed(seed);
		}

		public CHash16Bit(int[] hash, int seed = 0)
		{
			this.hash = hash;
			SetSeed(seed);
		}

		public CHash16Bit GetThreadCopy()
		{
			return new CHash16Bit(hash, pos);
		}

		public static float GetFloat(int seed)
		{
			return (float)Hash16Bit.Hash[seed] / (float)Hash16Bit.Hash.Length;
		}

		public static float GetFloatMinus(int seed)
		{
			return (float)Hash16Bit.Hash[seed] / (float)Hash16Bit.Hash.Length * 2.0f - 1.0f;
		}

		/// <summary>
		/// Every table value must itself be a valid index, since it becomes the next position.
		/// Seeds are brought into range by sign and modulo, e.g. -7 on a table of 5 becomes 2.
		/// </summary>
		public void SetSeed(int seed)
		{
			if (seed < 0)
				seed = -seed;
			seed %= hash.Length;
			pos = seed;
		}

		public float NextFloat()
		{
			pos = hash[pos];
			return Get_float;
		}

		public float NextFloat(float max)
		{
			pos = hash[pos];
			return Get_float * max;
		}

		public float NextFloat(float min, float max)
		{
			pos = hash[pos];
			return (max-min)*Get_float + min;
		}

		public int NextInt()
		{
			pos = hash[pos];
			return Get_int;
		}

		/// <summary>
		/// Rounds to nearest: with table length 4 and value 3 the fraction is 0.75, so max 2 gives
		/// (int)(1.5 + 0.5) = 2.
		/// </summary>
		public int NextInt(int max)
		{
			pos = hash[pos];
			return (int)(Get_float * max + 0.5f);
		}

		public int NextInt(int min, int max)
		{
			pos = hash[pos];
			return (int)System.Math.Floor((max - min) * Get_float + min + 0.5f);
		}
	}
}
