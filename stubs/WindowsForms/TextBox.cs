// Stand-in for Windows Forms over SDL (.NET has no Windows Forms on Linux): a text box that holds what is typed into the window; the game draws the text itself.
using System.Drawing;
using SDL2;

namespace System.Windows.Forms;

public enum HorizontalAlignment
{
    Left, Right, Center
}

public class TextBox : Control
{
    private bool all_selected;

    public string Text { get; set; } = "";
    public Font Font { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public Point Location { get; set; }
    public bool Multiline { get; set; }
    public HorizontalAlignment TextAlign { get; set; }
    public bool Focused { get; private set; }

    /// <summary>
    /// Takes the window's typing and puts the input method's candidate window at the box.
    /// </summary>
    public override bool Focus()
    {
        Focused = true;
        var rect = new SDL.SDL_Rect { x = Location.X, y = Location.Y, w = Width, h = Height };
        SDL.SDL_SetTextInputRect(ref rect);
        return true;
    }

    public void SelectAll()
    {
        all_selected = true;
    }

    /// <summary>
    /// Typing replaces a whole selection. Backspace removes the last character, Enter starts a line
    /// only when multiline, and other control characters are dropped.
    /// </summary>
    internal void Type(string text)
    {
        foreach (char c in text) {
            if (c != '\b' && (c != '\r' || !Multiline) && char.IsControl(c))
                continue;

            if (all_selected) {
                all_selected = false;
                Text = "";
                if (c == '\b')
                    continue;
            }

            if (c == '\b')
                Text = Text.Length > 0 ? Text[..^1] : Text;
            else
                Text += c == '\r' ? "\r\n" : c.ToString();
        }
    }

    public override void Dispose()
    {
        Focused = false;
    }
}
