// Stand-in for Windows Forms over SDL (.NET has no Windows Forms on Linux): the open-file dialog through zenity.
using System.Diagnostics;

namespace System.Windows.Forms;

public enum DialogResult
{
    OK = 1, Cancel = 2
}

public class OpenFileDialog : IDisposable
{
    /// <summary>Pairs of name and patterns, all split by '|'; patterns are split by ';'.</summary>
    public string Filter { get; set; }
    /// <summary>The filter shown first, counted from 1.</summary>
    public int FilterIndex { get; set; } = 1;
    public bool RestoreDirectory { get; set; }
    public bool CheckFileExists { get; set; } = true;
    public bool CheckPathExists { get; set; } = true;
    public string FileName { get; set; } = "";

    /// <summary>
    /// Runs zenity and waits for it. Zenity only lets an existing file be chosen, and as its own
    /// process it leaves this process's current directory alone.
    /// </summary>
    public DialogResult ShowDialog()
    {
        var filters = new List<string>();
        string[] parts = (Filter ?? "").Split('|');
        for (int i = 0; i + 1 < parts.Length; i += 2)
            filters.Add(parts[i] + " | " + parts[i + 1].Replace(';', ' '));

        // Zenity starts on the first filter it is given.
        if (FilterIndex > 1 && FilterIndex <= filters.Count) {
            string first = filters[FilterIndex - 1];
            filters.RemoveAt(FilterIndex - 1);
            filters.Insert(0, first);
        }

        var start = new ProcessStartInfo("zenity") { RedirectStandardOutput = true };
        start.ArgumentList.Add("--file-selection");
        foreach (string filter in filters)
            start.ArgumentList.Add("--file-filter=" + filter);

        using Process process = Process.Start(start);
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            return DialogResult.Cancel;

        FileName = output.TrimEnd('\n');
        return DialogResult.OK;
    }

    public void Dispose() { }
}
