/*
 * Wraps the Steamworks API around a static initialized flag. RestartAppIfNecessary runs first from
 * Program, Initialize later from Main's constructor, and Update pumps callbacks each frame, which
 * is how the overlay callback updates the overlay flag. When Steam fails to initialize, the ID,
 * name and achievement calls return a fallback or do nothing, so the game runs without it; if
 * Steam is not running at all, the process exits. Progress is written to a log file beside the
 * executable so it survives an exit.
 */
using System.IO;
using Steamworks;
using IXVIRO.GameWorld;

namespace IXVIRO;

public static class SteamManager
{
	/// <summary>
	/// Kept in a static field so the callback object stays referenced.
	/// </summary>
	private static Callback<GameOverlayActivated_t> game_overlay_activated;
	private static bool initialized = false;
	public static AppId_t App_id => new AppId_t(0);

	public static bool Steam_deck { get; private set; } = false;
	public static string Locale { get; private set; }
	public static bool Initialized => initialized;

	/// <summary>
	/// Overlay_activated is true while the callback reports the overlay open or while
	/// overlay_override is set.
	/// </summary>
	public static bool overlay_override = false;
	private static bool overlay_activated = false;
	public static bool Overlay_activated => overlay_activated || overlay_override;

	public static bool RestartAppIfNecessary()
	{
		overlay_activated = false;
		try
		{

			JALVOTRO.Utility.StateLog.SetState("Steam Restart App If Necessary", true);
			// The log is written before the check, since a requested relaunch ends the process
			// with Environment.Exit.
			File.WriteAllText(Environment.ProcessPath + ".log.txt", JALVOTRO.Utility.StateLog.ToString());
			if (SteamAPI.RestartAppIfNecessary(App_id))
			{
				Environment.Exit(0);
				return true;
			}
			JALVOTRO.Utility.StateLog.SetState("Steam Allowed The App", true);

		}
		catch (Exception e)
		{
			// A throwing check is logged and treated as no relaunch.
			JALVOTRO.Utility.StateLog.SetState(e.Message, true);
			File.WriteAllText(Environment.ProcessPath + ".log.txt", JALVOTRO.Utility.StateLog.ToString());
		}

		return false;
	}

	public static void Initialize()
	{
		JALVOTRO.Utility.StateLog.SetState("Starting Steam", true);
		try
		{
			File.WriteAllText(Environment.ProcessPath + ".log.txt", JALVOTRO.Utility.StateLog.ToString());
			// Steam not running ends the process; an exception from this check only logs and
			// returns with Steam uninitialized.
			if (!SteamAPI.IsSteamRunning())
			{
				JALVOTRO.Utility.StateLog.SetState("Steam Not Running", true);
				File.WriteAllText(Environment.ProcessPath + ".log.txt", JALVOTRO.Utility.StateLog.ToString());
				Environment.Exit(0);
				return;
			}
		}
		catch (Exception e)
		{
			JALVOTRO.Utility.StateLog.SetState("Steam Failed To Load", true);
			JALVOTRO.Utility.StateLog.SetState(e.Message, true);
			File.WriteAllText(Environment.ProcessPath + ".log.txt", JALVOTRO.Utility.StateLog.ToString());
			return;
		}

		try
		{
			if (!SteamAPI.Init())
			{
				JALVOTRO.Utility.StateLog.SetState("Steam Failed To Initialize", true);
				File.WriteAllText(Environment.ProcessPath + ".log.txt", JALVOTRO.Utility.StateLog.ToString());
				return;
			}
			// initialized becomes true only when SteamAPI.Init succeeds, and the setup below runs
			// only then.
			initialized = true;
		}
		catch (Exception e)
		{
			JALVOTRO.Utility.StateLog.SetState("Steam Failed To Initialize", true);
			JALVOTRO.Utility.StateLog.SetState(e.Message, true);
			File.WriteAllText(Environment.ProcessPath + ".log.txt", JALVOTRO.Utility.StateLog.ToString());
		}
		if (!initialized)
			return;

		try
		{
			// If these throw, initialized stays true while Steam_deck, Locale or the overlay
			// callback may be left unset.
			Steam_deck = SteamUtils.IsSteamRunningOnSteamDeck();
			Locale = SteamApps.GetCurrentGameLanguage();

			game_overlay_activated =
				Callback<GameOverlayActivated_t>.Create(OnGameOverlayActivated);
		}
		catch (Exception e)
		{
			JALVOTRO.Utility.StateLog.SetState(e.Message, true);
			File.WriteAllText(Environment.ProcessPath + ".log.txt", JALVOTRO.Utility.StateLog.ToString());
			return;
		}

		JALVOTRO.Utility.StateLog.SetState("Steam Started", true);
	}
	public static void Update()
	{
		if (!initialized)
			return;
		if (!SteamAPI.IsSteamRunning())
			return;
		SteamAPI.RunCallbacks();
	}
	public static void Exit()
	{
		try
		{
			// Errors during shutdown are ignored.
			SteamUGC.StopPlaytimeTrackingForAllItems();
			SteamAPI.Shutdown();
		}
		catch
		{ }
	}
	public static ulong GetPlayerID()
	{
		if (!initialized)
			return 0;
		return SteamUser.GetSteamID().m_SteamID;
	}
	public static string GetPlayerName()
	{
		if (!initialized)
			return "no name";
		return SteamFriends.GetPersonaName();
	}
	public static void StoreStats()
	{
		if (initialized)
			SteamUserStats.StoreStats();
	}
	public static void Achieve(string name)
	{
		if (!initialized)
			return;
		SteamUserStats.SetAchievement(name);
		SteamUserStats.StoreStats();
	}
	public static void CheckAchievements(Achievement achievement)
	{
		if (!initialized)
			return;

		// Syncs one achievement: if Steam shows it unlocked, the local record is invalidated; if
		// it is unlocked only locally, it is set on Steam without calling StoreStats here.
		if (!SteamUserStats.GetAchievement(achievement.Name, out bool state))
			return;

		if (state)
			achievement.Invalidate();
		else if (achievement.Unlocked)
			SteamUserStats.SetAchievement(achievement.Name);
	}
	public static void ResetAchievement(string name)
	{
		if (!initialized)
			return;
		SteamUserStats.ClearAchievement(name);
	}
	private static void OnGameOverlayActivated(GameOverlayActivated_t pCallback)
	{
		SteamUserStats.RequestUserStats(SteamUser.GetSteamID());
		// A nonzero m_bActive means the overlay is open.
		overlay_activated = pCallback.m_bActive != 0;
	}
}
