// Stand-in for System.Drawing.Font, which .NET has on Windows only: the font size that the Windows Forms stand-in's text box keeps.
namespace System.Drawing;

public enum FontStyle
{
    Regular = 0, Bold = 1
}

public class Font : IDisposable
{
    public float Size { get; }

    public Font(string familyName, float emSize, FontStyle style)
    {
        Size = emSize;
    }

    public void Dispose() { }
}
