// Replacement for the SDL2 binding (SDL2.SDL, not served): the window, event, clipboard, mouse and display calls that the Windows Forms stand-in makes.
using System.Runtime.InteropServices;

namespace SDL2;

public static partial class SDL
{
    public const uint SDL_WINDOWEVENT = 0x200;
    public const uint SDL_KEYDOWN = 0x300;
    public const uint SDL_TEXTINPUT = 0x303;
    public const uint SDL_KEYMAPCHANGED = 0x304;
    public const uint SDL_DROPFILE = 0x1000;
    public const uint SDL_DROPCOMPLETE = 0x1003;

    public const byte SDL_WINDOWEVENT_SIZE_CHANGED = 6;
    public const byte SDL_WINDOWEVENT_RESTORED = 9;

    public const uint SDL_WINDOW_MINIMIZED = 0x40;
    public const uint SDL_WINDOW_MAXIMIZED = 0x80;

    public const int SDLK_BACKSPACE = 8;
    public const int SDLK_TAB = 9;
    public const int SDLK_RETURN = 13;
    public const int SDLK_ESCAPE = 27;
    public const int SDLK_KP_ENTER = 0x40000058;

    [StructLayout(LayoutKind.Sequential)]
    public struct SDL_Rect
    {
        public int x;
        public int y;
        public int w;
        public int h;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SDL_Point
    {
        public int x;
        public int y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SDL_WindowEvent
    {
        public uint type;
        public uint timestamp;
        public uint windowID;
        public byte windowEvent;
        private byte padding1;
        private byte padding2;
        private byte padding3;
        public int data1;
        public int data2;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SDL_Keysym
    {
        public int scancode;
        /// <summary>
        /// The keysym fields are plain ints here and the SDLK_ values above are int constants,
        /// where SDL2-CS types sym, scancode and mod as its SDL_Keycode, SDL_Scancode and
        /// SDL_Keymod enums.
        /// </summary>
        public int sym;
        public ushort mod;
        public uint unused;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SDL_KeyboardEvent
    {
        public uint type;
        public uint timestamp;
        public uint windowID;
        public byte state;
        public byte repeat;
        private byte padding2;
        private byte padding3;
        public SDL_Keysym keysym;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SDL_TextInputEvent
    {
        public uint type;
        public uint timestamp;
        public uint windowID;
        /// <summary>UTF-8, zero-terminated.</summary>
        public fixed byte text[32];
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SDL_DropEvent
    {
        public uint type;
        public uint timestamp;
        /// <summary>UTF-8 path; SDL's queue owns it, so it is only read while the event is handled.</summary>
        public IntPtr file;
        public uint windowID;
    }

    [StructLayout(LayoutKind.Explicit, Size = 56)]
    public struct SDL_Event
    {
        /// <summary>
        /// The event type is a bare uint compared against the uint constants at the top, not
        /// SDL2-CS's SDL_EventType enum; the union is 56 bytes, the size SDL2-CS also gives
        /// SDL_Event.
        /// </summary>
        [FieldOffset(0)] public uint type;
        [FieldOffset(0)] public SDL_WindowEvent window;
        [FieldOffset(0)] public SDL_KeyboardEvent key;
        [FieldOffset(0)] public SDL_TextInputEvent text;
        [FieldOffset(0)] public SDL_DropEvent drop;
    }

    /// <summary>Called for each event as it is added to SDL's queue, on the thread that adds it.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int SDL_EventFilter(IntPtr userdata, SDL_Event* sdl_event);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_AddEventWatch(SDL_EventFilter filter, IntPtr userdata);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_PushEvent(ref SDL_Event sdl_event);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SDL_GetWindowID(IntPtr window);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SDL_GetWindowFlags(IntPtr window);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_GetWindowPosition(IntPtr window, out int x, out int y);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_SetWindowMinimumSize(IntPtr window, int min_w, int min_h);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_MinimizeWindow(IntPtr window);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_MaximizeWindow(IntPtr window);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_RestoreWindow(IntPtr window);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_RaiseWindow(IntPtr window);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_GetKeyboardFocus();

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_SetWindowMouseRect(IntPtr window, ref SDL_Rect rect);

    /// <summary>With a zero rect the mouse is free again.</summary>
    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_SetWindowMouseRect(IntPtr window, IntPtr rect);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SDL_GetGlobalMouseState(out int x, out int y);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_GetPointDisplayIndex(ref SDL_Point point);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_GetDisplayBounds(int displayIndex, out SDL_Rect rect);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_SetTextInputRect(ref SDL_Rect rect);

    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_SetClipboardText([MarshalAs(UnmanagedType.LPUTF8Str)] string text);

    /// <summary>The returned UTF-8 text is freed with SDL_free.</summary>
    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_GetClipboardText();

    /// <summary>
    /// SDL2-CS's SDL_GetClipboardText returns a managed string and frees the native text itself.
    /// This stub returns the raw pointer, so that text has to be released here once it has been
    /// read.
    /// </summary>
    [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_free(IntPtr memory);
}
