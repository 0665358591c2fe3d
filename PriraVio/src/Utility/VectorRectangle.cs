/*
 * Axis-aligned rectangle stored as corner coordinates; the size-based constructors center it on
 * the origin, with x1/y1 as the minimum edges and x2/y2 as the maximum. Methods that change it act
 * on this struct value in place and return a copy. In a chain such as r.Offset(1, 0).Scale(2),
 * only the Offset reaches r.
 */
namespace PriraVio.Utility
{
	public struct VectorRectangle
	{
		public float x1, y1, x2, y2;

		public float Width => x2 - x1;
		public float Height => y2 - y1;
		public VectorRectangle(float x1, float y1, float x2, float y2)
		{
			this.x1 = x1;
			this.y1 = y1;
			this.x2 = x2;
			this.y2 = y2;
		}
		public VectorRectangle(float width, float height)
		{
			x1 = -width * 0.5f;
			y1 = -height * 0.5f;
			x2 = width * 0.5f;
			y2 = height * 0.5f;
		}
		public VectorRectangle(float size)
		{
			x1 = -size * 0.5f;
			y1 = -size * 0.5f;
			x2 = size * 0.5f;
			y2 = size * 0.5f;
		}

		public VectorRectangle ClampAndRound()
		{
			// Rounds to one decimal: 1.26 becomes 1.3. The int cast truncates toward zero, so
			// -1.26 becomes -1.2.
			x1 = ((int)(x1 * 10.0f + 0.5f)) / 10.0f;
			x2 = ((int)(x2 * 10.0f + 0.5f)) / 10.0f;
			y1 = ((int)(y1 * 10.0f + 0.5f)) / 10.0f;
			y2 = ((int)(y2 * 10.0f + 0.5f)) / 10.0f;
			return this;
		}
		public static VectorRectangle SameValue(float value) => new VectorRectangle(value, value, value, value);
		public VectorRectangle Copy() => new VectorRectangle(x1, y1, x2, y2);
		public VectorRectangle Offset(float x, float y)
		{
			x1 += x; x2 += x;
			y1 += y; y2 += y;
			return this;
		}
		public VectorRectangle Scale(float amount) => Scale(amount, amount);
		public VectorRectangle Scale(float x, float y)
		{
			// Scales about the center: x1 0 and x2 4 scaled by 2 give c 2, then x1 -2 and x2 6.
			float c = (x2 - x1) * 0.5f + x1;
			x1 = (x1 - c) * x + c;
			x2 = (x2 - c) * x + c;

			c = (y2 - y1) * 0.5f + y1;
			y1 = (y1 - c) * y + c;
			y2 = (y2 - c) * y + c;
			return this;
		}
		public VectorRectangle Expand(float amount) => Expand(amount, amount);
		public VectorRectangle Expand(float x, float y)
		{
			// The amount is split between both sides, so Expand(2) widens the rectangle by 2 in
			// total.
			x1 -= x * 0.5f;
			x2 += x * 0.5f;

			y1 -= y * 0.5f;
			y2 += y * 0.5f;
			return this;
		}
		/// <summary>
		/// The comparisons are strict, so a point on an edge, or rectangles that only touch, do not
		/// count.
		/// </summary>
		public bool Intersects(float x, float y) => (x > x1 && x < x2) && (y > y1 && y < y2);
		public bool Intersects(VectorRectangle r) => (x1 < r.x2 && x2 > r.x1 && y1 < r.y2 && y2 > r.y1);
		/// <summary>
		/// True when r lies within this rectangle, edges included.
		/// </summary>
		public bool Inside(VectorRectangle r) => (x1 <= r.x1 && x2 >= r.x2) && (y1 <= r.y1 && y2 >= r.y2);
		public void ClampToInt()
		{
			x1 = (int)x1;
			x2 = (int)x2;

			y1 = (int)y1;
			y2 = (int)y2;
		}

		public static VectorRectangle Empty => new VectorRectangle(0);
		public override string ToString() => $"x1:{x1} y1:{y1} x2:{x2} y2:{y2} Width:{Width} Height:{Height}";
		public static VectorRectangle operator *(VectorRectangle a, float b) => new VectorRectangle(a.x1 * b, a.y1 * b, a.x2 * b, a.y2 * b);
		public static VectorRectangle operator /(VectorRectangle a, float b) => new VectorRectangle(a.x1 / b, a.y1 / b, a.x2 / b, a.y2 / b);
		public static VectorRectangle operator +(VectorRectangle a, VectorRectangle b) => new VectorRectangle(a.x1 + b.x1, a.y1 + b.y1, a.x2 + b.x2, a.y2 + b.y2);
		public static VectorRectangle operator -(VectorRectangle a, VectorRectangle b) => new VectorRectangle(a.x1 - b.x1, a.y1 - b.y1, a.x2 - b.x2, a.y2 - b.y2);
	}
}
