/*
 * Starts the process: sets per-monitor DPI, logs the game version and lets Steam relaunch the app
 * if it asks to. It then prepares the platform managers, the connection, worker error handling,
 * GPU and sleep settings, and runs Main inside a using block; any exception ends in
 * ErrorHandle.Handle.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using PriraVio.Threading;
using PriraVio.Utility;

namespace IXVIRO;

public class Program
{
	[STAThread]
	public static void Main()
	{
		try
		{
			Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);

			JALVOTRO.Utility.StateLog.Initialize();
			JALVOTRO.Utility.StateLog.SetState(IXVIRO.Main.Version_game.ToString(), true);

			if (SteamManager.RestartAppIfNecessary()) //Restart to steam
				return;

			GOGManager.Initialize();
			IXVIRO.Main.StartConnection();

			ThreadWorkers.Handle_error = ErrorHandle.Handle;
			ThreadWorkers.auto_set_culture = true;
			ThreadWorkers.SetDefaultCulture();

			JALVOTRO.Utility.GraphicsUtility.TryForceHighPerformanceGpu();
			Platform.PreventSleep();

			TryLoadDLL("vulkan-1.dll");

			using var game = new Main();
			game.Run();
		}
		catch (Exception e)
		{
			ErrorHandle.Handle(e);
		}
	}

	static void TryLoadDLL(string name)
	{
		try
		{
			NativeLibrary.Load(name);
		}
		catch
		{ }
	}
}
