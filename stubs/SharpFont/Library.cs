// Replacement for SharpFont (not served): Library, a FreeType library instance from Debian's libfreetype6 through P/Invoke.
namespace SharpFont;

public class Library : IDisposable
{
    internal IntPtr Reference { get; private set; }

    public Library()
    {
        FT.Check(FT.FT_Init_FreeType(out IntPtr library), "FT_Init_FreeType");
        Reference = library;
    }

    public void Dispose()
    {
        if (Reference != IntPtr.Zero)
        {
            FT.FT_Done_FreeType(Reference);
            Reference = IntPtr.Zero;
        }
    }
}
