// Stand-in for Windows Forms over SDL (.NET has no Windows Forms on Linux): the base of the form and its text box.
namespace System.Windows.Forms;

public class Control : IDisposable
{
    private static readonly Dictionary<IntPtr, Form> forms = new();

    /// <summary>
    /// The handle is an SDL_Window pointer (MonoGame DesktopGL's GameWindow.Handle). Each window
    /// gets one Form, made on the first call.
    /// </summary>
    public static Control FromHandle(IntPtr handle)
    {
        if (handle == IntPtr.Zero)
            return null;

        lock (forms) {
            if (!forms.TryGetValue(handle, out Form form))
                forms[handle] = form = new Form(handle);
            return form;
        }
    }

    public virtual bool Focus() => false;

    public virtual void Dispose() { }
}
