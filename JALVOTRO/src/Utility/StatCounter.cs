/*
 * Named integer statistic kept as a struct; it is written as name then value, and the stream
 * constructor reads them back in that order.
 */
namespace JALVOTRO.Utility;

public struct StatCounter( string name, int value )
{
	public string Name
	{
		get; private set;
	} = name;

	public int Value
	{
		get; private set;
	} = value;

	/// <summary>
	/// Chains to the primary constructor so every field is assigned before SetData fills them.
	/// </summary>
	public StatCounter( ReadingStream stream )
		: this( null, 0 )
	{
		SetData( stream );
	}

	public void Change( int amount )
	{
		Value += amount;
	}

	public void Set( int amount )
	{
		Value = amount;
	}

	public void Max( int amount )
	{
		if( amount > Value )
		{
			Value = amount;
		}
	}

	public void Min( int amount )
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
		Value = (int)stream;
	}
}
