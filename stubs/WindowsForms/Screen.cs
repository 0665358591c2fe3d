// Stand-in for Windows Forms over SDL (.NET has no Windows Forms on Linux): the displays through SDL.
using System.Drawing;
using SDL2;

namespace System.Windows.Forms;

public class Screen
{
    /// <summary>
    /// The bounds of the display that holds the point, or of the nearest one when none does.
    /// </summary>
    public static Rectangle GetBounds(Point pt)
    {
        var point = new SDL.SDL_Point { x = pt.X, y = pt.Y };
        int index = SDL.SDL_GetPointDisplayIndex(ref point);
        SDL.SDL_GetDisplayBounds(Math.Max(index, 0), out SDL.SDL_Rect rect);
        return new Rectangle(rect.x, rect.y, rect.w, rect.h);
    }
}
