// Stand-in for Windows Forms over SDL (.NET has no Windows Forms on Linux): the clipboard through SDL.
using System.Runtime.InteropServices;
using SDL2;

namespace System.Windows.Forms;

public enum TextDataFormat
{
    UnicodeText = 1
}

/// <summary>
/// SDL keeps text as UTF-8, so each format is plain Unicode text. It works while SDL's video is up.
/// </summary>
public static class Clipboard
{
    public static void SetText(string text, TextDataFormat format)
    {
        SDL.SDL_SetClipboardText(text);
    }

    public static string GetText(TextDataFormat format)
    {
        IntPtr text = SDL.SDL_GetClipboardText();
        string result = Marshal.PtrToStringUTF8(text) ?? "";
        SDL.SDL_free(text);
        return result;
    }
}
