// Stand-in for Windows Forms over SDL (.NET has no Windows Forms on Linux): the application settings the program makes.
namespace System.Windows.Forms;

public enum HighDpiMode
{
    PerMonitorV2 = 3
}

public static class Application
{
    /// <summary>
    /// X11 has no per-process DPI mode to switch: SDL windows are sized in the display's own pixels,
    /// which is what per-monitor awareness asks for, so the mode is in effect.
    /// </summary>
    public static bool SetHighDpiMode(HighDpiMode highDpiMode) => true;
}
