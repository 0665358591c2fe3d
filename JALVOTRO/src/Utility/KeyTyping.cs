using PriraVio.Utility;
using System.Windows.Forms;

namespace JALVOTRO.Utility;

/// <summary>
/// Collects characters from the form's KeyPress event and ages them once per game frame.
/// </summary>
public class KeyTyping
{
    public int Layout { get; private set; }

    private GrowArray<PressedKeyData> keys;

    public KeyTyping(Microsoft.Xna.Framework.Game game)
    {
        keys = new GrowArray<PressedKeyData>(8);
        // Default layout id, used until the form reports the current input language below.
        Layout = 1033;
        InitialiseWindows((Form)Control.FromHandle(game.Window.Handle));
    }

    public PressedKeyData GetKey(KeyState state, int or_frames = 50)
    {
        for (int i = 0; i < keys.Count; i++) {
            // Returns the first key that is in the requested state, or that has been held for at
            // least or_frames. This lets held keys repeat.
            if (keys[i].State == state || keys[i].Frames >= or_frames)
                return keys[i];
        }

        return null;
    }

    public KeyState GetKeyState(char key)
    {
        for (int i = 0; i < keys.Count; i++) {
            if (keys[i].Char == key)
                return keys[i].State;
        }

        return KeyState.Up;
    }

    public void Update()
    {
        // KeyPress arrives through the form's event handler, while Update runs from the game loop.
        // Both work on the list under the same lock.
        lock (this) {
            UpdateInvalidKeys();
            // Order matters. Keys not pressed again since the last Update are released first, and
            // only then is every key marked invalid for the next frame.
            InvalidateKeys();
        }
    }

    private void UpdateInvalidKeys()
    {
        // Walks backward so RemoveAt does not shift entries that have not been checked yet.
        for (int i = keys.Count - 1; i >= 0; i--) {
            if (!keys[i].valid) {
                keys[i].Release();
                if (keys[i].State == KeyState.Up)
                    keys.RemoveAt(i);
            }
        }
    }

    private void InvalidateKeys()
    {
        for (int i = 0; i < keys.Count; i++) {
            keys[i].Invalidate();
            // A text box takes one pressed character a frame, so characters typed within the same
            // frame wait their turn behind the first one still pressed.
            if (keys[i].State == KeyState.Pressed)
                break;
        }
    }

    private void InitialiseWindows(Form form)
    {
        form.KeyPress += OnPress;
        Layout = InputLanguage.CurrentInputLanguage.Culture.KeyboardLayoutId;

        form.InputLanguageChanged += (a, b) => {
            Layout = InputLanguage.CurrentInputLanguage.Culture.KeyboardLayoutId;
        };
    }

    private void OnPress(object sender, KeyPressEventArgs e)
    {
        lock (this) {
            char chr = e.KeyChar;

            // A null character carries no text and is never stored.
            if (chr == '\0')
                return;

            for (int i = 0; i < keys.Count; i++) {
                if (keys[i].Char == chr && keys[i].State != KeyState.Pressed && i == keys.Count - 1) {
                    // A repeated press refreshes the last entry once it has been read; otherwise the
                    // repeat waits in its own entry, so characters keep the order they were typed in.
                    keys[i].Press(0f);
                    return;
                }
            }

            keys.Add(new PressedKeyData(chr, KeyState.Pressed));
        }
    }
}
