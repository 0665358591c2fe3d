/*
 * Keeps three lists of named statistics (string flags, int counters and long counters) and loads
 * and saves them as one stream. Each lookup is a linear scan comparing names exactly. A setter
 * that finds no match appends a new entry with the given amount as its value. The saved form is a
 * count plus entries for flags, then counters, then long counters, and SetData reads the same
 * order back.
 */
using Microsoft.Xna.Framework;
using JALVOTRO.Engine;
using PriraVio.Utility;

namespace JALVOTRO.Utility;

public class Statistics
{
	public int Flags
	{
		get{ return flags.Count; }
	}

	public int Counters
	{
		get{ return counters.Count; }
	}

	public int Long_counters
	{
		get{ return long_counters.Count; }
	}
	
	private GrowArray<StatFlag> flags;
	private GrowArray<StatCounter> counters;
	private GrowArray<StatLongCounter> long_counters;

	public Statistics()
	{
		Reset();
	}

	/// <summary>
	/// Chaining to the parameterless constructor creates the lists before SetData clears and
	/// refills them.
	/// </summary>
	public Statistics( ReadingStream stream )
		: this()
	{
		SetData( stream );
	}

	/// <summary>
	/// A missing file, or any exception while reading, gives empty statistics instead of an error.
	/// </summary>
	public static Statistics Load( string path )
	{
		if( !File.Exists( path ) )
		{
			return new Statistics();
		}
		
		try
		{
			return new Statistics( new ReadingStream( path ) );
		}
		catch
		{
			return new Statistics();
		}
	}

	public void Reset()
	{
		flags = new GrowArray<StatFlag>( 8 );
		counters = new GrowArray<StatCounter>( 8 );
		long_counters = new GrowArray<StatLongCounter>( 8 );
	}

	public void Save( string path )
	{
		SavingStream stream = new SavingStream();

		GetData( stream );

		// The data is serialized once, then the file write is tried up to ten times with a 10 ms
		// pause after each failure. After the tenth failure, the method returns without saving or
		// throwing.
		for( int i = 0; i < 10; i ++ )
		{
			try
			{
				using( FileStream writer = File.Create( path ) )
				{
					stream.Write( writer );
				}
			}
			catch
			{
				Thread.Sleep( 10 );
				continue;
			}
			break;
		}
	}

	public void SetCounter( string name, int amount )
	{
		for( int i = 0; i < counters.Count; i ++ )
		{
			if( counters[ i ].Name == name )
			{
				// Goes through Items so the method runs on the stored struct; the indexer, which
				// also has a setter, hands back a copy, and a change to that copy would be lost.
				counters.Items[ i ].Set( amount );
				return;
			}
		}

		counters.Add( new StatCounter( name, amount ) );
	}

	public void ChangeCounter( string name, int amount = 1 )
	{
		for( int i = 0; i < counters.Count; i ++ )
		{
			if( counters[ i ].Name == name )
			{
				counters.Items[ i ].Change( amount );
				return;
			}
		}

		// A missing counter starts at amount, as if changed from 0.
		counters.Add( new StatCounter( name, amount ) );
	}

	public void MaxCounter( string name, int amount )
	{
		for( int i = 0; i < counters.Count; i ++ )
		{
			if( counters[ i ].Name == name )
			{
				counters.Items[ i ].Max( amount );
				return;
			}
		}
		

		// With no earlier counter, the first Max or Min simply sets the value.
		counters.Add( new StatCounter( name, amount ) );
	}

	public void MinCounter( string name, int amount )
	{
		for( int i = 0; i < counters.Count; i ++ )
		{
			if( counters[ i ].Name == name )
			{
				counters.Items[ i ].Min( amount );
				return;
			}
		}

		counters.Add( new StatCounter( name, amount ) );
	}

	public void SetLongCounter( string name, long amount )
	{
		for( int i = 0; i < long_counters.Count; i ++ )
		{
			if( long_counters[ i ].Name == name )
			{
				long_counters.Items[ i ].Set( amount );
				return;
			}
		}

		long_counters.Add( new StatLongCounter( name, amount ) );
	}

	public void ChangeLongCounter( string name, long amount = 1 )
	{
		for( int i = 0; i < long_counters.Count; i ++ )
		{
			if( long_counters[ i ].Name == name )
			{
				long_counters.Items[ i ].Change( amount );
				return;
			}
		}

		long_counters.Add( new StatLongCounter( name, amount ) );
	}

	public void MaxLongCounter( string name, long amount )
	{
		for( int i = 0; i < long_counters.Count; i ++ )
		{
			if( long_counters[ i ].Name == name )
			{
				long_counters.Items[ i ].Max( amount );
				return;
			}
		}
		

		long_counters.Add( new StatLongCounter( name, amount ) );
	}

	public void MinLongCounter( string name, long amount )
	{
		for( int i = 0; i < long_counters.Count; i ++ )
		{
			if( long_counters[ i ].Name == name )
			{
				long_counters.Items[ i ].Min( amount );
				return;
			}
		}

		long_counters.Add( new StatLongCounter( name, amount ) );
	}
	
	public void SetFlag( string name, string flag )
	{
		SetFlag( new StatFlag( name, flag ) );
	}

	public void SetFlag( StatFlag flag )
	{
		for( int i = 0; i < flags.Count; i ++ )
		{
			if( flags[ i ].Name == flag.Name )
			{
				// Flags are replaced whole by assigning through the indexer rather than changed in
				// place.
				flags[ i ] = flag;
				return;
			}
		}

		flags.Add( flag );
	}

	/// <summary>
	/// Returns a flag that was set previously, otherwise default_value
	/// </summary>
	public string GetFlag( string name, string default_value )
	{
		for( int i = 0; i < flags.Count; i ++ )
		{
			if( flags[ i ].Name == name )
			{
				return flags[ i ].Flag;
			}
		}

		return default_value;
	}

	/// <summary>
	/// Returns a variable that was set previously, otherwise 0
	/// </summary>
	public int GetCounter( string name, int default_value = 0 )
	{
		for( int i = 0; i < counters.Count; i ++ )
		{
			if( counters[ i ].Name == name )
			{
				return counters[ i ].Value;
			}
		}

		return default_value;
	}

	/// <summary>
	/// Returns a added up value that matches a name
	/// </summary>
	public int GetAndCount( string name, bool full )
	{
		// With full set, only the exact name is read, and 0 comes back when it is missing.
		// Otherwise, all counters whose name starts with name are summed, so kill_a = 3 and kill_b
		// = 4 with prefix kill_ give 7.
		int res = 0;
		if( full )
		{
			for( int i = 0; i < counters.Count; i ++ )
			{
				if( counters[ i ].Name == name )
				{
					return counters[ i ].Value;
				}
			}
		}
		else
		{
			for( int i = 0; i < counters.Count; i ++ )
			{
				if( counters[ i ].Name.StartsWith( name ) )
				{
					res += counters[ i ].Value;
				}
			}
		}
		return res;
	}


	public string GetMaxName( string name )
	{
		// Picks the prefix match with the highest value; ties keep the earliest, and "None" comes
		// back when nothing matches.
		int res = - 1;
		for( int i = 0; i < counters.Count; i ++ )
		{
			if( counters[ i ].Name.StartsWith( name ) )
			{
				if( res == -1 || counters[ i ].Value > counters[ res ].Value )
				{
					res = i;
				}
			}
		}
		return res == -1 ? "None" : counters[ res ].Name;
	}

	/// <summary>
	/// Returns a variable that was set previously, otherwise 0
	/// </summary>
	public long GetLongCounter( string name, long default_value = 0 )
	{
		for( int i = 0; i < long_counters.Count; i ++ )
		{
			if( long_counters[ i ].Name == name )
			{
				return long_counters[ i ].Value;
			}
		}

		return default_value;
	}

	public void GetData( SavingStream stream )
	{
		// Each list is preceded by its count so the reader knows how many entries follow.
		stream += flags.Count;
		for( int i = 0; i < flags.Count; i ++ )
		{
			flags[ i ].GetData( stream );
		}
		
		stream += counters.Count;
		for( int i = 0; i < counters.Count; i ++ )
		{
			counters[ i ].GetData( stream );
		}
		
		stream += long_counters.Count;
		for( int i = 0; i < long_counters.Count; i ++ )
		{
			long_counters[ i ].GetData( stream );
		}
	}

	public void SetData( ReadingStream stream )
	{
		// Existing entries are dropped first, so loading replaces the data rather than merging
		// with it.
		flags.Clear();
		counters.Clear();
		long_counters.Clear();

		int count = (int)stream;
		for( int i = 0; i < count; i ++ )
		{
			flags.Add( new StatFlag( stream ) );
		}

		count = (int)stream;
		for( int i = 0; i < count; i ++ )
		{
			counters.Add( new StatCounter( stream ) );
		}

		count = (int)stream;
		for( int i = 0; i < count; i ++ )
		{
			long_counters.Add( new StatLongCounter( stream ) );
		}
	}
}
