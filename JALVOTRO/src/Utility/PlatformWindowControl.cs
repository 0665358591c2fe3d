/*
 * Wraps the game window's WinForms Form and the GraphicsDeviceManager. It keeps the back buffer in
 * step with the client size, switches between windowed mode and fullscreen (borderless, or with a
 * display mode switch), restores fullscreen after a minimize, forwards drag-and-drop events and
 * hosts one overlaid TextBox. The resize methods end by calling SizeChanged or SizeChange, which
 * refresh the stored bounds and raise OnSizeChange. SizeChanged is also attached to the window's
 * ClientSizeChanged event.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System.Drawing;
using System.Windows.Forms;
using Cursor = System.Windows.Forms.Cursor;
using HorizontalAlignment = System.Windows.Forms.HorizontalAlignment;
using FontStyle = System.Drawing.FontStyle;
using Point = Microsoft.Xna.Framework.Point;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace JALVOTRO.Utility;

public class PlatformWindowControl : IDisposable
{
    /// <summary>
    /// current_bounds is the client rectangle last read, and last_bounds is the one already
    /// handled, which lets SizeChanged tell a change from none.
    /// </summary>
    public Rectangle current_bounds;
    private Rectangle last_bounds;
    private Point fullscreen_resolution;

    /// <summary>
    /// Guards OnSizeChanged against re-entry, because the handler changes WindowState itself.
    /// </summary>
    private bool in_progress;
    /// <summary>
    /// These flags remember that fullscreen was on, and whether it was borderless, so it can be
    /// rebuilt after the window is minimized and shown again.
    /// </summary>
    private bool last_fullscreen;
    private bool last_borderless;
    private bool minimized;

    private TextBox text_box;
    private Font font;

    private readonly GameWindow window;
    private readonly GraphicsDeviceManager graphics;

    public bool Maximized { get; private set; }

    public int Width { get => current_bounds.Width; }
    public int Height { get => current_bounds.Height; }
    public int GWidth { get => graphics.PreferredBackBufferWidth; }
    public int GHeight { get => graphics.PreferredBackBufferHeight; }

    public Point Size { get => new(Width, Height); }
    public Point GSize { get => new(GWidth, GHeight); }
    public Point Minimum_size { set => SetMinimumSize(value); }

    public bool Fullscreen { get => graphics.IsFullScreen; }
    public Point Fullscreen_resolution {
        get => fullscreen_resolution;

        set {
            if (!Fullscreen)
                fullscreen_resolution = value;
        }
    }

    public event Action OnSizeChange;
    public event Action OnFullScreenChange;
    public event DragEventHandler DragDrop;
    public event DragEventHandler DragEnter;

    public PlatformWindowControl(GraphicsDeviceManager graphics, GameWindow window)
    {
        this.window = window;
        this.graphics = graphics;

        var form = (Form)Control.FromHandle(window.Handle);

        // Failures while enabling drag-and-drop are swallowed, so construction continues without
        // drop support.
        try {
            form.AllowDrop = true;
            form.DragEnter += (sender, e) => DragEnter?.Invoke(sender, e);
            form.DragDrop += (sender, e) => DragDrop?.Invoke(sender, e);
        }
        catch { }

        form.SizeChanged += (sender, e) => OnSizeChanged(sender, e, form);
        form.Focus();

        window.AllowUserResizing = true;
        window.ClientSizeChanged += SizeChanged;
        // Called once so the stored bounds and the back buffer start from the current client size.
        SizeChanged(null, null);
    }

    public void AddTextBox(int x, int y, int width, int height, string text, float size, bool multiline = false, bool focus = true)
    {
        // Only one text box exists at a time; a second call returns without changing it.
        if (text_box != null)
            return;

        var form = (Form)Control.FromHandle(window.Handle);

        try {
            // The font is reused while its size matches, and the old one is disposed before a
            // replacement is made.
            if (font == null || font.Size != size) {
                font?.Dispose();
                font = new System.Drawing.Font("Arial", size, FontStyle.Bold);
            }

            text_box = new TextBox();
            text_box.Font = font;
            text_box.Text = text;
            text_box.Width = width;
            text_box.Height = height;
            text_box.Location = new System.Drawing.Point(x, y);
            text_box.Multiline = multiline;
            form.Controls.Add(text_box);

            if (focus)
                text_box.Focus();

            text_box.SelectAll();

            // A single-line box may end up with a height other than the requested one, so it is
            // centred vertically in the requested area. For example, y 100, height 40 and an
            // actual height of 24 give y = 100 - 12 + 20 = 108.
            if (!multiline) {
                text_box.Location = new System.Drawing.Point(x, y - text_box.Height / 2 + height / 2);
                text_box.TextAlign = HorizontalAlignment.Center;
            }
        }
        catch { }
    }

    public string RemoveTextBox()
    {
        if (text_box == null)
            return null;
        
        var form = (Form)Control.FromHandle(window.Handle);
        string str = text_box.Text;
        form.Controls.Remove(text_box);
        text_box.Dispose();
        text_box = null;

        return str;
    }

    public string GetText()
    {
        if (text_box != null)
            return text_box.Text;

        return null;
    }

    public bool HasTextBox()
    {
        return text_box != null;
    }

    public void OnSizeChanged(object sender, EventArgs args, Form form)
    {
        if (in_progress)
            return;

        in_progress = true;

        // When the window is shown again after a fullscreen minimize, fullscreen is rebuilt with
        // the stored resolution and borderless choice.
        if (form.WindowState != FormWindowState.Minimized && last_fullscreen && minimized) { // un-minimize
            SetFullScreen(fullscreen_resolution, last_borderless);
            minimized = false;
        }

        else if (form.WindowState == FormWindowState.Minimized && last_fullscreen && !minimized) {
            // When minimized while fullscreen, the window leaves fullscreen and borderless mode
            // and is then set to Minimized again after the graphics changes. last_fullscreen stays
            // true so the branch above can restore it.
            if (graphics.IsFullScreen)
                graphics.ToggleFullScreen();
            else
                graphics.IsFullScreen = false;

            graphics.ApplyChanges();
            window.IsBorderless = false;
            form.WindowState = FormWindowState.Minimized;
            minimized = true;
        }

        in_progress = false;
    }

    public void TryToCenterToCursor()
    {
        // Places the window's top-left corner, not its centre, at the cursor.
        window.Position = new(Cursor.Position.X, Cursor.Position.Y);
    }

    public void SetPosition(int x, int y)
    {
        window.Position = new(x, y);
    }

    public void ToggleFullScreen(bool borderless = true)
    {
        if (!graphics.IsFullScreen)
            SetFullScreen(fullscreen_resolution, borderless);
        else
            SetWindowed();

        OnFullScreenChange?.Invoke();
    }

    public void SetFullScreen(Point resolution, bool borderless)
    {
        last_fullscreen = true;
        last_borderless = borderless;

        var form = (Form)Control.FromHandle(window.Handle);
        form.WindowState = FormWindowState.Normal;
        Mouse.WindowHandle = window.Handle;
        window.AllowUserResizing = false;

        // The window is moved to the top-left corner of the screen under its centre and made
        // borderless so it covers that screen.
        var size = GetDisplaySize();
        window.Position = new(size.Location.X, size.Location.Y);
        window.IsBorderless = true;
        fullscreen_resolution = resolution;

        // A borderless request or a zero resolution uses the display size; otherwise the stored
        // resolution is used, with a hardware mode switch.
        if (resolution == Point.Zero | borderless) {
            graphics.PreferredBackBufferWidth = size.Width;
            graphics.PreferredBackBufferHeight = size.Height;
        }

        else {
            graphics.PreferredBackBufferWidth = fullscreen_resolution.X;
            graphics.PreferredBackBufferHeight = fullscreen_resolution.Y;
        }

        graphics.HardwareModeSwitch = !borderless;
        // The first ApplyChanges commits the size and the mode-switch setting before fullscreen is
        // turned on. The branch below ends with IsFullScreen true either way.
        graphics.ApplyChanges();

        if (graphics.IsFullScreen)
            graphics.IsFullScreen = true;
        else
            graphics.ToggleFullScreen();

        graphics.ApplyChanges();
        // Passing false refreshes the bounds and raises OnSizeChange without overwriting the back
        // buffer size set above.
        SizeChange(false);
    }

    public System.Drawing.Rectangle GetDisplaySize()
    {
        // The screen is chosen by the window's centre point. For example, a window at x 1920 with
        // width 800 is tested at x 2320.
        return Screen.GetBounds(new System.Drawing.Point(window.Position.X + (window.ClientBounds.Width / 2), window.Position.Y + (window.ClientBounds.Height / 2)));
    }

    public void SetWindowed(Point? resolution = null)
    {
        last_fullscreen = false;

        var form = (Form)Control.FromHandle(window.Handle);
        form.WindowState = FormWindowState.Normal;
        Mouse.WindowHandle = window.Handle;

        if (graphics.IsFullScreen)
            graphics.ToggleFullScreen();
        else
            graphics.IsFullScreen = false;

        graphics.ApplyChanges();

        // The window is resized only if fullscreen actually turned off: to the given resolution,
        // or else to 75% of the display.
        if (!graphics.IsFullScreen) {
            if (resolution != null)
                SetSizeOnCenter(resolution.Value);

            else
                SetSizeOnCenter(0.75f);
        }

        window.AllowUserResizing = true;
        window.IsBorderless = false;
        SizeChange(false);
        form.Activate();
    }

    public void SizeChanged(object sender, EventArgs args)
    {
        current_bounds = window.ClientBounds;

        if (current_bounds == last_bounds)
            return;

        // Only a size change resizes the back buffer; a pure move just updates the stored bounds.
        if (last_bounds.Size != Size)
            SizeChange();

        last_bounds = current_bounds;
        // Maximized stays false while fullscreen, even if the form reports that it is maximized.
        Maximized = !Fullscreen && ((Form)Control.FromHandle(window.Handle)).WindowState == FormWindowState.Maximized;
    }

    private void SizeChange(bool update)
    {
        if (!graphics.IsFullScreen & update) {
            graphics.PreferredBackBufferWidth = window.ClientBounds.Width;
            graphics.PreferredBackBufferHeight = window.ClientBounds.Height;
            graphics.ApplyChanges();
        }

        last_bounds = current_bounds = window.ClientBounds;
        OnSizeChange?.Invoke();
    }

    public void SetSize(int width, int height) {
        graphics.PreferredBackBufferWidth = width;
        graphics.PreferredBackBufferHeight = height;
        graphics.ApplyChanges();
        SizeChanged(null, null);
    }

    public Point SetSizeOnCenter(Point resolution)
    {
        var data = GetDisplaySize();

        // Sizes larger than the display or below 100 fall back to the display size on that axis.
        // For example, (50, 2000) on a 1920x1080 display becomes (1920, 1080).
        if (data.Width < resolution.X | resolution.X < 100)
            resolution.X = data.Width;

        if (data.Height < resolution.Y | resolution.Y < 100)
            resolution.Y = data.Height;

        // Centres the window on the display: 1280x720 on a 1920x1080 display at (0,0) gives (320,
        // 180).
        var center = new Point(data.X + (data.Width / 2) - (resolution.X / 2), data.Y + (data.Height / 2) - (resolution.Y / 2));
        window.Position = center;
        graphics.PreferredBackBufferWidth = resolution.X;
        graphics.PreferredBackBufferHeight = resolution.Y;
        graphics.ApplyChanges();
        SizeChanged(null, null);
        return center;
    }

    public void Maximize()
    {
        ((Form)Control.FromHandle(window.Handle)).WindowState = FormWindowState.Maximized;
    }

    public Point SetSizeOnCenter(float percent)
    {
        var data = GetDisplaySize();
        // For example, 0.75 of a 1920x1080 display is 1440x810, placed at (240, 135).
        var center = new Point(data.X + (data.Width / 2) - ((int)(data.Width * percent) / 2), data.Y + (data.Height / 2) - ((int)(data.Height * percent) / 2));
        window.Position = center;
        graphics.PreferredBackBufferWidth = (int)(data.Width * percent);
        graphics.PreferredBackBufferHeight = (int)(data.Height * percent);
        graphics.ApplyChanges();
        SizeChanged(null, null);

        return center;
    }

    private void SizeChange()
    {
        SizeChange(window.ClientBounds.Size);
    }

    private void SizeChange(Point size)
    {
        // last_bounds.Size is set before ApplyChanges, so if that call raises ClientSizeChanged,
        // the nested SizeChanged finds the size already handled and does not resize again.
        last_bounds.Size = size;
        graphics.PreferredBackBufferWidth = size.X;
        graphics.PreferredBackBufferHeight = size.Y;
        graphics.ApplyChanges();
        OnSizeChange?.Invoke();
    }

    private void SetMinimumSize(Point size)
    {
        ((Form)Control.FromHandle(window.Handle)).MinimumSize = new System.Drawing.Size(size.X, size.Y);
    }

    public void Dispose()
    {
        window.ClientSizeChanged -= SizeChanged;
    }
}
