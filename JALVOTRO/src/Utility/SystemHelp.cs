using System.Runtime.InteropServices;

namespace JALVOTRO.Utility;

/// <summary>
/// Helps with interacting with the system
/// </summary>
public static class SystemHelp
{
	// Loads through the runtime, which calls LoadLibrary on Windows and dlopen elsewhere.
	static IntPtr LoadLibrary( string lpFileName ) => NativeLibrary.TryLoad( lpFileName, out IntPtr handle ) ? handle : IntPtr.Zero;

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
