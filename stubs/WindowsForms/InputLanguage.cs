// Stand-in for Windows Forms over SDL (.NET has no Windows Forms on Linux): the input language from the system's locale.
using System.Globalization;

namespace System.Windows.Forms;

/// <summary>
/// SDL does not name the keyboard layout, so the language is the one the system runs in (LANG).
/// </summary>
public sealed class InputLanguage
{
    public CultureInfo Culture { get; }

    private InputLanguage(CultureInfo culture)
    {
        Culture = culture;
    }

    public static InputLanguage CurrentInputLanguage => new(CultureInfo.InstalledUICulture);
}
