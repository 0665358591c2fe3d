// Stand-in for the Steam client API (Steamworks is not served and no Steam client runs here): user, friends, stats, apps and utils answer as with Steam not running.
namespace Steamworks;

public static class SteamUser
{
	/// <summary>
	/// No one is signed in: the nil id.
	/// </summary>
	public static CSteamID GetSteamID() => new CSteamID(0);
}

public static class SteamFriends
{
	public static string GetPersonaName() => string.Empty;

	/// <summary>
	/// There is no overlay to open, so the page is not shown.
	/// </summary>
	public static void ActivateGameOverlayToWebPage(string pchURL, EActivateGameOverlayToWebPageMode eMode = EActivateGameOverlayToWebPageMode.k_EActivateGameOverlayToWebPageMode_Default) { }

	public static void ActivateGameOverlayToStore(AppId_t nAppID, EOverlayToStoreFlag eFlag) { }
}

public static class SteamUserStats
{
	public static bool StoreStats() => false;

	public static bool SetAchievement(string pchName) => false;

	public static bool GetAchievement(string pchName, out bool pbAchieved)
	{
		pbAchieved = false;
		return false;
	}

	public static bool ClearAchievement(string pchName) => false;

	public static SteamAPICall_t RequestUserStats(CSteamID steamIDUser) => SteamAPICall_t.Invalid;
}

public static class SteamUtils
{
	public static bool IsSteamRunningOnSteamDeck() => false;

	public static bool ShowFloatingGamepadTextInput(EFloatingGamepadTextInputMode eKeyboardMode, int nTextFieldXPosition, int nTextFieldYPosition, int nTextFieldWidth, int nTextFieldHeight) => false;

	public static bool DismissFloatingGamepadTextInput() => false;
}

public static class SteamApps
{
	/// <summary>
	/// No client has chosen a language.
	/// </summary>
	public static string GetCurrentGameLanguage() => string.Empty;
}
