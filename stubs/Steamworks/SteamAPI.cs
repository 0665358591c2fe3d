// Stand-in for the Steam client API (Steamworks is not served and no Steam client runs here): it reports that Steam is absent.
namespace Steamworks;

/// <summary>
/// There is no Steam client library behind this stand-in. IsSteamRunning fails the way a missing
/// library does, so the game logs "Steam Failed To Load" and starts without Steam; Init and
/// RestartAppIfNecessary answer false.
/// </summary>
public static class SteamAPI
{
	public static bool RestartAppIfNecessary(AppId_t unOwnAppID) => false;

	public static bool IsSteamRunning()
		=> throw new DllNotFoundException("The Steam client API is not available (Steamworks stand-in).");

	public static bool Init() => false;

	/// <summary>
	/// No client sends events, so there is nothing to dispatch.
	/// </summary>
	public static void RunCallbacks() { }

	public static void Shutdown() { }
}
