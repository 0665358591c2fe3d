// Replacement for the SDL2 binding (SDL2.SDL, not served): P/Invoke declarations over libSDL2-2.0.so.0, the library MonoGame loads; the joystick calls that InputGamepadSDL makes.
using System.Runtime.InteropServices;

namespace SDL2;

public static partial class SDL
{
    /// <summary>
    /// SDL2-CS keeps this constant private and names the library "SDL2". Here it is public and
    /// names the Linux soname directly.
    /// </summary>
    public const string nativeLibName = "libSDL2-2.0.so.0";

    public const uint SDL_INIT_JOYSTICK = 0x00000200;
    public const uint SDL_INIT_GAMECONTROLLER = 0x00002000;

    public enum SDL_bool
    {
        SDL_FALSE = 0,
        SDL_TRUE = 1
    }

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_Init(uint flags);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_JoystickUpdate();

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_NumJoysticks();

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_JoystickOpen(int device_index);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_JoystickInstanceID(IntPtr joystick);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern SDL_bool SDL_IsGameController(int joystick_index);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern short SDL_JoystickGetAxis(IntPtr joystick, int axis);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_JoystickNumButtons(IntPtr joystick);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern byte SDL_JoystickGetButton(IntPtr joystick, int button);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern byte SDL_JoystickGetHat(IntPtr joystick, int hat);

    [DllImport(nativeLibName, EntryPoint = "SDL_JoystickName", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr INTERNAL_SDL_JoystickName(IntPtr joystick);

    /// <summary>The name SDL gives the joystick, or null when it has none.</summary>
    public static string SDL_JoystickName(IntPtr joystick)
    {
        return Marshal.PtrToStringUTF8(INTERNAL_SDL_JoystickName(joystick));
    }
}
