// Stand-in for Windows Forms over SDL (.NET has no Windows Forms on Linux): the game's SDL window as a Form.
using System.Drawing;
using System.Runtime.InteropServices;
using SDL2;

namespace System.Windows.Forms;

public enum FormWindowState
{
    Normal, Minimized, Maximized
}

public delegate void KeyPressEventHandler(object sender, KeyPressEventArgs e);

public class KeyPressEventArgs : EventArgs
{
    public char KeyChar { get; set; }

    public KeyPressEventArgs(char keyChar)
    {
        KeyChar = keyChar;
    }
}

/// <summary>
/// Its events come from SDL's event watch, so they run as SDL queues the event: on the thread that
/// pumps SDL events, before the game polls them.
/// </summary>
public class Form : Control
{
    private readonly IntPtr handle;
    private readonly uint window_id;
    private readonly SDL.SDL_EventFilter watch;
    private readonly List<string> dropped = new();
    private Size minimum_size;

    public bool AllowDrop { get; set; }
    public List<Control> Controls { get; } = new();

    public event KeyPressEventHandler KeyPress;
    public event EventHandler InputLanguageChanged;
    public event EventHandler SizeChanged;
    public event DragEventHandler DragEnter;
    public event DragEventHandler DragDrop;

    internal unsafe Form(IntPtr handle)
    {
        this.handle = handle;
        window_id = SDL.SDL_GetWindowID(handle);
        // The field keeps the delegate alive while SDL holds it.
        watch = OnEvent;
        SDL.SDL_AddEventWatch(watch, IntPtr.Zero);
    }

    public FormWindowState WindowState {
        get {
            uint flags = SDL.SDL_GetWindowFlags(handle);
            if ((flags & SDL.SDL_WINDOW_MINIMIZED) != 0)
                return FormWindowState.Minimized;
            if ((flags & SDL.SDL_WINDOW_MAXIMIZED) != 0)
                return FormWindowState.Maximized;
            return FormWindowState.Normal;
        }
        set {
            if (value == WindowState)
                return;
            if (value == FormWindowState.Minimized)
                SDL.SDL_MinimizeWindow(handle);
            else if (value == FormWindowState.Maximized)
                SDL.SDL_MaximizeWindow(handle);
            else
                SDL.SDL_RestoreWindow(handle);
        }
    }

    public Size MinimumSize {
        get => minimum_size;
        set {
            minimum_size = value;
            SDL.SDL_SetWindowMinimumSize(handle, value.Width, value.Height);
        }
    }

    public override bool Focus()
    {
        SDL.SDL_RaiseWindow(handle);
        return true;
    }

    public void Activate()
    {
        SDL.SDL_RaiseWindow(handle);
    }

    private unsafe int OnEvent(IntPtr userdata, SDL.SDL_Event* e)
    {
        // An exception must not unwind into SDL, so it is reported and the game goes on, as a
        // form's unhandled event exception would.
        try {
            switch (e->type) {
                case SDL.SDL_TEXTINPUT:
                    if (IsThisWindow(e->text.windowID))
                        Type(Marshal.PtrToStringUTF8((IntPtr)e->text.text));
                    break;
                case SDL.SDL_KEYDOWN:
                    char c = KeyChar(e->key.keysym.sym);
                    if (c != '\0' && IsThisWindow(e->key.windowID))
                        Type(c.ToString());
                    break;
                case SDL.SDL_KEYMAPCHANGED:
                    InputLanguageChanged?.Invoke(this, EventArgs.Empty);
                    break;
                case SDL.SDL_WINDOWEVENT:
                    if (e->window.windowID == window_id && e->window.windowEvent >= SDL.SDL_WINDOWEVENT_SIZE_CHANGED && e->window.windowEvent <= SDL.SDL_WINDOWEVENT_RESTORED)
                        SizeChanged?.Invoke(this, EventArgs.Empty);
                    break;
                case SDL.SDL_DROPFILE:
                    if (IsThisWindow(e->drop.windowID))
                        dropped.Add(Marshal.PtrToStringUTF8(e->drop.file));
                    break;
                case SDL.SDL_DROPCOMPLETE:
                    if (IsThisWindow(e->drop.windowID) && dropped.Count > 0)
                        Drop();
                    break;
            }
        }
        catch (Exception ex) {
            Console.Error.WriteLine(ex);
        }

        return 0;
    }

    /// <summary>
    /// Input that SDL sends with no window focused (window id 0) counts for this window.
    /// </summary>
    private bool IsThisWindow(uint id) => id == window_id || id == 0;

    /// <summary>
    /// The keys that Windows sends as characters although SDL sends them as key presses only.
    /// </summary>
    private static char KeyChar(int sym) => sym switch {
        SDL.SDLK_BACKSPACE => '\b',
        SDL.SDLK_TAB => '\t',
        SDL.SDLK_RETURN or SDL.SDLK_KP_ENTER => '\r',
        SDL.SDLK_ESCAPE => (char)27,
        _ => '\0'
    };

    /// <summary>
    /// A focused text box on the form takes the characters; otherwise the form raises KeyPress once
    /// per UTF-16 character.
    /// </summary>
    private void Type(string text)
    {
        TextBox box = Controls.OfType<TextBox>().LastOrDefault(b => b.Focused);
        if (box != null) {
            box.Type(text);
            return;
        }

        foreach (char c in text)
            KeyPress?.Invoke(this, new KeyPressEventArgs(c));
    }

    /// <summary>
    /// SDL only reports the drop, so DragEnter runs when the files land and decides through Effect
    /// whether DragDrop follows.
    /// </summary>
    private void Drop()
    {
        var args = new DragEventArgs(new DataObject(DataFormats.FileDrop, dropped.ToArray()));
        dropped.Clear();
        if (!AllowDrop)
            return;

        DragEnter?.Invoke(this, args);
        if (args.Effect != DragDropEffects.None)
            DragDrop?.Invoke(this, args);
    }
}
