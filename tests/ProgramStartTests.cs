using System.Diagnostics;
using IXVIRO;

namespace Tests;

/// <summary>
/// The program as its users start it: the built executable with the shipped Data and Content,
/// in the X display the tests run under (xvfb-run, 1280x720), driven by xdotool.
/// </summary>
public class ProgramStartTests
{
    [Fact]
    public void Program_StartsToTheMainMenu_AndExitGameSavesAndEnds()
    {
        string config = Path.Combine(Path.GetTempPath(), "ixviro-start-" + Guid.NewGuid().ToString("N"), ".config");
        Directory.CreateDirectory(config);
        string old_config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        // The user data folder of the player without Steam ("0"); with both settings files there
        // the start skips the first-time scene and opens the main menu.
        string app_data = Main.GetAppDataPath();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old_config);
        string user = Path.Combine(app_data, "0");
        Directory.CreateDirectory(user);
        File.WriteAllText(Path.Combine(user, "settings.ini"), "");
        File.WriteAllText(app_data + "0.ini", "");

        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "IXVIRO")) { WorkingDirectory = AppContext.BaseDirectory };
        start.Environment["XDG_CONFIG_HOME"] = config;
        // Xvfb has no sound device.
        start.Environment["ALSOFT_DRIVERS"] = "null";
        using Process game = Process.Start(start);
        try
        {
            // "Exit game" of the main menu is clicked once its text has stood still on screen
            // for three seconds: the menu slides in after loading.
            int steady = 0;
            for (int i = 0; i < 120 && steady < 3 && !game.HasExited; i++)
            {
                Thread.Sleep(1000);
                steady = Run("import", "-window root -crop 110x16+441+491 -colorspace gray -format %[fx:maxima] info:") is string max && double.TryParse(max, System.Globalization.CultureInfo.InvariantCulture, out double brightness) && brightness > 0.8 ? steady + 1 : 0;
            }
            Run("xdotool", "mousemove 496 498 mousedown 1");
            Thread.Sleep(200);
            Run("xdotool", "mouseup 1");
            game.WaitForExit(30000);
            Assert.True(game.HasExited);
            Assert.Equal(0, game.ExitCode);
            // Exiting saves the hotkeys and statistics beside the settings.
            Assert.True(File.Exists(Path.Combine(user, "hotkeys.dat")));
            Assert.True(File.Exists(Path.Combine(user, "statistics.dat")));
        }
        finally
        {
            if (!game.HasExited)
                game.Kill();
        }
    }

    static string Run(string file, string arguments)
    {
        using Process process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true });
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
