using System.Runtime.InteropServices;

namespace JALVOTRO.Utility;

/// <summary>
/// Helps with interacting with the system
/// </summary>
public static class SystemHelp
{
	[DllImport( "kernel32", EntryPoint = "LoadLibrary", CharSet = CharSet.Auto, SetLastError = true )]
	static extern IntPtr LoadLibrary( string lpFileName );

	/// <summary>
	/// Returns false when the library could not be loaded; the handle is not kept or freed.
	/// </summary>
	public static bool TryLoadLibrary( string name )
	{
		nint res;

		res = LoadLibrary( name );

		return res != IntPtr.Zero;
	}
}
