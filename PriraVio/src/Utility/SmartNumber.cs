namespace PriraVio.Utility
{
	/// <summary>
	/// A number of EquationParser: whole numbers stay long until a decimal operand, a cast to
	/// decimal or a division that doesn't come out whole makes them decimal.
	/// </summary>
	public struct SmartNumber
	{
		public bool is_decimal;
		public long long_value;
		public decimal decimal_value;
		/// <summary>
		/// Set on an operand read after '/', see EquationParser.GetNext.
		/// </summary>
		public bool div;

		public static SmartNumber Get() => new SmartNumber();

		public static SmartNumber Get(long value) => new SmartNumber { long_value = value };

		public static SmartNumber Get(decimal value) => new SmartNumber { is_decimal = true, decimal_value = value };

		/// <summary>
		/// Takes what the parser reads: a boxed long, a boxed decimal, or null for nothing.
		/// </summary>
		public static SmartNumber Get(object value) => value switch
		{
			long l => Get(l),
			decimal d => Get(d),
			_ => Get(),
		};

		public decimal GetDecimal() => is_decimal ? decimal_value : long_value;

		public void ConvertToDecimal()
		{
			decimal_value = GetDecimal();
			is_decimal = true;
		}

		public void ConvertToLong()
		{
			long_value = (long)GetDecimal();
			is_decimal = false;
		}

		public void Add(SmartNumber other)
		{
			if (is_decimal || other.is_decimal)
				Set(GetDecimal() + other.GetDecimal());
			else
				long_value += other.long_value;
		}

		public void Multiply(long value) => Multiply(Get(value));

		public void Multiply(SmartNumber other)
		{
			if (is_decimal || other.is_decimal)
				Set(GetDecimal() * other.GetDecimal());
			else
				long_value *= other.long_value;
		}

		public void Divide(SmartNumber other)
		{
			if (!is_decimal && !other.is_decimal && long_value % other.long_value == 0)
				long_value /= other.long_value;
			else
				Set(GetDecimal() / other.GetDecimal());
		}

		public void Modulus(SmartNumber other)
		{
			if (is_decimal || other.is_decimal)
				Set(GetDecimal() % other.GetDecimal());
			else
				long_value %= other.long_value;
		}

		private void Set(decimal value)
		{
			decimal_value = value;
			is_decimal = true;
		}
	}
}
