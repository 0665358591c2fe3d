/*
 * Helpers that make the process load a native GPU library and that report dedicated video memory
 * in whole gigabytes, cached after the first positive result.
 */
using Microsoft.Xna.Framework;
using System;

namespace JALVOTRO.Utility;

public static partial class GraphicsUtility
{
    /// <summary>
    /// Both declarations name an entry point that is not expected to exist. Calling one makes the
    /// runtime load the named library, and then the failed lookup throws, which
    /// TryForceHighPerformanceGpu catches.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("nvapi64.dll", EntryPoint = "fake")]
    private static extern int LoadNvApi64();
    [System.Runtime.InteropServices.DllImport("nvapi.dll", EntryPoint = "fake")]
    private static extern int LoadNvApi32();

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
    /// A positive result is cached for every later call. Any exception, such as when /sys/class/drm
    /// does not exist, gives 2, which is cached too. A result of 0 is not cached, so the next call
    /// reads again.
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

    /// <summary>
    /// Dedicated video memory in whole gigabytes, the largest that a DRM card under
    /// /sys/class/drm reports. Throws when no card reports it.
    /// </summary>
    private static int GetVram()
    {
        long bytes = 0;
        foreach (string card in System.IO.Directory.GetDirectories("/sys/class/drm", "card*"))
        {
            string file = card + "/device/mem_info_vram_total";
            if (System.IO.File.Exists(file))
                bytes = Math.Max(bytes, long.Parse(System.IO.File.ReadAllText(file).Trim()));
        }
        if (bytes == 0)
            throw new NotSupportedException("No video memory size reported.");
        // Truncating division, so 8589934592 bytes gives 8, and a card with less than 1 GiB gives
        // 0.
        return (int)(bytes / (1024L * 1024 * 1024));
    }
}
