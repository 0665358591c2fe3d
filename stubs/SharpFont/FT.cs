// Replacement for SharpFont (not served): the FreeType 2 calls and record layouts it reads, over Debian's libfreetype6 through P/Invoke.
using System.Runtime.InteropServices;

namespace SharpFont;

/// <summary>
/// FreeType's C API. FT_Long, FT_ULong, FT_Pos and FT_Fixed are C longs (64-bit on Linux x64), so
/// they are CLong/CULong here; the records below follow the public structs field for field up to
/// the last field that is read.
/// </summary>
internal static unsafe class FT
{
    public const string LibraryName = "libfreetype.so.6";

    public const long FACE_FLAG_SCALABLE = 1 << 0;

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FT_Init_FreeType(out IntPtr library);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FT_Done_FreeType(IntPtr library);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FT_New_Face(IntPtr library, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, CLong face_index, out IntPtr face);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FT_New_Memory_Face(IntPtr library, IntPtr file_base, CLong file_size, CLong face_index, out IntPtr face);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FT_Done_Face(IntPtr face);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FT_Set_Char_Size(IntPtr face, CLong char_width, CLong char_height, uint horz_resolution, uint vert_resolution);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FT_Get_Char_Index(IntPtr face, CULong charcode);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FT_Load_Glyph(IntPtr face, uint glyph_index, int load_flags);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FT_Render_Glyph(IntPtr slot, RenderMode render_mode);

    /// <summary>Throws when a FreeType call returned an error code.</summary>
    public static void Check(int error, string call)
    {
        // SharpFont reports a failed call with a FreeTypeException that carries the error code.
        // This stub throws InvalidOperationException and puts the code only in its message, so
        // error 6 reads "failed with error 0x06".
        if (error != 0)
            throw new InvalidOperationException($"FreeType {call} failed with error 0x{error:X2}");
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Generic
    {
        public IntPtr data;
        public IntPtr finalizer;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BBox
    {
        public CLong xMin, yMin, xMax, yMax;
    }

    /// <summary>FT_FaceRec up to its glyph slot.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FaceRec
    {
        public CLong num_faces;
        public CLong face_index;
        public CLong face_flags;
        public CLong style_flags;
        public CLong num_glyphs;
        public IntPtr family_name;
        public IntPtr style_name;
        public int num_fixed_sizes;
        public IntPtr available_sizes;
        public int num_charmaps;
        public IntPtr charmaps;
        public Generic generic;
        public BBox bbox;
        public ushort units_per_EM;
        public short ascender;
        public short descender;
        public short height;
        public short max_advance_width;
        public short max_advance_height;
        public short underline_position;
        public short underline_thickness;
        public IntPtr glyph;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GlyphMetricsRec
    {
        public CLong width;
        public CLong height;
        public CLong horiBearingX;
        public CLong horiBearingY;
        public CLong horiAdvance;
        public CLong vertBearingX;
        public CLong vertBearingY;
        public CLong vertAdvance;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Vector
    {
        public CLong x;
        public CLong y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapRec
    {
        public uint rows;
        public uint width;
        public int pitch;
        public byte* buffer;
        public ushort num_grays;
        public byte pixel_mode;
        public byte palette_mode;
        public IntPtr palette;
    }

    /// <summary>FT_GlyphSlotRec up to its bitmap.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GlyphSlotRec
    {
        public IntPtr library;
        public IntPtr face;
        public IntPtr next;
        public uint glyph_index;
        public Generic generic;
        public GlyphMetricsRec metrics;
        public CLong linearHoriAdvance;
        public CLong linearVertAdvance;
        public Vector advance;
        public GlyphFormat format;
        public BitmapRec bitmap;
    }
}
