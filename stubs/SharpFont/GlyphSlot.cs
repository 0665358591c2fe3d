// Replacement for SharpFont (not served): GlyphSlot, GlyphMetrics and FTBitmap, read from libfreetype6's FT_GlyphSlotRec in native memory.
namespace SharpFont;

public unsafe class GlyphSlot
{
    private FT.GlyphSlotRec* rec;

    internal GlyphSlot(IntPtr reference)
    {
        rec = (FT.GlyphSlotRec*)reference;
    }

    public GlyphFormat Format => rec->format;

    public GlyphMetrics Metrics => new GlyphMetrics(rec->metrics);

    /// <summary>A copy of the slot's bitmap as it is now; loading or rendering again does not change it.</summary>
    public FTBitmap Bitmap => new FTBitmap(rec->bitmap);

    public void RenderGlyph(RenderMode mode)
    {
        FT.Check(FT.FT_Render_Glyph((IntPtr)rec, mode), "FT_Render_Glyph");
    }
}

public class GlyphMetrics
{
    internal GlyphMetrics(FT.GlyphMetricsRec metrics)
    {
        HorizontalBearingX = Fixed26Dot6.FromRawValue(metrics.horiBearingX.Value);
        HorizontalBearingY = Fixed26Dot6.FromRawValue(metrics.horiBearingY.Value);
        HorizontalAdvance = Fixed26Dot6.FromRawValue(metrics.horiAdvance.Value);
    }

    public Fixed26Dot6 HorizontalBearingX { get; }
    public Fixed26Dot6 HorizontalBearingY { get; }
    public Fixed26Dot6 HorizontalAdvance { get; }
}

public class FTBitmap : IDisposable
{
    internal unsafe FTBitmap(FT.BitmapRec bitmap)
    {
        Width = (int)bitmap.width;
        Rows = (int)bitmap.rows;
        Pitch = bitmap.pitch;
        BufferData = new byte[Math.Abs(Pitch) * Rows];
        if (bitmap.buffer != null)
            new ReadOnlySpan<byte>(bitmap.buffer, BufferData.Length).CopyTo(BufferData);
    }

    public int Width { get; }
    public int Rows { get; }
    /// <summary>Bytes from one row to the next; FreeType's gray bitmaps are Width bytes a row.</summary>
    public int Pitch { get; }
    /// <summary>The rows of the bitmap, Pitch bytes each.</summary>
    public byte[] BufferData { get; }

    public void Dispose()
    {
    }
}
