using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Utility;
using PriraVio.Image;
using PriraVio.Utility;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;

namespace JALVOTRO.Drawing.FreeType {
    /// <summary>Represents a Font using the FreeType to generate a texture and draw on it.</summary>
    public class FreeFontSystem : IFont, IDisposable {
        /// <summary>Gets the current loaded font.</summary>
        public FreeFont Font { get; private set; }

        /// <summary>Whether the texture lacks space to add a glyph. To bypass this reload with more space.</summary>
        public bool Lacks_space { get; private set; }
        private DrawTexture draw_texture;
        private DynamicRectTree atlas_tree;
        private GlyphCollection glyphs;

        /// <summary>Defines a placeholder character to be used the glyph is missing.</summary>
        public char char_default = '?';

        /// <summary>Used for monospacing glyphs, this is used instead as the next glyph type.</summary>
        public char mono_space = ' ';

        /// <summary>The offset this font will be kerned.</summary>
        public Vector2 offset;

        /// <summary>Gets the fallback fonts searched when this font lacks a glyph.</summary>
        public FreeFont[] Fallback { get; private set; }

        /// <summary>Gets the atlas texture for this font.</summary>
        public TextureData Atlas { get; private set; }

        /// <summary>Defines the next font to be used when switching fonts using the coded markup.</summary>
        public IFont New { get; set; }

        /// <summary>Gets the line spacing of this font.</summary>
        public float Line_spacing { get { return line_spacing; } }

        /// <summary>Gets the character spacing of this font.</summary>
        public float Spacing { get { return character_spacing; } }

        /// <summary>Gets the resolution of the glyph textures.</summary>
        public float Resolution { get { return Font.Resolution; } }

        /// <summary>Gets whether this font is loaded or not.</summary>
        public bool Loaded { get { return Atlas != null; } }

        /// <summary>Gets the size this font is scaled at.</summary>
        public int Size { get { return Font.Scale; } }

        /// <summary>Defines the spacing between lines.</summary>
        public float line_spacing;

        /// <summary>Defines the spacing between each glyph.</summary>
        public float character_spacing;

        /// <summary>Defines the spacing between paragraphs.</summary>
        public float paragraph_spacing;

        /// <summary>Defines the shadow effect applied on each glyph. A value of 0 means no shadow, and values higher than 1 exaggerates the shadow.</summary>
        public float shadow;

        /// <summary>The Font minimum resolution. If set to 1 it is fully vectorial, lowering it makes the Font blurrier.</summary>
        public float min_resolution = 1;

        /// <summary>Defines a call to measure the a special functionality using the coded markup. The first parameter is the character code and the second is the measuredment.</summary>
        public Func<object, float, int> code_measure;

        /// <summary>Defines a call when the coded markup requests a special character. The first parameter and the last is the function for drawing, the second the character, the third are the coordinates where to draw and the fourth is the vertical distance from the center in which to draw at full scale.</summary>
        public Action<Action<DrawTexture, VertexPositionColorTexture[]>, object, Vector2, float, float, float> code_draw;

        /// <summary>Initializes the font from a file.</summary>
        /// <param name="path">The font path</param>
        /// <param name="size">The font size.</param>
        /// <param name="resolution">The resolution of the glyphs textures.</param>
        public FreeFontSystem(string path, int size, float resolution = 1f) {
            this.line_spacing = size;
            Font = new FreeFont(path, size, resolution);
        }

        /// <summary>Initializes the font from a memory array.</summary>
        /// <param name="file">The font in bytes.</param>
        /// <param name="size">The font size.</param>
        /// <param name="resolution">The resolution of the glyphs textures.</param>
        public FreeFontSystem(byte[] file, int size, float resolution = 1f) {
            this.line_spacing = size;
            Font = new FreeFont(file, size, resolution);
        }

        /// <summary>Changes the resolution of the texture where the glyph are drawn. Reloads the texture, which clears the generated glyphs.</summary>
        /// <param name="device">Device which shall load the texture.</param>
        /// <param name="resolution">The Font resolution in pixels per unit.</param>
        /// <param name="force">Whether this function shall run regardless.</param>
        public void SetResolution(GraphicsDevice device, float resolution, bool force = false) {
            if (resolution < min_resolution) {
                resolution = min_resolution;
            }

            // Snaps the resolution down to a multiple of 1/64, so that nearby requests compare
            // equal below and do not trigger a reload. For example, 1.37 becomes 87/64 = 1.359375.
            resolution = ((int)(resolution * 64)) / 64f;

            // if should not load
            if (!force && (!Loaded || resolution == Font.Resolution)) {
                return;
            }

            // Converts the current atlas width to resolution-independent units, rounding to the
            // nearest whole number, and then scales it to the new resolution. For example, a 1024
            // px atlas at resolution 2 gives 512, and at resolution 1.5 that becomes 768 px.
            int atl = (int)(Atlas.Width / Font.Resolution + 0.5f);
            atl = (int)(atl * resolution);

            // The resolution must be applied before Load, so that glyphs rasterized afterwards
            // match the new atlas size.
            Font.SetResolution(resolution);

            // Load returns early while an atlas exists, so Unload must come first. This also drops
            // every cached glyph, and they are rasterized again on demand.
            Unload();
            Load(device, atl);

            // Fallback fonts must share the main font's resolution, because their glyph metrics
            // are divided by Font.Resolution when drawn.
            if (Fallback != null) {
                for (int f = 0; f < Fallback.Length; f++) {
                    Fallback[f].SetResolution(resolution);
                }
            }
        }

        /// <summary>Increases the texture size this font uses to store each glyph, <b>may modify texture coordinates of</b> <see cref="DrawTexture"/>, making it not bachable.</summary>
        /// <param name="device">Device which shall load the texture.</param>
        public void IncreaseSize(GraphicsDevice device) {
            // Doubles the side length, which gives four times the area. All existing glyphs are
            // discarded and placed again lazily at new texture coordinates.
            int atl = Atlas.Width * 2;

            Unload();
            Load(device, atl);

            if (Fallback != null) {
                for (int s = 0; s < Fallback.Length; s++) {
                    // Resolution itself has not changed, but fallbacks are resynchronised so that
                    // their rasterization matches the main font.
                    Fallback[s].SetResolution(Resolution);
                }
            }

            // Cleared only after the larger atlas exists. Glyphs that failed before will be
            // retried, because they were never cached.
            Lacks_space = false;
        }
        /// <summary>Used to reload the font texture. Rerendering all characters.</summary>
        /// <param name="device">Device which shall load the texture.</param>
        public void Reload(GraphicsDevice device) {
            SetResolution(device, Font.Resolution, true);
        }

        /// <summary>Attempts to dynamically load the FreeType 6 Library, which is required to run the graphics driver.</summary>
        /// <returns>Whether the library is now loaded or not.</returns>
        public static bool TryLoadFreeType6() {
            char ds = Path.DirectorySeparatorChar;
            // Paths are tried in this order, and the first library that loads wins.
            return SystemHelp.TryLoadLibrary($"freetype6{ds}freetype6.dll") ||
                   SystemHelp.TryLoadLibrary($"freetype6{ds}26msvc12{ds}freetype6.dll") ||
                   SystemHelp.TryLoadLibrary($"freetype6{ds}26msvc11{ds}freetype6.dll") ||
                   SystemHelp.TryLoadLibrary($"freetype6{ds}26msvc10{ds}freetype6.dll") ||
                   SystemHelp.TryLoadLibrary($"freetype6{ds}26msvc9{ds}freetype6.dll") ||
                   SystemHelp.TryLoadLibrary("libfreetype.so.6");
        }

        /// <summary>Loads the render array formed by the rasterized glyphs. Allows drawing and measurements.</summary>
        /// <param name="device">The device on which it shall load the texture.</param>
        /// <param name="atlas_size">The size of the texture in pixels.</param>
        public void Load(GraphicsDevice device, int atlas_size) {
            // Calling Load again is a no-op. To change the atlas size, call Unload first.
            if (Loaded) {
                return;
            }

            var tex = GraphicsWrap.Get(device, atlas_size, SurfaceFormat.Color);
            Atlas = new TextureData(tex);
            draw_texture = new DrawTexture(Atlas);

            atlas_tree = new DynamicRectTree(new AtlasRectangle(0, 0, atlas_size, atlas_size));
            // Placement granularity inside the atlas tree.
            atlas_tree.block_size = 4;

            glyphs = new GlyphCollection();
        }


        /// <summary>Preloads the draw of all fonts up to this range. It asserts that all values of that character are set up and ready to draw.</summary>
        /// <param name="start">The first character in the range.</param>
        /// <param name="end">The last character in the range (inclusive)</param>
        public void Preload(int start, int end) {
            // The end value is inclusive. Each value is cast to char, so only values up to 0xFFFF
            // map to distinct characters.
            for (; start <= end; start++) {
                LoadGlyph((char)start);
            }
        }

        /// <summary>Unloads the font texture. Dropping all values and the draw from memory.</summary>
        public void Unload() {
            // Fallback fonts and the main FreeFont stay alive here. Only the atlas state is
            // released.
            if (Atlas != null) {
                Atlas.Dispose();
            }

            draw_texture = null;
            Atlas = null;
            atlas_tree = null;
            glyphs = null;
        }

        /// <summary>Adds a font to be searched if this one lacks said character when rasterizing for the texture. To be used when fonts don't prioritize code point coverage.</summary>
        /// <param name="path">The font path</param>
        /// <param name="size">The font size.</param>
        /// <param name="resolution">The resolution of the glyphs textures.</param>
        public void AddFallback(string path, int size, float resolution) {
            if (Fallback == null) {
                Fallback = new FreeFont[] { new FreeFont(path, size, resolution) };
                return;
            }

            // Builds a new array instead of resizing in place, so a caller still holding the old
            // array keeps a consistent view.
            var new_arr = new FreeFont[Fallback.Length + 1];
            Fallback.CopyTo(new_arr, 0);
            new_arr[Fallback.Length] = new FreeFont(path, size, resolution);
            Fallback = new_arr;
        }

        /// <summary>Adds a font to be searched if this one lacks said character when rasterizing for the texture. To be used when fonts don't prioritize code point coverage.</summary>
        /// <param name="file">The font in bytes.</param>
        /// <param name="size">The font size.</param>
        /// <param name="resolution">The resolution of the glyphs textures.</param>
        public void AddFallback(byte[] file, int size, float resolution) {
            if (Fallback == null) {
                Fallback = new FreeFont[] { new FreeFont(file, size, resolution) };
                return;
            }

            var new_arr = new FreeFont[Fallback.Length + 1];
            Fallback.CopyTo(new_arr, 0);
            new_arr[Fallback.Length] = new FreeFont(file, size, resolution);
            Fallback = new_arr;
        }

        /// <summary>Clears the list of fallback fonts. <b>Does not</b> impact the current glyphs.</summary>
        public void ClearFallback() {
            // After this call, glyphs that are already cached keep their atlas pixels. Only new
            // rasterizations stop searching the fallbacks.
            if (Fallback != null) {
                for (int f = 0; f < Fallback.Length; f++) {
                    if (Fallback[f] != null) {
                        Fallback[f].Dispose();
                    }
                }
            }

            Fallback = null;
        }

        /// <summary>Disposes the font texture and all fallback fonts.</summary>
        public void Dispose() {
            Unload();
            // The atlas is released before the fonts are disposed. The fonts are not used by
            // Unload.
            Font.Dispose();
            ClearFallback();
        }

        /// <summary>Draws a text formed by glyphs on the texture atlas, returns the corresponding measure.</summary>
        /// <param name="layer">Collector class which will contain the vertex data.</param>
        /// <param name="text">The text in UTF-8 encoding.</param>
        /// <param name="position">Definies the relative position of the top-left character position.</param>
        /// <param name="color">The color of the glyph.</param>
        /// <param name="scale">Defines the font scale. A value of 1 means the font size of 48.</param>
        /// <param name="not_trimmed">Whether the left side of the first character shall be respected.</param>
        /// <param name="markup">Whether to use markup encoding in the string.</param>
        /// <param name="height">The index of this string in the depth of the screen, the closer to 0 this value is the closer it gets to the camera.</param>
        /// <returns>The measure of the resulting string.</returns>
        public Vector2 DrawString(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1, bool not_trimmed = true, bool markup = true, float height = 0) {
            return DrawString(layer.Add, text, position, color, scale, not_trimmed, markup, height);
        }

        /// <summary>Draws a text formed by glyphs on the texture atlas and makes it aligned with the center, returns the corresponding measure.</summary>
        /// <param name="layer">Collector class which will contain the vertex data.</param>
        /// <param name="text">The text in UTF-8 encoding.</param>
        /// <param name="position">Definies the relative position of the middle character position.</param>
        /// <param name="color">The color of the glyph.</param>
        /// <param name="scale">Defines the font scale. A value of 1 means the font size of 48.</param>
        /// <param name="not_trimmed">Whether the left side of the first character shall be respected.</param>
        /// <param name="markup">Whether to use markup encoding in the string.</param>
        /// <param name="height">The index of this string in the depth of the screen, the closer to 0 this value is the closer it gets to the camera.</param>
        /// <returns>The measure of the resulting string.</returns>
        public Vector2 DrawStringCenter(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1, bool not_trimmed = true, bool markup = true, float height = 0) {
            // Centres on both axes using the full multi-line measure, including the final line's
            // height.
            position -= MeasureString(text, scale, not_trimmed, markup) / 2;
            return DrawString(layer.Add, text, position, color, scale, not_trimmed, markup, height);
        }

        /// <summary>Draws a text formed by glyphs on the texture atlas, returns the corresponding measure.</summary>
        /// <param name="layer">Collector class which will contain the vertex data.</param>
        /// <param name="text">The text in UTF-8 encoding.</param>
        /// <param name="position">Definies the relative position of the top-left character position.</param>
        /// <param name="color">The color of the glyph.</param>
        /// <param name="scale">Defines the font scale. A value of 1 means the font size of 48.</param>
        /// <param name="not_trimmed">Whether the left side of the first character shall be respected.</param>
        /// <param name="markup">Whether to use markup encoding in the string.</param>
        /// <param name="height">The index of this string in the depth of the screen, the closer to 0 this value is the closer it gets to the camera.</param>
        /// <returns>The measure of the resulting string.</returns>
        public Vector2 DrawString(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1, bool not_trimmed = true, bool markup = true, float height = 0) {
            return DrawString(layer.Add, text, position, color, scale, not_trimmed, markup, height);
        }

        /// <summary>Draws a text formed by glyphs on the texture atlas and makes it aligned with the center, returns the corresponding measure.</summary>
        /// <param name="layer">Collector class which will contain the vertex data.</param>
        /// <param name="text">The text in UTF-8 encoding.</param>
        /// <param name="position">Definies the relative position of the middle character position.</param>
        /// <param name="color">The color of the glyph.</param>
        /// <param name="scale">Defines the font scale. A value of 1 means the font size of 48.</param>
        /// <param name="not_trimmed">Whether the left side of the first character shall be respected.</param>
        /// <param name="markup">Whether to use markup encoding in the string.</param>
        /// <param name="height">The index of this string in the depth of the screen, the closer to 0 this value is the closer it gets to the camera.</param>
        /// <returns>The measure of the resulting string.</returns>
        public Vector2 DrawStringCenter(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1, bool not_trimmed = true, bool markup = true, float height = 0) {
            position -= MeasureString(text, scale, not_trimmed, markup) / 2;
            return DrawString(layer.Add, text, position, color, scale, not_trimmed, markup, height);
        }

        /// <summary>Draws a text formed by glyphs on the texture atlas, returns the corresponding measure.</summary>
        /// <param name="add">Collector class which will contain the vertex data.</param>
        /// <param name="text">The text in UTF-8 encoding.</param>
        /// <param name="position">Definies the relative position of the top-left character position.</param>
        /// <param name="color">The color of the glyph.</param>
        /// <param name="scale">Defines the font scale. A value of 1 means the font size of 48.</param>
        /// <param name="not_trimmed">Whether the left side of the first character shall be respected.</param>
        /// <param name="markup">Whether to use markup encoding in the string.</param>
        /// <param name="height">The index of this string in the depth of the screen, the closer to 0 this value is the closer it gets to the camera.</param>
        /// <returns>The measure of the resulting string.</returns>
        public Vector2 DrawString(Action<DrawTexture, VertexPositionColorTexture[]> add, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1, bool not_trimmed = true, bool markup = true, float height = 0) {
            if (text == null || !Loaded) {
                return Vector2.Zero;
            }

            // The offset is given in unscaled units, so it grows with scale just like the glyphs
            // do.
            position += offset * scale;

            Vector2 measure = Vector2.Zero;
            bool not_trimmed_ = not_trimmed;
            bool word_wrap = false;

            GlyphRef gr = new GlyphRef();

            // One four-vertex array is reused for every glyph. The add callback must copy the
            // vertices before it returns, or the next glyph will overwrite them.
            VertexPositionColorTexture[] array = new VertexPositionColorTexture[4];

            // These refs alias the array elements, so assigning a colour through them changes the
            // vertices passed to add.
            ref VertexPositionColorTexture top_l = ref array[0];
            ref VertexPositionColorTexture top_r = ref array[1];
            ref VertexPositionColorTexture bot_l = ref array[2];
            ref VertexPositionColorTexture bot_r = ref array[3];

            top_l.Color = top_r.Color = bot_l.Color = bot_r.Color = color;
            // Depth never changes inside the loop, so it is set once for all four corners.
            array[0].Position.Z = height;
            array[1].Position.Z = height;
            array[2].Position.Z = height;
            array[3].Position.Z = height;

            for (int i = 0; i < text.Length; i++) {
                char letter = text[i];

                // Carriage returns are ignored, so "\r\n" advances exactly one line.
                if (letter == '\r') {
                    continue;
                }

                if (letter == '\n') {
                    measure.X = 0;
                    // A raw newline counts as a paragraph break. It adds paragraph_spacing, unlike
                    // a plain markup line break.
                    measure.Y += Size + line_spacing + paragraph_spacing;
                    // The next line starts trimmed again, with its first glyph aligned by its own
                    // left bearing.
                    not_trimmed_ = true;
                    continue;
                }

                if (letter == '<' && markup) {
                    int prev_i = i;
                    MarkupCode markup_code = GetMarkup(text, ref i);

                    if (markup_code.Code_type == MarkupCode.Type.Color) {
                        // The markup colour is multiplied by the current alpha. Because color is
                        // replaced, successive colour codes compound the fade. For example, alpha
                        // 128 followed by two codes gives about 0.5 and then about 0.25.
                        color = (Color)markup_code.Buffer * (color.A / 255f);
                        top_l.Color = top_r.Color = bot_l.Color = bot_r.Color = color;
                        continue;
                    }
                    if (markup_code.Code_type == MarkupCode.Type.LineBreak) {
                        measure.X = 0;
                        // Buffer holds a bool that selects a paragraph break over a plain line
                        // break.
                        if ((bool)markup_code.Buffer) {
                            measure.Y += Size + line_spacing + paragraph_spacing;
                        } else {
                            measure.Y += Size + line_spacing;
                        }
                        not_trimmed_ = true;
                        continue;
                    }
                    if (markup_code.Code_type == MarkupCode.Type.Code) {
                        // The symbol is positioned at the vertical centre of the line. The
                        // half-size is passed in scaled coordinates.
                        code_draw?.Invoke(add, markup_code.Buffer, measure * scale + position + new Vector2(0, Size / 2f) * scale, scale, height, color.A / 255f);
                        if (code_measure != null) {
                            // The measured width is in unscaled units. The final result is
                            // multiplied by scale.
                            measure.X += code_measure(markup_code.Buffer, 1);
                        }
                        not_trimmed_ = false;
                        continue;
                    }
                    if (markup_code.Code_type == MarkupCode.Type.NoBreak) {
                        word_wrap = !word_wrap;
                        continue;
                    }
                    if (markup_code.Code_type == MarkupCode.Type.None) {
                        // When the text is not a valid code, the '<' falls through and is drawn as
                        // an ordinary glyph.
                        i = prev_i;
                    }
                }

                gr.glyph = letter;
                var glyph = this[gr];

                // At the start of a line, x is reset to the glyph's left bearing, clamped to be
                // non-negative, instead of adding spacing. This applies only when monospacing is
                // off.
                if (not_trimmed_ && mono_space == ' ') {
                    measure.X = Max(0, glyph.LeftSideBearing / Font.Resolution);
                    not_trimmed_ = false;
                } else {
                    measure.X += Spacing;
                }

                // measure is kept in unscaled font units. Atlas pixel metrics are divided by
                // Font.Resolution to convert them. For example, at resolution 2, a glyph 40 px
                // wide occupies 20 units.
                Vector2 p = measure * scale;

                // Cropping.Y holds the drop from the line top to the glyph's top edge, so glyphs
                // share a baseline.
                p.X += glyph.Cropping.X * scale / Font.Resolution;
                p.Y += glyph.Cropping.Y * scale / Font.Resolution;

                p += position;

                // Converts atlas pixel bounds to 0–1 UV coordinates using the atlas texel size.
                Vector4 tex_cor = new Vector4(
                       glyph.BoundsInTexture.Left * Atlas.Texel_width,
                       glyph.BoundsInTexture.Top * Atlas.Texel_height,
                       glyph.BoundsInTexture.Right * Atlas.Texel_width,
                       glyph.BoundsInTexture.Bottom * Atlas.Texel_height
                       );

                // Vertex order is top-left, top-right, bottom-left, bottom-right. The collector is
                // expected to use this order.
                array[0].TextureCoordinate.X = tex_cor.X;
                array[0].TextureCoordinate.Y = tex_cor.Y;
                array[1].TextureCoordinate.X = tex_cor.Z;
                array[1].TextureCoordinate.Y = tex_cor.Y;
                array[2].TextureCoordinate.X = tex_cor.X;
                array[2].TextureCoordinate.Y = tex_cor.W;
                array[3].TextureCoordinate.X = tex_cor.Z;
                array[3].TextureCoordinate.Y = tex_cor.W;

                array[0].Position.X = p.X;
                array[0].Position.Y = p.Y;
                array[1].Position.X = p.X + glyph.BoundsInTexture.Width * scale / Font.Resolution;
                array[1].Position.Y = p.Y;
                array[2].Position.X = p.X;
                array[2].Position.Y = p.Y + glyph.BoundsInTexture.Height * scale / Font.Resolution;
                array[3].Position.X = p.X + glyph.BoundsInTexture.Width * scale / Font.Resolution;
                array[3].Position.Y = p.Y + glyph.BoundsInTexture.Height * scale / Font.Resolution;

                add(draw_texture, array);

                // With monospacing, the advance comes from the mono_space glyph, while the drawn
                // quad still comes from the real glyph.
                if (mono_space != ' ') {
                    gr.glyph = mono_space;
                    glyph = this[gr];
                }

                measure.X += (glyph.Width + glyph.RightSideBearing) / Font.Resolution;

            }

            // Only the position of the last pen is returned, not the widest line.
            return measure * scale;
        }

        /// <summary>Parses where a markup code's ends.</summary>
        /// <param name="text">The text read bracket should be parsed.</param>
        /// <param name="pos">Current position in the bracket index (<see cref="int"/>). Its value will be modified to the new position in the array after reading the new brackets, can pass by reference.</param>
        public static MarkupCode GetMarkup(ReadOnlySpan<char> text, ref int pos) {
            // A code must start with "<!". Anything else, including a '<' at the very end of the
            // text, yields an empty None code and leaves pos unchanged.
            if (pos == text.Length || pos + 1 >= text.Length || text[pos + 1] != '!') {
                return new MarkupCode();
            }

            int end = pos + 2;
            int count = 0;
            // Nested '<' and '>' pairs are balanced, so a code may contain bracketed text. When no
            // closing '>' is found, end stops at text.Length.
            for (; end < text.Length; end++) {
                if (text[end] == '>') {
                    if (count == 0) {
                        break;
                    } else { count--; }
                } else if (text[end] == '<') {
                    count++;
                }
            }

            // At least one character is required between "<!" and '>'. "<!>" is not a code.
            if (end - pos > 2) {
                var markup_code = MarkupCode.Get(text.Slice(pos + 2, end - pos - 2));

                if (markup_code.Code_type == MarkupCode.Type.None) {
                    return new MarkupCode();
                }

                // pos is left on the closing '>', so the caller's i++ resumes on the next
                // character.
                pos = end;
                return markup_code;
            }

            return new MarkupCode();
        }

        /// <summary>Draws a text formed by glyphs on the texture atlas, but limited to a certain width, throwing away any part out of bounds. Returns the required measure for the whole string.</summary>
        /// <param name="layer">Sprite collector class which will contain the vertex data.</param>
        /// <param name="text">The text in UTF-8 encoding.</param>
        /// <param name="position">Definies the relative position of the top-left character position.</param>
        /// <param name="color">The color of the glyph.</param>
        /// <param name="width">The width of the box in unscaled units. Due to kerning and rounding always expect the final draw to be somewhat different from the parameter.</param>
        /// <param name="scale">Defines the font scale. A value of 1 means the font size of 48.</param>
        /// <param name="not_trimmed">Whether the left side of the first character shall be respected.</param>
        /// <param name="markup">Whether to use markup encoding in the string.</param>
        /// <param name="height">The index of this string in the depth of the screen, the closer to 0 this value is the closer it gets to the camera. Strings that don't fit on the screen are dismissed, and will not raise an error by being at the same height as another string.</param>
        /// <returns>The measure of the resulting string. Based on <paramref name="width"/> and the kerning information such as spacing between each character and line. It may not always be exact due to rounding.</returns>
        public Vector2 DrawLimitedString(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, int width, float scale = 1, bool not_trimmed = true, bool markup = true, float height = float.MaxValue) {
            return DrawLimitedString(layer.Add, text, position, color, width, scale, not_trimmed, markup, height);
        }

        /// <summary>Draws a text formed by glyphs on the texture atlas, but limited to a certain width, throwing away any part out of bounds. Returns the required measure for the whole string.</summary>
        /// <param name="layer">Sprite collector class which will contain the vertex data.</param>
        /// <param name="text">The text in UTF-8 encoding.</param>
        /// <param name="position">Definies the relative position of the top-left character position.</param>
        /// <param name="color">The color of the glyph.</param>
        /// <param name="width">The width of the box in unscaled units. Due to kerning and rounding always expect the final draw to be somewhat different from the parameter.</param>
        /// <param name="scale">Defines the font scale. A value of 1 means the font size of 48.</param>
        /// <param name="not_trimmed">Whether the left side of the first character shall be respected.</param>
        /// <param name="markup">Whether to use markup encoding in the string.</param>
        /// <param name="height">The index of this string in the depth of the screen, the closer to 0 this value is the closer it gets to the camera. Strings that don't fit on the screen are dismissed, and will not raise an error by being at the same height as another string.</param>
        /// <returns>The measure of the resulting string. Based on <paramref name="width"/> and the kerning information such as spacing between each character and line. It may not always be exact due to rounding.</returns>
        public Vector2 DrawLimitedString(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, int width, float scale = 1, bool not_trimmed = true, bool markup = true, float height = float.MaxValue) {
            return DrawLimitedString(layer.Add, text, position, color, width, scale, not_trimmed, markup, height);
        }

        /// <summary>Draws a text formed by glyphs on the texture atlas, but limited to a certain width, throwing away any part out of bounds. Returns the required measure for the whole string.</summary>
        /// <param name="add">Sprite collector class which will contain the vertex data.</param>
        /// <param name="text">The text in UTF-8 encoding.</param>
        /// <param name="position">Definies the relative position of the top-left character position.</param>
        /// <param name="color">The color of the glyph.</param>
        /// <param name="width">The width of the box in unscaled units. Due to kerning and rounding always expect the final draw to be somewhat different from the parameter.</param>
        /// <param name="scale">Defines the font scale. A value of 1 means the font size of 48.</param>
        /// <param name="not_trimmed">Whether the left side of the first character shall be respected.</param>
        /// <param name="markup">Whether to use markup encoding in the string.</param>
        /// <param name="height">The index of this string in the depth of the screen, the closer to 0 this value is the closer it gets to the camera. Strings that don't fit on the screen are dismissed, and will not raise an error by being at the same height as another string.</param>
        /// <returns>The measure of the resulting string. Based on <paramref name="width"/> and the kerning information such as spacing between each character and line. It may not always be exact due to rounding.</returns>
        public Vector2 DrawLimitedString(Action<DrawTexture, VertexPositionColorTexture[]> add, ReadOnlySpan<char> text, Vector2 position, Color color, int width, float scale = 1, bool not_trimmed = true, bool markup = true, float height = float.MaxValue) {
            if (text == null || !Loaded) {
                return Vector2.Zero;
            }

            position += offset * scale;

            Vector2 measure = Vector2.Zero;
            bool not_trimmed_ = not_trimmed;
            bool word_wrap = false;
            bool no_break = false;

            GlyphRef gr = new GlyphRef();

            VertexPositionColorTexture[] array = new VertexPositionColorTexture[4];

            ref VertexPositionColorTexture top_l = ref array[0];
            ref VertexPositionColorTexture top_r = ref array[1];
            ref VertexPositionColorTexture bot_l = ref array[2];
            ref VertexPositionColorTexture bot_r = ref array[3];

            top_l.Color = top_r.Color = bot_l.Color = bot_r.Color = color;

            for (int i = 0; i < text.Length; i++) {
                char letter = text[i];

                if (letter == '\r') {
                    continue;
                }

                if (letter == '\n') {
                    measure.X = 0;
                    measure.Y += Size + line_spacing + paragraph_spacing;
                    // Stops as soon as the next full line would pass height. This early return is
                    // not multiplied by scale.
                    if (measure.Y + Size + line_spacing > height) {
                        return measure;
                    }
                    not_trimmed_ = true;
                    continue;
                }

                if (letter == '<' && markup) {
                    int prev_i = i;
                    MarkupCode markup_code = GetMarkup(text, ref i);

                    if (markup_code.Code_type == MarkupCode.Type.Color) {
                        color = (Color)markup_code.Buffer * (color.A / 255f);
                        top_l.Color = top_r.Color = bot_l.Color = bot_r.Color = color;
                        continue;
                    }
                    if (markup_code.Code_type == MarkupCode.Type.LineBreak) {
                        measure.X = 0;
                        if ((bool)markup_code.Buffer) {
                            measure.Y += Size + line_spacing + paragraph_spacing;
                        } else {
                            measure.Y += Size + line_spacing;
                        }
                        if (measure.Y + Size + line_spacing > height) {
                            return measure;
                        }
                        not_trimmed_ = true;
                        continue;
                    }
                    if (markup_code.Code_type == MarkupCode.Type.Code) {
                        int cm = 0;
                        if (code_measure != null) {
                            cm = code_measure(markup_code.Buffer, 1);
                        }
                        // A symbol that would pass the width starts a new line before it is drawn.
                        // The comparison uses unscaled units.
                        if (cm + measure.X > width) {
                            measure.X = 0;
                            measure.Y += Size + line_spacing;
                            if (measure.Y + Size + line_spacing > height) {
                                return measure;
                            }
                        }
                        // The depth argument is 0 here, not height.
                        code_draw?.Invoke(add, markup_code.Buffer, measure * scale + position + new Vector2(0, Size / 2f) * scale, scale, 0, color.A / 255f);
                        measure.X += cm;
                        not_trimmed_ = false;
                        continue;
                    }
                    if (markup_code.Code_type == MarkupCode.Type.NoBreak) {
                        // The NoBreak code toggles, so codes in pairs enclose text that must not
                        // wrap.
                        no_break = !no_break;
                        continue;
                    }
                    if (markup_code.Code_type == MarkupCode.Type.None) {
                        i = prev_i;
                    }
                }

                // word_wrap is set after a break character. The next word is measured once, before
                // its first glyph, to decide whether it needs a new line.
                if (word_wrap) {
                    word_wrap = false;

                    // The scale is 1 because both measure.X and width are in unscaled units.
                    if (!WordFits(gr, text, width, i, measure.X, 1, markup, no_break)) {
                        measure.X = 0;
                        measure.Y += Size + line_spacing;
                        if (measure.Y + Size + line_spacing > height) {
                            return measure;
                        }
                        not_trimmed_ = true;
                    }
                }

                // The flag is raised after the current character is handled, so the break check
                // applies to the following word.
                if (CanSplitAfter(letter, no_break)) {
                    word_wrap = true;
                }

                gr.glyph = letter;
                var glyph = this[gr];

                if (not_trimmed_ && mono_space == ' ') {
                    measure.X = Max(0, glyph.LeftSideBearing / Font.Resolution);
                    not_trimmed_ = false;
                } else {
                    measure.X += Spacing;
                }

                Vector2 p = measure * scale;

                p.X += glyph.Cropping.X * scale / Font.Resolution;
                p.Y += glyph.Cropping.Y * scale / Font.Resolution;

                p += position;

                Vector4 tex_cor = new Vector4(
                       glyph.BoundsInTexture.Left * Atlas.Texel_width,
                       glyph.BoundsInTexture.Top * Atlas.Texel_height,
                       glyph.BoundsInTexture.Right * Atlas.Texel_width,
                       glyph.BoundsInTexture.Bottom * Atlas.Texel_height
                       );

                array[0].TextureCoordinate.X = tex_cor.X;
                array[0].TextureCoordinate.Y = tex_cor.Y;
                array[1].TextureCoordinate.X = tex_cor.Z;
                array[1].TextureCoordinate.Y = tex_cor.Y;
                array[2].TextureCoordinate.X = tex_cor.X;
                array[2].TextureCoordinate.Y = tex_cor.W;
                array[3].TextureCoordinate.X = tex_cor.Z;
                array[3].TextureCoordinate.Y = tex_cor.W;

                array[0].Position.X = p.X;
                array[0].Position.Y = p.Y;
                array[1].Position.X = p.X + glyph.BoundsInTexture.Width * scale / Font.Resolution;
                array[1].Position.Y = p.Y;
                array[2].Position.X = p.X;
                array[2].Position.Y = p.Y + glyph.BoundsInTexture.Height * scale / Font.Resolution;
                array[3].Position.X = p.X + glyph.BoundsInTexture.Width * scale / Font.Resolution;
                array[3].Position.Y = p.Y + glyph.BoundsInTexture.Height * scale / Font.Resolution;

                add(draw_texture, array);

                if (mono_space != ' ') {
                    gr.glyph = mono_space;
                    glyph = this[gr];
                }

                measure.X += (glyph.Width + glyph.RightSideBearing) / Font.Resolution;
            }

            return measure * scale;
        }

        /// <summary>Calculates how big a string will be, based on how the font is loaded.</summary>
        /// <param name="text">The text in UTF-8 encoding.</param>
        /// <param name="scale">Defines the font scale. A value of 1 means the font size of 48.</param>
        /// <param name="not_trimmed">Whether the left side of the first character shall be respected.</param>
        /// <param name="markup">Whether to use markup encoding in the string.</param>
        /// <returns>The measure of the resulting string.</returns>
        public Vector2 MeasureString(ReadOnlySpan<char> text, float scale = 1, bool not_trimmed = true, bool markup = true) {
            if (text == null || !Loaded) {
                return Vector2.Zero;
            }

            Vector2 max_measure = Vector2.Zero, measure = Vector2.Zero;
            bool not_trimmed_ = not_trimmed;
            bool word_wrap = false;

            GlyphRef gr = new GlyphRef();

            for (int i = 0; i < text.Length; i++) {
                char letter = text[i];

                if (letter == '\r') {
                    continue;
                }

                if (letter == '\n') {
                    measure.X = 0;
                    measure.Y += Size + line_spacing + paragraph_spacing;
                    not_trimmed_ = true;
                    // Line heights are tracked as a running maximum. The last line's own height is
                    // added once at the end.
                    max_measure.Y = Max(max_measure.Y, measure.Y);
                    continue;
                }

                if (letter == '<' && markup) {
                    int prev_i = i;
                    MarkupCode markup_code = GetMarkup(text, ref i);

                    if (markup_code.Code_type == MarkupCode.Type.LineBreak) {
                        measure.X = 0;
                        if ((bool)markup_code.Buffer) {
                            measure.Y += Size + line_spacing + paragraph_spacing;
                        } else {
                            measure.Y += Size + line_spacing;
                        }
                        not_trimmed_ = true;
                        max_measure.Y = Max(max_measure.Y, measure.Y);
                        continue;
                    }
                    if (markup_code.Code_type == MarkupCode.Type.Code) {
                        if (code_measure != null) {
                            int t = code_measure(markup_code.Buffer, 1);
                            measure.X += t;
                            max_measure.X = Max(max_measure.X, measure.X);
                        }
                        not_trimmed_ = false;
                        continue;
                    }
                    if (markup_code.Code_type == MarkupCode.Type.NoBreak) {
                        word_wrap = !word_wrap;
                        continue;
                    }
                    // Colour codes and other recognised codes take no width and are skipped.
                    if (markup_code.Code_type != MarkupCode.Type.None) {
                        continue;
                    }
                    i = prev_i;
                }

                gr.glyph = letter;
                var glyph = this[gr];

                if (not_trimmed_ && mono_space == ' ') {
                    measure.X = Max(0, glyph.LeftSideBearing / Font.Resolution);
                    not_trimmed_ = false;
                } else {
                    measure.X += Spacing;
                }

                if (mono_space != ' ') {
                    gr.glyph = mono_space;
                    glyph = this[gr];
                }

                measure.X += (glyph.Width + glyph.RightSideBearing) / Font.Resolution;
                max_measure.X = Max(max_measure.X, measure.X);
            }

            // Adds one line height, so single-line text measures Size tall and empty text still
            // measures Size.
            max_measure.Y += Size;

            return max_measure * scale;
        }

        /// <summary>Calculates the how much horizontal space of a given width just about a width will take, limited to a certain width, throwing away any part out of bounds.</summary>
        /// <param name="text">The text in UTF-8 encoding.</param>
        /// <param name="width">The width of the box in pixels. Until that width there is guarantee a string in its limit will accept the string in its entirety.</param>
        /// <param name="scale">Defines the font scale. A value of 1 means the font size of 48.</param>
        /// <param name="not_trimmed">Whether the left side of the first character shall be respected.</param>
        /// <param name="markup">Whether to use markup encoding in the string.</param>
        /// <returns>The measure of the resulting string.</returns>
        public Vector2 MeasureLimitedString(ReadOnlySpan<char> text, int width, float scale = 1, bool not_trimmed = true, bool markup = true) {
            // A position of -1 disables the early stop.
            return MeasureLimitedString(text, width, scale, not_trimmed, markup, -1);
        }

        /// <summary>Calculates the how much horizontal space of a given width just about a width will take, limited to a certain width, throwing away any part out of bounds.</summary>
        /// <param name="text">The text in UTF-8 encoding.</param>
        /// <param name="width">The width of the box in pixels. Until that width there is guarantee a string in its limit will accept the string in its entirety.</param>
        /// <param name="scale">Defines the font scale. A value of 1 means the font size of 48.</param>
        /// <param name="not_trimmed">Whether the left side of the first character shall be respected.</param>
        /// <param name="markup">Whether to use markup encoding in the string.</param>
        /// <param name="position">The maximum position to consider. Once this position is reached the loop break. Use when you want to measure where it would cut of if stopped. Always less or equal to zero to disable.</param>
        /// <returns>The measure of the resulting string.</returns>
        public Vector2 MeasureLimitedString(ReadOnlySpan<char> text, int width, float scale, bool not_trimmed, bool markup, int position) {
            if (text == null || !Loaded) {
                return Vector2.Zero;
            }

            Vector2 max_measure = Vector2.Zero, measure = Vector2.Zero;
            bool not_trimmed_ = not_trimmed;
            bool word_wrap = false;
            bool no_break = false;

            GlyphRef gr = new GlyphRef();

            for (int i = 0; i < text.Length; i++) {
                char letter = text[i];

                if (letter == '\r') {
                    continue;
                }

                if (letter == '\n') {
                    measure.X = 0;
                    measure.Y += Size + line_spacing + paragraph_spacing;
                    not_trimmed_ = true;
                    max_measure.Y = Max(max_measure.Y, measure.Y);
                    continue;
                }

                if (letter == '<' && markup) {
                    int prev_i = i;
                    MarkupCode markup_code = GetMarkup(text, ref i);

                    if (markup_code.Code_type == MarkupCode.Type.LineBreak) {
                        measure.X = 0;
                        if ((bool)markup_code.Buffer) {
                            measure.Y += Size + line_spacing + paragraph_spacing;
                        } else {
                            measure.Y += Size + line_spacing;
                        }
                        not_trimmed_ = true;
                        max_measure.Y = Max(max_measure.Y, measure.Y);
                        // Compared against prev_i, the index of the '<', so a position pointing at
                        // the code's start returns the position after the break.
                        if (position >= 0 && prev_i == position) {
                            return measure * scale;
                        }
                        continue;
                    }
                    if (markup_code.Code_type == MarkupCode.Type.Code) {
                        int cm = 0;
                        if (code_measure != null) {
                            cm = code_measure(markup_code.Buffer, 1);
                        }
                        if (cm + measure.X > width) {
                            measure.X = 0;
                            measure.Y += Size + line_spacing;
                            max_measure.Y = Max(max_measure.Y, measure.Y);
                        }
                        // The check comes after a possible wrap, so the returned point is where
                        // the symbol would actually start.
                        if (position >= 0 && prev_i >= position) {
                            return measure * scale;
                        }
                        measure.X += cm;
                        max_measure.X = Max(max_measure.X, measure.X);
                        not_trimmed_ = false;
                        continue;
                    }
                    if (markup_code.Code_type == MarkupCode.Type.NoBreak) {
                        no_break = !no_break;
                        continue;
                    }
                    if (markup_code.Code_type != MarkupCode.Type.None) {
                        continue;
                    }
                    i = prev_i;
                }

                if (word_wrap) {
                    word_wrap = false;

                    // This wrapping mirrors DrawLimitedString, so the measure and the drawing
                    // agree on where lines break.
                    if (!WordFits(gr, text, width, i, measure.X, 1, markup, no_break)) {
                        measure.X = 0;
                        measure.Y += Size + line_spacing;
                        not_trimmed_ = true;
                        max_measure.Y = Max(max_measure.Y, measure.Y);
                    }
                }

                if (CanSplitAfter(letter, no_break)) {
                    word_wrap = true;
                }

                gr.glyph = letter;
                var glyph = this[gr];

                if (not_trimmed_ && mono_space == ' ') {
                    measure.X = Max(0, glyph.LeftSideBearing / Font.Resolution);
                    not_trimmed_ = false;
                } else {
                    measure.X += Spacing;
                }

                // Returns before the glyph's advance is added. The result is the left edge of the
                // character at that position, which is useful for caret placement.
                if (position >= 0 && i >= position) {
                    return measure * scale;
                }

                if (mono_space != ' ') {
                    gr.glyph = mono_space;
                    glyph = this[gr];
                }

                measure.X += (glyph.Width + glyph.RightSideBearing) / Font.Resolution;
                max_measure.X = Max(max_measure.X, measure.X);
            }

            // The returned height includes the height of the last line. The early returns above
            // give the pen position instead.
            max_measure.Y += Size;

            return max_measure * scale;
        }

        /// <summary>Checks if the glyph is a point where a text wrap can be performed. Came from Monogame.</summary>
        /// <param name="character">The character to be checked.</param>
        /// <param name="no_break">Whether a no break was issued prior to this character.</param>
        /// <returns>Whether a new line can be placed after this characters. </returns>
        public static bool CanSplitAfter(char character, bool no_break = false) {
            // Breaks are allowed after whitespace, separators, the CJK comma, enumeration comma
            // and full stop, any Hangul syllable (U+AC00–U+D7A3), and anything from CJK symbols
            // through Katakana (U+3000–U+30FF). These scripts have no spaces between words.
            return !no_break && (char.IsWhiteSpace(character) || char.IsSeparator(character) || character == '，' || character == '、' || character == '。' || character == ' ' || ('\uAC00' <= character && character <= '\uD7A3') || ('\u3000' <= character && character <= '\u30FF'));
        }

        private bool WordFits(GlyphRef gr, ReadOnlySpan<char> text, int width, int id, float x, float scale, bool markup, bool no_break) {
            // The starting x is truncated toward zero. This slightly favours fitting.
            x = (int)x;
            for (; id < text.Length; id++) {
                gr.glyph = text[id];

                if (gr.glyph == '\r') {
                    continue;
                }
                // The word ends at the next break point or newline. That character is not included
                // in the width.
                if (gr.glyph == '\n' || CanSplitAfter(gr.glyph, no_break)) {
                    break;
                }

                if (gr.glyph == '<' && markup) {
                    int pid = id;
                    var code_type = GetMarkup(text, ref pid);
                    // Any recognised markup code also ends the word. A symbol's width is not
                    // counted here.
                    if (code_type.Code_type != MarkupCode.Type.None) {
                        break;
                    }
                }

                SpriteFont.Glyph glyph = this[gr];

                x += Spacing;
                x += (glyph.Width + glyph.RightSideBearing) * scale / Font.Resolution;
            }

            // The comparison is strict, so a word that ends exactly on the width wraps.
            return x < width;
        }

        /// <summary>
        /// Double-checked lookup. The fast path reads without taking the outer lock. Loading
        /// happens under lock(this), so each character is rasterized once even with concurrent
        /// callers.
        /// </summary>
        private SpriteFont.Glyph GetGlypth(GlyphRef letter) {
            SpriteFont.Glyph g = glyphs.Get(letter);
            // An empty Character marks a cache miss. A glyph for '\0' itself is never found cached
            // and is reloaded on every lookup.
            if (g.Character != default) {
                return g;
            }

            lock (this) {
                // Checks again inside the lock, because another thread may have loaded the glyph
                // meanwhile.
                g = glyphs.Get(letter);
                return g.Character == default ? LoadGlyph(letter.glyph) : g;
            }
        }

        private SpriteFont.Glyph LoadGlyph(char letter) {
            var rast = Font.GetGlyph(letter);

            // Fallbacks are searched in the order they were added, and the first one with the
            // glyph wins.
            if (rast == null && Fallback != null) {
                for (int f = 0; f < Fallback.Length; f++) {
                    rast = Fallback[f].GetGlyph(letter);

                    if (rast != null) {
                        break;
                    }
                }
            }

            if (rast == null) {
                if (letter == char_default) {
                    var empty = new SpriteFont.Glyph() { Character = letter };
                    glyphs.Insert(empty);
                    return empty;
                }
                // A missing glyph reuses the placeholder's atlas area under its own character, so
                // later lookups hit the cache instead of searching the fonts again.
                var glyth = GetGlypth(new GlyphRef(char_default));
                glyth.Character = letter; /*as glyth is a struct, load_char will not modify original glyph*/
                glyphs.Insert(glyth);
                return glyth;
            }

            // Effects enlarge the bitmap. The glyph metrics below subtract that margin again, so
            // layout is unchanged.
            if (HasEffects()) {
                rast = AddEffects(rast);
            }

            SpriteFont.Glyph g = new SpriteFont.Glyph() {
                Character = letter,
                LeftSideBearing = rast.Horizontal_x_bearing,
                RightSideBearing = rast.Horizontal_advance - rast.Width - rast.Horizontal_x_bearing + (rast.Epxanded * 2),
                Width = rast.Width - (rast.Epxanded * 2),
                WidthIncludingBearings = rast.Horizontal_advance,
                Cropping = new Rectangle(0, (int)(Font.Scale * Font.Resolution - rast.Horizontal_y_bearing), 0, 0)
            };

            // Empty glyphs such as spaces take no atlas space and keep default texture bounds.
            // They only advance the pen.
            if (rast.Width == 0) {
                glyphs.Insert(g);
                return g;
            }

            // One extra pixel on each axis keeps neighbouring glyphs apart, so sampling does not
            // bleed between them.
            var tree = atlas_tree.Insert(rast.Width + 1, rast.Height + 1);

            // When the atlas is full, the glyph is not cached. It is retried on the next lookup,
            // which succeeds after IncreaseSize.
            if (tree == null) {
                Lacks_space = true;
                if (letter == char_default)
                    return new SpriteFont.Glyph() { Character = letter };
                return GetGlypth(new GlyphRef(char_default));
            }

            var ar = new Rectangle(tree.X, tree.Y, rast.Width, rast.Height);
            var data = rast.GetRGBA();
            // The pixel upload is queued as a graphics task, so this method can run off the render
            // thread.
            GraphicsWrap.AddTask(() => Atlas.Texture_safe.SetData<byte>(0, ar, data, 0, data.Length), true);
            Rectangle m = ar;
            // Texture bounds exclude the effect margin. The shadow pixels lie outside the sampled
            // rectangle.
            m.X += rast.Epxanded;
            m.Y += rast.Epxanded;
            m.Width -= rast.Epxanded * 2;
            m.Height -= rast.Epxanded * 2;
            g.BoundsInTexture = m;

            glyphs.Insert(g);
            return g;
        }

        private bool HasEffects() {
            // Shadow is the only effect. Zero or a negative value disables it.
            return shadow > 0;
        }

        private FreeGlyph AddEffects(FreeGlyph glyph) {
            // The clone is expanded by 2 pixels per side, so the shadow can spread past the
            // glyph's edges.
            FreeGlyph clone = new FreeGlyph(glyph, 2);

            if (shadow > 0) {
                AddShadow(clone);
            }

            return clone;
        }

        private void AddShadow(FreeGlyph glyph) {
            byte[] new_data = new byte[glyph.Data.Length];

            for (int i = 0; i < new_data.Length; i++) {
                _ = i % glyph.Width;
                _ = i / glyph.Width;

                int s = glyph.Data[i];

                // Sums the pixel and its eight neighbours. Indices wrap modulo the buffer length,
                // so edge pixels sample from the opposite side and rows.
                s += glyph.Data[(i - 1 - glyph.Width + new_data.Length) % new_data.Length];
                s += glyph.Data[(i - 1 + new_data.Length) % new_data.Length];
                s += glyph.Data[(i - 1 + glyph.Width + new_data.Length) % new_data.Length];
                s += glyph.Data[(i + 1 - glyph.Width + new_data.Length) % new_data.Length];
                s += glyph.Data[(i + 1 + new_data.Length) % new_data.Length];
                s += glyph.Data[(i + 1 + glyph.Width + new_data.Length) % new_data.Length];
                s += glyph.Data[(i - glyph.Width + new_data.Length) % new_data.Length];
                s += glyph.Data[(i + glyph.Width + new_data.Length) % new_data.Length];

                // The sum can reach 9 × 255 before scaling. For example, with shadow 0.5 and three
                // full neighbours, s = 765 gives 382, which is clamped to 255.
                new_data[i] = (byte)Math.Min(s * shadow, 255);
            }

            glyph.AddAlpha(new_data);
        }

        /// <summary>
        /// Plain float maximum.
        /// </summary>
        private float Max(float a, float b) {
            return a > b ? a : b;
        }

        private SpriteFont.Glyph this[GlyphRef letter] {
            get { return GetGlypth(letter); }
        }

        /// <summary>Gets the glyph of a character, loading it if needed.</summary>
        public SpriteFont.Glyph this[char letter] {
            get { return GetGlypth(new GlyphRef(letter)); }
        }

        /// <summary>
        /// Glyphs are stored by insertion order. The hash set maps a character to its index.
        /// </summary>
        private class GlyphCollection {
            private GrowArray<SpriteFont.Glyph> glyphs;
            private System.Collections.Generic.HashSet<GlyphRef> hash;

            public GlyphCollection() {
                this.glyphs = new GrowArray<SpriteFont.Glyph>(8);
                this.hash = new System.Collections.Generic.HashSet<GlyphRef>(new GlyphComparer<GlyphRef>());
            }
            /// <summary>Gets the stored glyph for the given character, or an empty glyph if none is stored.</summary>
            public SpriteFont.Glyph Get(GlyphRef find) {
                // Reads and inserts share this lock. Insert is reached only from LoadGlyph, inside
                // GetGlypth's lock(this) or Preload.
                lock (this.hash) {
                    if (this.hash.TryGetValue(find, out GlyphRef res)) {
                        return this.glyphs[res.id];
                    }
                }

                return default(SpriteFont.Glyph);
            }
            public void Insert(SpriteFont.Glyph glyph) {
                // The index is taken before Add, so it equals the position the glyph is about to
                // occupy.
                lock (this.hash) {
                    this.hash.Add(new GlyphRef(glyph.Character, this.glyphs.Count));
                    this.glyphs.Add(glyph);
                }
            }
        }
        /// <summary>
        /// Equality ignores id, so a lookup reference carrying only the character finds the stored
        /// entry with its index.
        /// </summary>
        private class GlyphComparer<T> : System.Collections.Generic.IEqualityComparer<T> where T : GlyphRef {
            public bool Equals(T a, T b) {
                return a.glyph == b.glyph;
            }

            public int GetHashCode([DisallowNull] T node) {
                return node.GetHashCode();
            }
        }
        private class GlyphRef {
            public char glyph;
            public int id;

            public GlyphRef() {
            }

            public GlyphRef(char glyph) {
                this.glyph = glyph;
            }

            public GlyphRef(char glyph, int id) {
                this.glyph = glyph;
                this.id = id;
            }

            /// <summary>
            /// Hashes by character only, consistent with GlyphComparer.
            /// </summary>
            public override int GetHashCode() {
                return glyph.GetHashCode();
            }
        }
    }
}
