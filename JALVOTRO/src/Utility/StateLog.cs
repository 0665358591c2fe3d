using System.Text;

namespace JALVOTRO.Utility;

/// <summary>
/// Utility for keeping the log about where the game is currently at in terms of execution
/// </summary>
public static class StateLog
{
	public static string Current
	{
		get{ return current ?? "No State"; }
	}

	/// <summary>
	/// The current in-use state
	/// </summary>
	private static string current = null;
	
	/// <summary>
	/// The current index for the history ring buffer
	/// </summary>
	private static int history_id = 0;
	/// <summary>
	/// The log history of states
	/// </summary>
	private static string[] history = null;

	/// <summary>
	/// Initializes the StateLog system
	/// </summary>
	public static void Initialize()
	{
		if( current != null )
		{
			return;
		}

		current = "Initialized";
		history_id = 0;
		// Holds the last 100 states; calling Initialize again does nothing.
		history = new string[ 100 ];
	}

	/// <summary>
	/// Adds a new state to the log, pushes the previous into history
	/// </summary>
	public static void SetState( string state, bool record = true )
	{
		// SetState locks on the array, so it needs Initialize first.
		lock( history )
		{
			if( record )
			{
				// Ring buffer history
				history[ history_id ] = current;
				history_id ++;
				if( history_id >= history.Length )
				{
					history_id = 0;
				}
			}

			// Set now
			current = state;
		}
	}

	public new static string ToString()
	{
		StringBuilder buffer = new StringBuilder();
		for( int i = 0; i < history.Length; i ++ )
		{
			// Starts one past the write slot to go from oldest to newest, so the slot at
			// history_id itself is left out.
			int id = ( history_id + i + 1 );
			if( id >= history.Length )
			{
				id -= history.Length;
			}

			if( history[ id ] != null )
			{
				buffer.AppendLine( history[ id ] );
			}
		}

		buffer.AppendLine( current );

		return buffer.ToString();
	}
}
