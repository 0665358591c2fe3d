/*
 * A two-component vector of decimals with arithmetic operators, distance helpers and a cubic
 * Bezier evaluator, built on a decimal square root computed by Newton iteration. Operators between
 * two vectors work component by component. ToCoordinates reads Y as latitude and X as longitude,
 * both in degrees.
 */
using System;

namespace PriraVio.Utility
{
	public struct DVector
	{
		public decimal X;
		public decimal Y;

		public DVector(decimal x, decimal y)
		{
			X = x;
			Y = y;
		}

		public DVector(decimal value)
		{
			X = value;
			Y = value;
		}


		public decimal Length()
		{ return Sqrt(X * X + Y * Y); }


		public static decimal Dot(DVector a, DVector b)
		{ return a.X * b.X + a.Y * b.Y; }

		/// <summary>
		/// A zero vector has zero length, so dividing by it throws DivideByZeroException.
		/// </summary>
		public void Normalize()
		{
			decimal scale = 1 / Sqrt(X * X + Y * Y);
			X *= scale;
			Y *= scale;
		}

		public static DVector Normalize(DVector value)
		{
			value.Normalize();
			return value;
		}

		public static decimal Distance(DVector a, DVector b)
		{
			decimal x = a.X - b.X;
			decimal y = a.Y - b.Y;
			return Sqrt(x * x + y * y);
		}

		/// <summary>
		/// Manhattan distance: (0,0) to (3,-4) gives 7, where Distance gives 5.
		/// </summary>
		public static decimal DistanceSimple(DVector a, DVector b)
		{
			decimal x = a.X - b.X;
			decimal y = a.Y - b.Y;
			return Math.Abs(x) + Math.Abs(y);
		}

		/// <summary>
		/// Newton's method, recursing until the next guess equals the current one; for 16 the
		/// guesses run 8, 5, 4.1 and on toward 4. Zero returns at once, so it is never used as a
		/// divisor.
		/// </summary>
		public static decimal Sqrt(decimal x, decimal? guess = null)
		{
			if (x == 0)
				return 0;
			guess = guess ?? x/2;
			var ans = x / guess.Value;
			var next_guess = (guess.Value + ans) / 2;
			if (next_guess == guess.Value)
				return next_guess;
			else
				return Sqrt(x, next_guess);
		}


		public static bool Inside(DVector tl, DVector br, DVector item)
		{ return item.X > tl.X && item.X < br.X && item.Y < tl.Y && item.Y > br.Y; }

		public override string ToString()
		{ return X.ToString() + "  " + Y.ToString(); }

		/// <summary>
		/// Cubic Bezier with Bernstein weights: a and d are the end points and b and c the control
		/// points. Step 0 returns a and step 1 returns d.
		/// </summary>
		public static DVector GetBezier(decimal step, DVector a, DVector b, DVector c, DVector d)
		{
			DVector retval = Pow(1 - step, 3) * a + 3 * Pow(1 - step, 2) * step * b + 3 * (1 - step) * Pow(step, 2) * c + Pow(step, 3) * d;
			return retval;
		}

		/// <summary>
		/// Multiplies value once per whole unit of exponent, so only non-negative integer exponents
		/// are meaningful; an exponent of 0 or below returns 1.
		/// </summary>
		private static decimal Pow(decimal value, decimal exponent)
		{
			decimal result = 1;
			for (int i = 1; i <= exponent; i++)
				result *= value;
			return result;
		}

		public Coordinates ToCoordinates()
		{
			return new Coordinates((double)Y, (double)X);
		}

		public static DVector operator -(DVector a)
		{
			return new DVector(-a.X, -a.Y);
		}

		public static DVector operator +(DVector a, DVector b)
		{
			return new DVector(a.X + b.X, a.Y + b.Y);
		}

		public static DVector operator -(DVector a, DVector b)
		{
			return new DVector(a.X - b.X, a.Y - b.Y);
		}

		public static DVector operator *(DVector a, decimal b)
		{
			return new DVector(a.X * b, a.Y * b);
		}

		public static DVector operator *(decimal a, DVector b)
		{
			return new DVector(b.X * a, b.Y * a);
		}

		public static DVector operator *(DVector a, DVector b)
		{
			return new DVector(a.X * b.X, a.Y * b.Y);
		}

		public static DVector operator /(DVector a, decimal b)
		{
			return new DVector(a.X / b, a.Y / b);
		}

		public static DVector operator /(DVector a, DVector b)
		{
			return new DVector(a.X / b.X, a.Y / b.Y);
		}

		public static DVector operator %(DVector a, decimal b)
		{
			return new DVector(a.X % b, a.Y % b);
		}

		public static DVector operator %(DVector a, DVector b)
		{
			return new DVector(a.X % b.X, a.Y % b.Y);
		}


		public static bool operator ==(DVector a, DVector b)
		{
			return a.X == b.X && a.Y == b.Y;
		}

		public static bool operator !=(DVector a, DVector b)
		{
			return a.X != b.X || a.Y != b.Y;
		}


		public static DVector Zero { get { return new DVector(); } }
		public static DVector One { get { return new DVector(1, 1); } }
		public static DVector UnitX { get { return new DVector(1, 0); } }
		public static DVector UnitY { get { return new DVector(0, 1); } }


		/// <summary>
		/// Multiplication binds tighter than XOR, so X's hash is scaled by 397 before it is
		/// combined with Y's.
		/// </summary>
		public override int GetHashCode()
		{ return X.GetHashCode() * 397 ^ Y.GetHashCode(); }
	}
}
