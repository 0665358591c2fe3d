// Replacement for SharpFont (not served): the FreeType flag and tag values FreeFont passes and reads (LoadFlags, LoadTarget, RenderMode, GlyphFormat).
namespace SharpFont;

[Flags]
public enum LoadFlags
{
    NoBitmap = 1 << 3
}

/// <summary>FT_LOAD_TARGET_XXX: the hinting target, held in bits 16..19 of the load flags.</summary>
public enum LoadTarget
{
    Normal = 0
}

public enum RenderMode
{
    Normal = 0
}

/// <summary>FT_Glyph_Format: four characters packed as a big-endian tag.</summary>
public enum GlyphFormat : uint
{
    None = 0,
    Composite = 0x636f6d70, // 'comp'
    Bitmap = 0x62697473,    // 'bits'
    Outline = 0x6f75746c,   // 'outl'
    Plotter = 0x706c6f74    // 'plot'
}
