/*
 * Wraps one FreeType library and face, loaded from a path or from bytes and sized from Scale times
 * a resolution factor. GetGlyph loads characters into the face's single glyph slot and renders
 * them, and Dispose frees the face before the library.
 */
using System;
namespace JALVOTRO.Drawing.FreeType;

public class FreeFont : IDisposable
{
    private SharpFont.Library library;
    private SharpFont.Face face;
    public SharpFont.LoadTarget load_target;
    public string Path { get; private set; }
    public int Scale { get; private set; }
    public float Resolution { get; private set; }
    
    public int Glyphs
    {
        get
        {
            return face.GlyphCount;
        }
    }
    public bool Scalable
    {
        get
        {
            return face.IsScalable;
        }
    }
    public float Line_spacing
    {
        get
        {
            // Face height is in font design units, not pixels.
            return face.Height;
        }
    }

    public FreeFont(string path, int scale, float resolution = 1f)
    {
        Path = path;
        Scale = scale;
        library = new SharpFont.Library();
        face = new SharpFont.Face(library, path);
        SetResolution(resolution);
    }

    public FreeFont(byte[] file, int scale, float resolution = 1f)
    {
        Path = "";
        Scale = scale;
        library = new SharpFont.Library();
        face = new SharpFont.Face(library, file, 0);
        SetResolution(resolution);
    }

    public void Dispose()
    {
        face.Dispose();
        library.Dispose();
    }

    public void SetResolution(float resolution)
    {
        // Rounds the scaled size to a whole value: Scale 16 with resolution 1.5 gives 24.5, stored
        // as 24.
        Resolution = (int)((Scale * resolution) + .5f);
        face.SetCharSize((SharpFont.Fixed26Dot6)0, (SharpFont.Fixed26Dot6)Resolution, 0, 100);
        // Keeps the effective factor after rounding: 24 / 16 = 1.5.
        Resolution /= Scale;
    }

    public FreeGlyph GetGlyph(char character)
    {
        // Each load overwrites the shared glyph slot, so loading and wrapping stay under one lock.
        lock (this)
        {
            var index = face.GetCharIndex(character);

            // Index 0 means the face has no glyph for this character.
            if (index == 0)
            {
                return null;
            }

            // NoBitmap skips embedded bitmaps, so the outline is loaded and then rendered below.
            face.LoadGlyph(index, SharpFont.LoadFlags.NoBitmap, load_target);

            if (face.Glyph.Format != SharpFont.GlyphFormat.Bitmap)
            {
                face.Glyph.RenderGlyph(SharpFont.RenderMode.Normal);
            }

            var bitmap = face.Glyph.Bitmap;
            var glyph = new FreeGlyph(face.Glyph, bitmap, 1);
            return glyph;
        }
    }
}
