using Microsoft.Xna.Framework;
using System;

namespace JALVOTRO.Utility;

public static partial class GraphicsUtility
{
    [System.Runtime.InteropServices.DllImport("nvapi64.dll", EntryPoint = "fake")]
    private static extern int LoadNvApi64();
    [System.Runtime.InteropServices.DllImport("nvapi.dll", EntryPoint = "fake")]
    private static extern int LoadNvApi32();

    /// <summary>
    /// Any failure from the calls is swallowed.
    /// </summary>
    public static void TryForceHighPerformanceGpu()
    {
        try
        {
            if (Environment.Is64BitProcess)
                LoadNvApi64();
            else
                LoadNvApi32();
        }
        catch { }
    }

    static int last_vram = 0;

    /// <summary>
    /// The first result above 0 is cached for the life of the process. A failed query caches 2.
    /// </summary>
    public static int GetVram(JALVOTRO.Engine.GameEngine engine, int check_max = 1)
    {
        if (last_vram > 0)
            return last_vram;

        try
        {
            last_vram = GetVram();
        }
        catch
        {
            last_vram = 2;
        }

        return last_vram;
    }
}
