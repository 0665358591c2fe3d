/*
 * Reads a binary bitmap-font descriptor, whose header is the identifier "BMF" and version 3, into
 * MonoGame glyphs plus horizontal and line spacing. It then builds a Font over a texture. The
 * private constructor checks the header and then reads typed blocks until the stream ends. The
 * texture overload first re-encodes the image as DXT5. Each cast of the stream consumes the next
 * value, so the order of reads must follow the file layout exactly.
 */
using Microsoft.Xna.Framework.Graphics;
using MonoGame.Framework.Utilities;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using JALVOTRO.Drawing;
using JALVOTRO.Image.DXT;
using System;
using System.IO;

namespace JALVOTRO.Utility
{
    public class FontLoader
    {
        private Microsoft.Xna.Framework.Graphics.SpriteFont.Glyph[] glyphs;
        private float spacing;
        private float line_spacing;

        private FontLoader(ReadingStream stream)
        {
            ReadHeader(stream);

            while (!stream.End)
                ReadBlock(stream);
        }

        public static Font Load(Microsoft.Xna.Framework.Graphics.Texture2D texture, Stream stream)
        {
            var loader = new FontLoader(new ReadingStream(stream));

            return new Font(texture, loader.glyphs, loader.spacing, loader.line_spacing, '?');
        }

        /// <summary>
        /// Copies the whole decoded image into a DXT5 texture of the same size at the origin before
        /// building the font.
        /// </summary>
        public static Font Load(System.IO.Stream texture_stream, System.IO.Stream stream, GraphicsDevice device)
        {
            var tex = new TextureData(texture_stream);

            var tex2 = new DXT5(tex.Width, tex.Height);
            tex2.Write(tex, new Microsoft.Xna.Framework.Rectangle(0, 0, tex.Width, tex.Height), Microsoft.Xna.Framework.Point.Zero);
            return Load(tex2.GetTexture(device), stream);
        }

        const string compare_file_name = "BMF";
        const byte compare_file_version = 3;

        /// <summary>
        /// Throws when the first three bytes or the version byte differ from the expected values.
        /// </summary>
        private void ReadHeader(ReadingStream stream)
        {
            var name = new string(new[] { (char)(byte)stream, (char)(byte)stream, (char)(byte)stream });

            if (name != compare_file_name)
                throw new Exception("Wrong identifier.");

            var version = (byte)stream;

            if (version != compare_file_version)
                throw new Exception("Only version 3 is supported.");
        }

        /// <summary>
        /// Each block has a 1-byte type and a 4-byte length. After the handler runs, the position
        /// is set to the block end, so other block types are skipped and a handler that reads less
        /// than the block does not misalign the next one.
        /// </summary>
        private void ReadBlock(ReadingStream stream)
        {
            var block_type = (byte)stream;

            var block_length = (int)stream;

            var block_end = (int)stream.pos + block_length;

            if (block_type == 1) { ReadInfoBlock(stream); }
            else if (block_type == 2) { ReadCommongBlock(stream); }
            else if (block_type == 4) { ReadCharsBlock(stream, block_length / 20); }

            stream.pos = block_end;
        }

        /// <summary>
        /// All fields are read in file order, but only the horizontal spacing is kept as the font's
        /// spacing.
        /// </summary>
        private void ReadInfoBlock(ReadingStream stream)
        {
            var font_size = (short)stream;
            var font_bit_field = (byte)stream;
            var character_set = (byte)stream;
            var stretch = (short)stream;
            var ant_aliasing = (byte)stream;
            var padding_up = (byte)stream;
            var padding_right = (byte)stream;
            var padding_down = (byte)stream;
            var padding_left = (byte)stream;
            var horizonal_spacing = (byte)stream;
            var vertical_spacing = (byte)stream;
            var border = (byte)stream;

            spacing = horizonal_spacing;
        }

        /// <summary>
        /// The first short becomes the line spacing; the other three values are not stored.
        /// </summary>
        private void ReadCommongBlock(ReadingStream stream)
        {
            var spacing = (short)stream;
            var base_vertical = (short)stream;
            var textureWidth = (short)stream;
            var textureHeight = (short)stream;

            line_spacing = spacing;
        }

        private void ReadCharsBlock(ReadingStream stream, int length)
        {
            glyphs = new Microsoft.Xna.Framework.Graphics.SpriteFont.Glyph[length];

            for (int i = 0; i < length; i++)
            {
                // Initialiser members are evaluated in order, so the reads go: 4-byte character,
                // x, y, width and height as 2-byte values, then a 2-byte left bearing.
                glyphs[i] = new Microsoft.Xna.Framework.Graphics.SpriteFont.Glyph()
                {
                    Character = (char)(uint)stream,
                    BoundsInTexture = new Microsoft.Xna.Framework.Rectangle((ushort)stream, (ushort)stream, (ushort)stream, (ushort)stream),
                    LeftSideBearing = (short)stream,
                };

                var horizontal_shift = (short)stream;

                glyphs[i].RightSideBearing = (short)stream;
                // Skips the last 2 bytes so that every record uses exactly 20 bytes.
                stream.pos += 2;
            }
        }
    }
}
