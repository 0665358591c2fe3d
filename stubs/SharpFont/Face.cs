// Replacement for SharpFont (not served): Face, a font face loaded by Debian's libfreetype6 through P/Invoke.
using System.Runtime.InteropServices;

namespace SharpFont;

public unsafe class Face : IDisposable
{
    private IntPtr reference;
    // FreeType reads a memory face from the caller's buffer for as long as the face lives.
    private IntPtr memory;
    private Library library;

    public Face(Library library, string path)
    {
        this.library = library;
        FT.Check(FT.FT_New_Face(library.Reference, path, new CLong(0), out reference), "FT_New_Face");
    }

    public Face(Library library, byte[] file, int faceIndex)
    {
        this.library = library;
        memory = Marshal.AllocHGlobal(file.Length);
        Marshal.Copy(file, 0, memory, file.Length);
        int error = FT.FT_New_Memory_Face(library.Reference, memory, new CLong(file.Length), new CLong(faceIndex), out reference);
        if (error != 0)
        {
            Marshal.FreeHGlobal(memory);
            memory = IntPtr.Zero;
        }
        FT.Check(error, "FT_New_Memory_Face");
    }

    private FT.FaceRec* Rec => (FT.FaceRec*)reference;

    public int GlyphCount => (int)Rec->num_glyphs.Value;

    public bool IsScalable => (Rec->face_flags.Value & FT.FACE_FLAG_SCALABLE) != 0;

    /// <summary>The default line spacing in font units.</summary>
    public short Height => Rec->height;

    /// <summary>The face's single glyph slot, which LoadGlyph overwrites.</summary>
    public GlyphSlot Glyph => new GlyphSlot(Rec->glyph);

    public void SetCharSize(Fixed26Dot6 width, Fixed26Dot6 height, uint horizontalResolution, uint verticalResolution)
    {
        FT.Check(FT.FT_Set_Char_Size(reference, new CLong((nint)width.Value), new CLong((nint)height.Value), horizontalResolution, verticalResolution), "FT_Set_Char_Size");
    }

    /// <summary>The glyph index of a character in the face's charmap, 0 when it has none.</summary>
    public uint GetCharIndex(uint charCode)
    {
        return FT.FT_Get_Char_Index(reference, new CULong(charCode));
    }

    public void LoadGlyph(uint glyphIndex, LoadFlags flags, LoadTarget target)
    {
        FT.Check(FT.FT_Load_Glyph(reference, glyphIndex, (int)flags | (int)target), "FT_Load_Glyph");
    }

    public void Dispose()
    {
        if (reference != IntPtr.Zero)
        {
            FT.FT_Done_Face(reference);
            reference = IntPtr.Zero;
        }
        if (memory != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(memory);
            memory = IntPtr.Zero;
        }
    }
}
