/*
 * Works like the int counter but holds a long, so the stream stores name then a long, and it must
 * be read back as a long.
 */
namespace JALVOTRO.Utility;

public struct StatLongCounter( string name, long value )
{
	public string Name
	{
		get; private set;
	} = name;

	public long Value
	{
		get; private set;
	} = value;

	public StatLongCounter( ReadingStream stream )
		: this( null, 0 )
	{
		SetData( stream );
	}

	public void Change( long amount )
	{
		Value += amount;
	}

	public void Set( long amount )
	{
		Value = amount;
	}

	public void Max( long amount )
	{
		if( amount > Value )
		{
			Value = amount;
		}
	}

	/// <summary>
	/// Min and Max only move the value to the given amount, never past it.
	/// </summary>
	public void Min( long amount )
	{
		if( amount < Value )
		{
			Value = amount;
		}
	}

	public void GetData( SavingStream stream )
	{
		stream += Name;
		stream += Value;
	}

	private void SetData( ReadingStream stream )
	{
		Name = (string)stream;
		Value = (long)stream;
	}
}
