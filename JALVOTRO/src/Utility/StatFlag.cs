/*
 * Named string statistic, saved and loaded as name followed by flag.
 */
namespace JALVOTRO.Utility;

public struct StatFlag( string name, string flag )
{
	public string Name
	{
		get; private set;
	} = name;

	public string Flag
	{
		get; private set;
	} = flag;

	/// <summary>
	/// Starts from nulls and is then read from the stream.
	/// </summary>
	public StatFlag( ReadingStream stream )
		: this( null, null )
	{
		SetData( stream );
	}

	public void GetData( SavingStream stream )
	{
		stream += Name;
		stream += Flag;
	}

	private void SetData( ReadingStream stream )
	{
		Name = (string)stream;
		Flag = (string)stream;
	}
}
