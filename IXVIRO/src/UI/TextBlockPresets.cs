/*
 * Builds preset text and number input blocks: one shared look, focus and hover sounds, and pointer
 * changes. Each typed GetNumber overload wraps the private string-based GetNumber and binds the
 * block to a getter/setter pair. Typed edits go out through the setter. While the block is
 * unfocused, it redisplays the getter's formatted value every update. SetUpMoreLanguages can pass
 * editing of an existing block to a window text box from the engine.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using System;
using System.Security.Policy;

namespace IXVIRO.UI
{
    public static class TextBlockPresets
    {
        /// <summary>
        /// Hands text entry to a window text box from engine.Window_control, for languages where
        /// Localization.LanguageMoreCharacters() is true. The box is created on the block's first
        /// update, not here, so the parent has a global rectangle by then. Its size and position
        /// match that rectangle, and its font size is the rectangle's zoom times 12.
        /// </summary>
        public static void SetUpMoreLanguages(JALVOTRO.UI.Control.TextBlock text_block, JALVOTRO.Engine.GameEngine engine)
        {
            text_block.OnFirstUpdate += delegate
            {
                if (!Localization.LanguageMoreCharacters())
                {
                    return;
                }
                ContentSize global = text_block.Parent.GetRectangleGlobal().global;
                engine.Window_control.AddTextBox((int)global.x, (int)global.y, (int)global.width, (int)global.height, text_block.Text, global.zoom * 12f);
            };
            text_block.OnUpdate += delegate
            {
                // While a window text box exists, the block is unselected so it does not take
                // input too.
                if (engine.Window_control.HasTextBox())
                {
                    text_block.Unselect();
                }
                // The block's text follows the window box each update; ?? keeps the current text
                // whenever GetText returns null.
                text_block.Text = engine.Window_control.GetText() ?? text_block.Text;
            };
            text_block.OnClose += delegate
            {
                // When the block closes, the box is removed and its last text is kept; a null
                // result leaves the text unchanged.
                text_block.Text = engine.Window_control.RemoveTextBox() ?? text_block.Text;
            };
        }

        /// <summary>
        /// Builds a centered, 20-character text block with a margin of 200, using the bold font
        /// unless bold is false. ContentPreset.ApplyGraphics is called with true here, while number
        /// blocks pass false.
        /// </summary>
        public static JALVOTRO.UI.Control.TextBlock Get(string text, JALVOTRO.Engine.GameEngine engine, bool bold = true)
        {
            JALVOTRO.UI.Control.TextBlock _text_block = new(bold ? MainData.Font_bold.Get(engine) : MainData.Font_default.Get(engine));
            _text_block.horizontal_alignment = JALVOTRO.UI.Control.HorizontalAlignment.Center;
            _text_block.vertical_alignment = JALVOTRO.UI.Control.VerticalAlignment.Center;
            _text_block.Margin_local = new(200);
            _text_block.Text = text;
            _text_block.character_limit = 20;
            ContentPreset.ApplyGraphics(_text_block, true);
            _text_block.OnGetFocus += delegate
            {
                MainData.Sound_button_04_press.Play();
            };
            _text_block.OnTextChange += delegate
            {
                // Only edits made while this block has focus play the press sound, so text set by
                // code on an unfocused block stays silent.
                if (_text_block.Ui != null && _text_block.Ui.Focused == _text_block)
                {
                    MainData.Sound_button_04_press.Play();
                }
            };
            _text_block.OnMouseEnter += delegate
            {
                MainData.Sound_button_04_hover.Play();
                // The text pointer is shown while hovering, and the next handler restores the
                // default pointer on leave.
                PointerControl.Set(PointerControl.PointerType.Text);
            };
            _text_block.OnMouseLeave += delegate
            {
                PointerControl.Set(PointerControl.PointerType.Default);
            };
            return _text_block;
        }

        /// <summary>
        /// Shared base for the typed overloads below, with the same setup as Get but producing a
        /// NumberBlock. Callers layer their handlers on top of these, and the handlers of one event
        /// run in the order they were added.
        /// </summary>
        private static JALVOTRO.UI.Control.NumberBlock GetNumber(string text, JALVOTRO.Engine.GameEngine engine, bool bold = true)
        {
            JALVOTRO.UI.Control.NumberBlock _text_block = new(bold ? MainData.Font_bold.Get(engine) : MainData.Font_default.Get(engine));
            _text_block.horizontal_alignment = JALVOTRO.UI.Control.HorizontalAlignment.Center;
            _text_block.vertical_alignment = JALVOTRO.UI.Control.VerticalAlignment.Center;
            _text_block.Margin_local = new(200);
            _text_block.Text = text;
            _text_block.character_limit = 20;
            ContentPreset.ApplyGraphics(_text_block, false);
            _text_block.OnGetFocus += delegate
            {
                MainData.Sound_button_04_press.Play();
            };
            _text_block.OnTextChange += delegate
            {
                if (_text_block.Ui != null && _text_block.Ui.Focused == _text_block)
                {
                    MainData.Sound_button_04_press.Play();
                }
            };
            _text_block.OnMouseEnter += delegate
            {
                MainData.Sound_button_04_hover.Play();
                PointerControl.Set(PointerControl.PointerType.Text);
            };
            _text_block.OnMouseLeave += delegate
            {
                PointerControl.Set(PointerControl.PointerType.Default);
            };
            return _text_block;
        }

        /// <summary>
        /// Binds a decimal value: typed changes go to set as GetDecimal(), and while unfocused the
        /// text shows get() cleaned to numbers_behind digits.
        /// </summary>
        public static JALVOTRO.UI.Control.NumberBlock GetNumber(decimal min, decimal max, Func<decimal> get, Action<decimal> set, JALVOTRO.Engine.GameEngine engine, int numbers_behind = 1)
        {
            JALVOTRO.UI.Control.NumberBlock _block = GetNumber(get().ToString(), engine, false);
            _block.min = min;
            _block.max = max;
            _block.OnTypedTextChange += delegate
            {
                set(_block.GetDecimal());
            };
            _block.OnGetFocus += delegate
            {
                // On focus the thousands separator is stripped, so the user edits bare digits; for
                // example "1,250.5" becomes "1250.5" when the separator is a comma.
                _block.Text = _block.Text.Replace(Localization.GetOrder("thousands_separator"), "");
            };
            _block.OnUpdate += delegate
            {
                // The Ui null check skips blocks not yet attached. A focused block is never
                // overwritten, so text being typed survives until focus moves away.
                if (_block.Ui != null && _block != _block.Ui.Focused)
                {
                    _block.Text = StrConversions.CleanNumber(get(), numbers_behind);
                }
            };
            return _block;
        }

        /// <summary>
        /// Binds a float value. With percent, the typed number is the value times 1000: typed 250
        /// calls set(0.25f), and min and max are scaled to match, so 0 to 1 allows typing 0 to
        /// 1000.
        /// </summary>
        public static JALVOTRO.UI.Control.NumberBlock GetNumber(float min, float max, Func<float> get, Action<float> set, JALVOTRO.Engine.GameEngine engine, bool percent = false)
        {
            JALVOTRO.UI.Control.NumberBlock _block = GetNumber(percent ? StrConversions.Percent(get()) : get().ToString(), engine, false);
            _block.min = (decimal)min;
            _block.max = (decimal)max;
            _block.OnTypedTextChange += delegate
            {
                set(percent ? (_block.GetFloat() / 1000f) : _block.GetFloat());
            };
            _block.OnGetFocus += delegate
            {
                _block.Text = _block.Text.Replace(Localization.GetOrder("thousands_separator"), "");
            };
            if (percent)
            {
                _block.min *= 1000;
                _block.max *= 1000;
                _block.OnGetFocus += delegate
                {
                    // In percent mode the percent sign is also stripped on focus, after the
                    // thousands separator.
                    _block.Text = _block.Text.Replace("%", "");
                };
            }
            _block.OnUpdate += delegate
            {
                if (_block.Ui != null && _block != _block.Ui.Focused)
                {
                    if (percent)
                    {
                        _block.Text = StrConversions.Percent(get());
                    }
                    else
                    {
                        _block.Text = StrConversions.CleanNumber(get());
                    }
                }
            };
            return _block;
        }

        /// <summary>
        /// Binds an int value: input is limited to 6 characters, use_int is set, and typed changes
        /// go to set as GetInt().
        /// </summary>
        public static JALVOTRO.UI.Control.NumberBlock GetNumber(int min, int max, Func<int> get, Action<int> set, JALVOTRO.Engine.GameEngine engine)
        {
            JALVOTRO.UI.Control.NumberBlock _block = GetNumber(get().ToString(), engine, false);
            _block.min = (decimal)min;
            _block.max = (decimal)max;
            _block.character_limit = 6;
            _block.use_int = true;
            _block.OnTypedTextChange += delegate
            {
                set(_block.GetInt());
            };
            _block.OnGetFocus += delegate
            {
                _block.Text = _block.Text.Replace(Localization.GetOrder("thousands_separator"), "");
            };
            _block.OnUpdate += delegate
            {
                if (_block.Ui != null && _block != _block.Ui.Focused)
                {
                    _block.Text = StrConversions.CleanNumber(get());
                }
            };
            return _block;
        }

        /// <summary>
        /// Same as the int overload, but reads and writes through GetLong, also with a 6-character
        /// limit.
        /// </summary>
        public static JALVOTRO.UI.Control.NumberBlock GetNumber(long min, long max, Func<long> get, Action<long> set, JALVOTRO.Engine.GameEngine engine)
        {
            JALVOTRO.UI.Control.NumberBlock _block = GetNumber(get().ToString(), engine, false);
            _block.min = (decimal)min;
            _block.max = (decimal)max;
            _block.character_limit = 6;
            _block.use_int = true;
            _block.OnTypedTextChange += delegate
            {
                set(_block.GetLong());
            };
            _block.OnGetFocus += delegate
            {
                _block.Text = _block.Text.Replace(Localization.GetOrder("thousands_separator"), "");
            };
            _block.OnUpdate += delegate
            {
                if (_block.Ui != null && _block != _block.Ui.Focused)
                {
                    _block.Text = StrConversions.CleanNumber(get());
                }
            };
            return _block;
        }
    }
}
