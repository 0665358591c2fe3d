// Stand-in for Windows Forms over SDL (.NET has no Windows Forms on Linux): files dropped on the SDL window.
namespace System.Windows.Forms;

public delegate void DragEventHandler(object sender, DragEventArgs e);

[Flags]
public enum DragDropEffects
{
    None = 0, Copy = 1
}

public static class DataFormats
{
    /// <summary>The data is a string[] of full paths.</summary>
    public static readonly string FileDrop = "FileDrop";
}

public class DataObject
{
    private readonly string format;
    private readonly object data;

    public DataObject(string format, object data)
    {
        this.format = format;
        this.data = data;
    }

    public bool GetDataPresent(string format) => format == this.format;

    public object GetData(string format) => format == this.format ? data : null;
}

public class DragEventArgs : EventArgs
{
    public DataObject Data { get; }
    public DragDropEffects Effect { get; set; }

    public DragEventArgs(DataObject data)
    {
        Data = data;
    }
}
