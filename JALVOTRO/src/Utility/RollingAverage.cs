using PriraVio.IO;

namespace JALVOTRO.Utility;

/// <summary>
/// A class that represents the average of n values in a cycle, counted every t steps
/// </summary>
public class RollingAverage
{
	public int Average
	{
		get; private set;
	}

	private int[] values;

	private int current = 0;
	private ushort step = 0;
	private ushort steps_cycle = 0;

	public RollingAverage( int values, ushort steps_cycle )
	{
		this.steps_cycle = steps_cycle;
		this.values = new int[ values ];
	}

	public RollingAverage( ReadingStream stream )
	{
		SetData( stream );
	}

	public int Get( int values = 1 )
	{
		int result = 0;
		for( int i = 0; i < values; i ++ )
		{
			// Walks backwards from the newest slot and wraps, so Get(3) with current 0 and length
			// 5 sums slots 0, 4 and 3.
			int id = ( current - i + this.values.Length ) % this.values.Length;
			result += this.values[ id ];
		}

		return result;
	}

	/// <summary>
	/// Sets all the elements in the array to a uniform value
	/// </summary>
	public void Fill( int amount )
	{
		for( int i = 0; i < values.Length; i ++ )
		{
			values[ i ] = amount;
		}

		Average = amount * values.Length - amount;
	}

	/// <summary>
	/// PErforms an update and shifts over the values every steps_cycle steps
	/// </summary>
	public void Update( int delta, int threshold = 0 )
	{
		// The delta is cast to ushort, so a large or negative delta wraps the step counter.
		step += (ushort)delta;
		if( step > steps_cycle )
		{
			// Go to next value
			current ++;
			if( current >= values.Length )
			{
				current = 0;
			}

			// The slot being entered is cleared before reuse, dropping the value it held a full
			// cycle ago.
			values[ current ] = 0;
			step -= steps_cycle;
		}

		// With a threshold set, the average is only recomputed while it is below it.
		if( threshold == 0 || Average < threshold )
		{
			GetAverage();
		}
	}

	private void GetAverage()
	{
		// Start at the value of the current step
		Average = values[ ( current + 1 ) % values.Length ] * ( steps_cycle - step ) / steps_cycle;

		if( Average < 0 )
		{
			Average = 0;
		}

		// Sum up the last values
		for( int i = 0; i < values.Length - 1; i ++ )
		{
			Average += values[ ( i + current + 2 ) % values.Length ];
		}
	}
	
	/// <summary>
	/// Adds to the current value counter
	/// </summary>
	public void Add( int amount )
	{
		values[ current ] += amount;
		Average += amount;
	}

	public void GetData( SavingStream stream )
	{
		// The field order here must match SetData exactly or loading misreads every later value.
		stream += values.Length;
		for( int i = 0; i < values.Length; i ++ )
		{
			stream += values[ i ];
		}
		stream += current;
		stream += step;
		stream += steps_cycle;
	}

	public void SetData( ReadingStream stream )
	{
		values = new int[ (int)stream ];
		for( int i = 0; i < values.Length; i ++ )
		{
			values[ i ] = (int)stream;
		}
		current = (int)stream;
		step = (ushort)stream;
		steps_cycle = (ushort)stream;

		// The average is not saved, so it is rebuilt from the loaded slots.
		GetAverage();
	}
}
