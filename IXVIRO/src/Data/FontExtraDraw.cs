/*
 * Measures and draws inline tokens embedded in UI text, and places hover areas over link markers.
 * A token is a colon-separated string. "l" is underlined link-colored text, "k" and "kk" are bold
 * text with and without a hotkey panel, "c_N" is company N's logo, and any other first part names
 * a sprite. Measure reports the width a token takes, so text layout can leave room for what Draw
 * puts there. AddLinks scans a Label's or LongText's string for "<!cl:" markers and adds an
 * invisible control over each one. That control follows the text on every update and shows a
 * tooltip when the mouse rests on it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.GameWorld;
using IXVIRO.UI;
using System;
using JALVOTRO.Drawing;
using JALVOTRO.Drawing.FreeType;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using PriraVio.Utility;

namespace IXVIRO.Data
{
    public static class FontExtraDraw
    {
        /// <summary>
        /// Returns the token's width in pixels at scale; a buffer that is not a string, or a
        /// malformed token, gives 0.
        /// </summary>
        public static int Measure(object buffer, float scale)
        {
            if (buffer is not string text) return 0;
            string[] split = text.Split(":");
            if (split[0] == "l")
            {
                // Only "l:x:text" has a width, taken from the third part.
                return split.Length == 3
                    ? (int)MainData.Font_default.GetSafe().MeasureString(split[2], scale, true, true).X
                    : 0;
            }
            else if (split[0] == "k")
            {
                // Example: "k:Esc" is the bold width of "Esc" plus four content-item margins, room
                // for the panel Draw puts around it.
                return split.Length == 1
                    ? 0
                    : (int)(MainData.Font_bold.GetSafe().MeasureString(split[1], scale, true, true).X +
                        MainData.Margin_content_items * 4 * scale);
            }
            else if (split[0] == "kk")
            {
                return split.Length == 1
                    ? 0
                    : (int)MainData.Font_bold.GetSafe().MeasureString(split[1], scale, true, true).X;
            }
            else if (split[0].StartsWith("c_"))
            {
                // Logos default to 32 pixels; a second part replaces that with its integer value,
                // and either is multiplied by scale.
                float size = 32f;
                if (split.Length > 1)
                    size = int.Parse(split[1]);
                size *= scale;
                return (int)size;
            }
            else
            {
                var s = GetSprite(split[0], ref scale);
                if (s == null) return 0;
                int width = s.Width, height = s.Height;
                if (split.Length > 1)
                {
                    int size = EquationParser.GetInt(split[1]);
                    // A positive size sets the drawn height; example: a 16 by 16 sprite with size
                    // 24 at scale 1 gives scale 1.5 and width 24.
                    if (size > 0) scale *= (float)size / height;
                }
                return (int)(width * scale + 0.5f);
            }
        }

        /// <summary>
        /// position is the token's left edge and vertical center; each branch moves Y up by half of
        /// what it draws.
        /// </summary>
        public static void Draw(Action<DrawTexture, VertexPositionColorTexture[]> add, object buffer, Vector2 position, float scale, float height, float opacity)
        {
            if (buffer is not string text) return;
            string[] split = text.Split(":");
            DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> col = new();
            if (split[0] == "l" && split.Length == 3)
            {
                Vector2 text_size = MainData.Font_default.GetSafe().MeasureString(split[2], scale, false, true);
                position.Y -= text_size.Y * 0.5f;
                MainData.Font_default.GetSafe().DrawString(add, split[2], position, LabelPresets.Color_link * opacity, scale, false, true, height);

                // Moves below the text by its height plus a margin; the underline is a strip 2 *
                // scale tall and as wide as the text, ending at this Y.
                position.Y += text_size.Y + MainData.Margin_content * scale * 0.55f;
                VectorRectangle rect = new VectorRectangle(position.X, position.Y - 2 * scale, position.X + text_size.X, position.Y);
                MainData.Panel_empty.Draw(col, rect, LabelPresets.Color_link * opacity, scale);
                col.Transfer(add);
            }
            if (split[0] == "k" || split[0] == "kk")
            {
                if (split.Length == 2 && split[1] != "")
                {
                    Vector2 text_size = MainData.Font_bold.GetSafe().MeasureString(split[1], scale, false, true);
                    position.Y -= text_size.Y * 0.5f;

                    // Only "k" (one character) gets the padded hotkey panel; "kk" draws the bare
                    // text.
                    if (split[0].Length == 1)
                    {
                        VectorRectangle rect = new VectorRectangle(position.X + MainData.Margin_content_items * scale * 0.5f,
                            position.Y - MainData.Margin_content * scale * 0.75f,
                            position.X + text_size.X + MainData.Margin_content_items * scale * 3,
                            position.Y + text_size.Y + MainData.Margin_content * scale * 0.75f);
                        MainData.Panel_hotkey.Draw(col, rect, Color.White * opacity, scale);
                        col.Transfer(add);
                    }

                    if (split[0] == "k") position.X += MainData.Margin_content_items * scale * 2 - scale;

                    MainData.Font_bold.GetSafe().DrawString(add, split[1], position, LabelPresets.Color_main * opacity, scale, false, true, height);
                    // Returning keeps the sprite branch below from also running; a "k" or "kk"
                    // token without text falls through to it.
                    return;
                }
            }
            if (split[0].StartsWith("c_"))
            {
                // The number after "c_" indexes the session's companies; this cast assumes the
                // main scene is a GameScene.
                Company company = (GameEngine.Last.Main_scene as GameScene).Session.Companies[int.Parse(split[0].Replace("c_", ""))];
                // The modulo wraps any logo id into the array; a null entry draws nothing.
                GameSprite logo = MainData.Logos_back[company.Info.Logo % MainData.Logos_back.Length];
                if (logo == null) return;
                if (split.Length > 1)
                {
                    int size = EquationParser.GetInt(split[1]);
                    if (size > 0) scale *= (float)size / logo.Height;
                }
                else scale *= 32f / logo.Width;
                position.Y -= logo.Height * scale / 2;

                // The back layer in the secondary color goes first and the front layer in the main
                // color over it, at the same position and scale.
                logo.Draw(col, position, company.Info.Color_secondary * opacity, scale, height);
                logo = MainData.Logos_front[company.Info.Logo % MainData.Logos_front.Length];
                if (logo != null)
                {
                    logo.Draw(col, position, company.Info.Color_main * opacity, scale, height);
                }
                col.Transfer(add);
            }
            else
            {
                var s = GetSprite(split[0], ref scale);
                if (s == null) return;
                int height2 = s.Height;
                if (split.Length > 1)
                {
                    int size = EquationParser.GetInt(split[1]);
                    if (size > 0) scale *= (float)size / height2;
                }
                position.Y -= s.Height * scale / 2;
                s.Draw(col, position, Color.White * opacity, scale, height);
                col.Transfer(add);
            }
        }

        /// <summary>
        /// At scale 1.5 or more a "_x2" sprite is preferred if it exists, and scale is halved so it
        /// covers the same area; example: scale 2 and a 64-pixel "_x2" sprite give scale 1, the
        /// same 64 pixels a 32-pixel sprite covers at scale 2.
        /// </summary>
        private static GameSprite GetSprite(string text, ref float scale)
        {
            if (scale >= 1.5f)
            {
                var s = MainData.Data.GetSprite(text + "_x2") as GameSprite;
                if (s != null)
                {
                    scale = scale * 0.5f;
                    return s;
                }
            }
            return MainData.Data.GetSprite(text) as GameSprite;
        }

        public static bool AddLinks(Label label, ControlCollection collection, GameEngine engine)
        {
            bool added = false;
            int div = 0;
            // Stopping 8 characters before the end keeps i + 4 in range.
            for (int i = 0; i < label.Text.Length - 8; i++)
            {
                if (label.Text[i] == '<' && label.Text[i + 1] == '!' && label.Text[i + 2] == 'c' && label.Text[i + 3] == 'l' && label.Text[i + 4] == ':')
                {
                    // c counts colons, starting at 1 for the one in "<!cl:"; div counts nested '<'
                    // so their '>' does not end the marker.
                    int j = i + 5, c = 1;
                    for (; j < label.Text.Length; j++)
                    {
                        if (label.Text[j] == ':') c++;
                        else if (label.Text[j] == '>')
                        {
                            if (div == 0) break;
                            else div--;
                        }
                        else if (label.Text[j] == '<')
                        {
                            div++;
                        }
                    }
                    // A marker counts only if it closed and holds exactly one more colon; example:
                    // "<!cl:a:b>" gives c = 2 and tooltip key "a".
                    if (j < label.Text.Length && c == 2)
                    {
                        AddLink(i, j, label, collection, engine);
                        i = j;
                        added = true;
                    }
                }
            }
            return added;
        }

        private static void AddLink(int start, int end, Label label, ControlCollection collection, GameEngine engine)
        {
            ControlContainer _link = new(ContentRectangle.Zero);
            _link.Absolute_position = true;
            _link.Zoom_local = label.Zoom_local;

            string text = label.Text[start..(end + 1)];
            // Sized to the whole marker as the font measures it, with 2 and 18 pixels extra so the
            // hover area reaches around the line.
            _link.Size_local = label.Font.MeasureString(text, 1, true, true) + new Vector2(2, 18);
            _link.Mouse_visible = true;
            collection.Transfer(_link);

            _link.OnUpdate += () =>
            {
                ContentRectangle rect = label.GetRectangleGlobal();
                Vector2 pos = rect.global.Location - new Vector2(1, 8);
                // Every update puts the control at the label's corner, shifted by the width of the
                // text before the marker times zoom, so it follows moves and zoom changes.
                pos.X += label.Font.MeasureString(label.Text[..start], 1, true, true).X * _link.Zoom;

                _link.Location_local = pos;
            };

            // The part between the first and second colon is the key passed to GetGenericTooltip.
            string _tooltip = text.Split(':')[1];
            _link.OnMouseStillTime += () => GeneralTooltips.GetGenericTooltip(_link, _tooltip, engine);
        }

        public static bool AddLinks(LongText text, ControlCollection collection, GameEngine engine)
        {
            bool added = false;
            int div = 0;
            for (int i = 0; i < text.Text.Length - 8; i++)
            {
                if (text.Text[i] == '<' && text.Text[i + 1] == '!' && text.Text[i + 2] == 'c' && text.Text[i + 3] == 'l' && text.Text[i + 4] == ':')
                {
                    int j = i + 5, c = 1;
                    for (; j < text.Text.Length; j++)
                    {
                        if (text.Text[j] == ':') c++;
                        else if (text.Text[j] == '>')
                        {
                            if (div == 0) break;
                            else div--;
                        }
                        else if (text.Text[j] == '<')
                        {
                            div++;
                        }
                    }
                    if (j < text.Text.Length && c == 2)
                    {
                        AddLink(i, j, text, collection, engine);
                        i = j;
                        added = true;
                    }
                }
            }
            return added;
        }

        private static void AddLink(int start, int end, LongText text, ControlCollection collection, GameEngine engine)
        {
            ControlContainer _link = new(ContentRectangle.Zero);
            _link.Absolute_position = true;
            _link.Zoom_local = text.Zoom_local;

            string _text = text.Text[start..(end + 1)];
            _link.Size_local = text.Font.MeasureString(_text, 1, true, true) + new Vector2(2, 18);
            _link.Mouse_visible = true;
            FreeFontSystem _font = text.Font as FreeFontSystem;
            collection.Transfer(_link);

            _link.OnUpdate += () =>
            {
                ContentRectangle rect = text.GetRectangleGlobal();
                Vector2 pos = rect.global.Location - new Vector2(1, 8) * rect.global.zoom;
                // Measures the text up to start within Desired_width at the global zoom; the
                // result is added to both X and Y, so the control can land on a later line.
                Vector2 size = _font.MeasureLimitedString(text.Text.AsSpan(), text.Desired_width, rect.global.zoom, true, true, start);
                _link.Location_local = pos + size;
            };
            string _tooltip = _text.Split(':')[1];
            _link.OnMouseStillTime += () => GeneralTooltips.GetGenericTooltip(_link, _tooltip, engine);
        }
    }
}
