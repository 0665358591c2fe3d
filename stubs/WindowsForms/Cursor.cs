// Stand-in for Windows Forms over SDL (.NET has no Windows Forms on Linux): the mouse cursor through SDL.
using System.Drawing;
using SDL2;

namespace System.Windows.Forms;

public sealed class Cursor
{
    private static Rectangle clip;
    private static IntPtr clip_window;

    /// <summary>In screen coordinates.</summary>
    public static Point Position {
        get {
            SDL.SDL_GetGlobalMouseState(out int x, out int y);
            return new Point(x, y);
        }
    }

    /// <summary>
    /// Keeps the mouse inside a screen rectangle of the focused window; an empty rectangle frees it.
    /// SDL is only called when the rectangle changes.
    /// </summary>
    public static Rectangle Clip {
        set {
            if (value == clip)
                return;

            if (clip_window != IntPtr.Zero)
                SDL.SDL_SetWindowMouseRect(clip_window, IntPtr.Zero);
            clip = default;
            clip_window = value.IsEmpty ? IntPtr.Zero : SDL.SDL_GetKeyboardFocus();
            if (clip_window == IntPtr.Zero)
                return;

            SDL.SDL_GetWindowPosition(clip_window, out int x, out int y);
            var rect = new SDL.SDL_Rect { x = value.X - x, y = value.Y - y, w = value.Width, h = value.Height };
            SDL.SDL_SetWindowMouseRect(clip_window, ref rect);
            clip = value;
        }
    }
}
