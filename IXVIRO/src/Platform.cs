using System.Runtime.InteropServices;

namespace IXVIRO;

/// <summary>
/// Calls into the operating system that the game needs outside the engine.
/// </summary>
public static class Platform
{
	private const uint ES_CONTINUOUS = 0x80000000;
	private const uint ES_SYSTEM_REQUIRED = 0x00000001;
	private const uint ES_DISPLAY_REQUIRED = 0x00000002;

	/// <summary>
	/// Keeps the system and the display awake while the game runs. On Windows the state holds for
	/// the calling thread until it ends. Elsewhere SDL, which runs the window, already keeps the
	/// screen saver off while the window is open.
	/// </summary>
	public static void PreventSleep()
	{
		if (OperatingSystem.IsWindows())
			SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
	}

	[DllImport("kernel32.dll")]
	private static extern uint SetThreadExecutionState(uint flags);
}
