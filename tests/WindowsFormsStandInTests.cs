using JALVOTRO.Utility;
using Microsoft.Xna.Framework;
using SDL2;

namespace Tests;

/// <summary>
/// Typing reaches the engine through the Windows Forms stand-in, which joins the game's SDL window
/// (needs a display: run under xvfb-run).
/// </summary>
public class WindowsFormsStandInTests
{
    [Fact]
    public unsafe void TextTypedIntoTheGameWindow_ReachesKeyTyping_AndBackspaceArrivesAsBack()
    {
        GraphicsThread.Run(game => {
        var typing = new KeyTyping(game);
        uint window = SDL.SDL_GetWindowID(game.Window.Handle);

        // SDL sends typed text as UTF-8; "é" is C3 A9.
        var text = new SDL.SDL_Event();
        text.text.type = SDL.SDL_TEXTINPUT;
        text.text.windowID = window;
        text.text.text[0] = 0xC3;
        text.text.text[1] = 0xA9;
        SDL.SDL_PushEvent(ref text);

        Assert.Equal('é', typing.GetKey(KeyState.Pressed)?.Char);

        // TextBlock deletes on the typed Back key, which SDL sends as a key press only.
        var back = new SDL.SDL_Event();
        back.key.type = SDL.SDL_KEYDOWN;
        back.key.windowID = window;
        back.key.keysym.sym = SDL.SDLK_BACKSPACE;
        SDL.SDL_PushEvent(ref back);

        Assert.Equal(KeyState.Pressed, typing.GetKeyState('\b'));
        });
    }

    [Fact]
    public unsafe void TextTypedWithinOneFrame_ReachesTheTextBox_OneCharacterEachFrame()
    {
        GraphicsThread.Run(game => {
        var typing = new KeyTyping(game);
        var text = new SDL.SDL_Event();
        text.text.type = SDL.SDL_TEXTINPUT;
        text.text.windowID = SDL.SDL_GetWindowID(game.Window.Handle);
        text.text.text[0] = (byte)'a';
        text.text.text[1] = (byte)'l';
        text.text.text[2] = (byte)'l';
        SDL.SDL_PushEvent(ref text);

        // TextBlock.Type reads the first pressed character after each Update.
        foreach (char c in "all") {
            typing.Update();
            Assert.Equal(c, typing.GetKey(KeyState.Pressed, 30)?.Char);
        }
        });
    }
}
