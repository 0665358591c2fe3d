/*
 * Formats numbers as display text: percentages with a sign or clamping, integers with commas every
 * three digits, floats and doubles rounded to set decimals, and byte sizes scaled to KB, MB or GB.
 */
using System.Text;

namespace JALVOTRO.Utility;

/// <summary>
/// Converts common values to string
/// </summary>
internal static class StrConversions
{
	public static string PercentChange( float value )
	{
		if( value < 0 )
		{
			// Multiplying by 10000 and adding or subtracting 0.5 rounds away from zero to two
			// decimals: -0.05 gives -5%, and 0.12345 gives +12.35%.
			return ( (int)( value * 10000 - 0.5f ) / 100f ).ToString() + "%";
		}
		
		return '+' + ( (int)( value * 10000 + 0.5f ) / 100f ).ToString() + '%';
	}
	
	public static string Percent( float value )
	{
		return ( (int)( value * 100 + 0.5f ) ).ToString() + '%';
	}

	public static string PercentClamped( float value )
	{
		if( value >= 1 )
		{
			return "100%";
		}

		if( value <= 0 )
		{
			return "0%";
		}

		return Percent( value );
	}
	
	public static string CleanNumberWithPlus( float number )
	{
		if( number > 0 )
		{
			return '+' + CleanNumber( number );
		}

		return CleanNumber( number );
	}
	
	public static string CleanNumberWithPlus( int number )
	{
		if( number > 0 )
		{
			return '+' + CleanNumber( number );
		}

		return CleanNumber( number );
	}
	
	public static string CleanNumber( int number )
	{
		bool negative = number < 0;
		if( negative )
		{
			number = -number;
		}

		StringBuilder buffer = new StringBuilder( number.ToString() );
		// Commas go in from the right: 1234567 gets one at index 4, then one at index 1, giving
		// 1,234,567. The sign is stripped first so it isn't counted as a digit.
		for( int i = buffer.Length - 3; i > 0; i -= 3 )
		{
			buffer.Insert( i, ',' );
		}

		if( negative )
		{
			buffer.Insert( 0, '-' );
		}

		return buffer.ToString();
	}
	
	public static string CleanNumber( float number )
	{
		bool negative = number < 0;
		if( negative )
		{
			number = -number;
		}

		// Rounds to one decimal, so 2.46 becomes 2.5; the digit is then taken from the fraction
		// with another +0.5 so float error can't turn 5 into 4.
		number = (int)( number * 10 + 0.5f ) / 10f;

		float fraction = number - (int)number;
		if( fraction == 0 )
		{
			return ( negative ? "-" : "" ) + CleanNumber( (int)number );
		}
		else
		{
			return ( negative ? "-" : "" ) + CleanNumber( (int)number ) + '.' + ( (int)( fraction * 10 + 0.5f ) );
		}
	}

	public static string CleanNumber( double number, int numbers_behind = 1, string plus = "" )
	{
		bool negative = number < 0;
		if( negative )
		{
			number = -number;
		}

		number = (long)( number * 10000 + 0.5 ) / 10000.0;

		double fraction = (long)( ( number - (long)number ) * 10000 + 0.5 ) / 10000.0;
		if( fraction == 1 )
		{
			return ( negative ? "-" : plus ) + CleanNumber( (float)( (long)number + 1 ) );
		}
		else
		if( fraction == 0 )
		{
			return ( negative ? "-" : plus ) + CleanNumber( (float)(long)number );
		}
		else
		{
			string txt = fraction.ToString();
			// Keeps the digits after "0." up to numbers_behind and pads with zeros, so 3.14159
			// with 2 gives 3.14.
			txt = txt.Substring( 2, Math.Min( txt.Length - 2, numbers_behind ) ).PadRight( numbers_behind, '0' );
			return ( negative ? "-" : plus ) + CleanNumber( (float)(long)number ) + '.' + txt;
		}
	}

	public static string GetRounded( float value )
	{
		return CleanNumber( (int)( value * 10 ) / 10f );
	}

	public static string GetBytes( long amount )
	{
		// Below 10000 bytes, the raw count is shown. Above that, each unit is used while the value
		// is under 2048: 5000000 is 4882.8 KB, so it is shown as 4.7MB, because GetRounded
		// truncates.
		if( amount >= 10000 )
		{
			// convert to KB
			double rem = amount / 1024.0;
			if( rem < 2048 )
			{
				// KB
				return GetRounded( (float)rem ) + "KB";
			}
			else
			{
				rem /= 1024;
				if( rem < 2048 )
				{
					// MB
					return GetRounded( (float)rem ) + "MB";
				}
				else
				{
					rem /= 1024;
					if( rem < 2048 )
					{
						// GB
						return GetRounded( (float)rem ) + "GB";
					}
				}
			}
		}
		
		return GetRounded( amount ) + 'B';
	}
}
