/*
 * Holds an INI-style text file as a growable array of lines and writes it back with CRLF line
 * ends. The array is filled either by loading a file or by appending keys, sections, comments and
 * blanks. Only the first count entries of lines are live, and Clear just resets count so the array
 * is reused. The Read methods find a key with GetLine, optionally starting after a [section]
 * header, take the text after the first '=' with GetValue, and fall back to the caller's default
 * when that text is empty or can't be parsed. Numeric reads go through EquationParser.
 */
using PriraVio.Utility;
using System.Text;

namespace PriraVio.IO;

public class IniIO
{
    public int Lines_count => count;

    public string this[int i] => lines[i];


    public IniIO()
    {
        lines = new string[10];
    }

    public IniIO(string path)
    {
        // A missing file is replaced by one line, loaded=false, which ReadBool("loaded", ...) then
        // returns as false.
        lines = (File.Exists(path) ) ? File.ReadAllLines(path) : ["loaded=false"];
        count = lines.Length;
    }

    public void Save(string path, bool force = false)
    {
        FileStream? stream = null;

        // Without force, a failed open returns silently and nothing is written; with force, the
        // open is retried in a tight loop until it succeeds.
        while (true)
        {
            try
            {
                stream = File.Open(path, FileMode.Create);
            }
            catch
            {
                if (!force)
                    return;
                continue;
            }
            break;
        }

        for (int i = 0; i < count; i++)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(lines[i] + "\r\n");
            stream.Write(bytes, 0, bytes.Length);
        }
        stream.Dispose();
    }

    public void Clear() => count = 0;

    private void EnsureCapacity(int amount = 1)
    {
        // Grows by doubling, or to the exact need if that is larger: a full array of 10 lines that
        // needs 3 more becomes 20 lines long.
        if (count + amount > lines.Length)
        {
            string[] new_lines = new string[Math.Max(lines.Length * 2, count + amount)];
            lines.CopyTo(new_lines, 0);
            lines = new_lines;
        }
    }

    private int GetLine(string name, string section = "")
    {
        int pos = 0;
        // If the section header is not found, pos ends at count, so the key lookup below also
        // finds nothing.
        if (section != "")
            GetSectionOffset(section, ref pos);

        // Matching ignores case on the key and needs the '=' right after it, so key abc does not
        // match abcd=1. The search does not stop at the next section header.
        name = name.ToLower() + '=';
        for (; pos < count; pos++)
        {
            if (lines[pos].ToLower().StartsWith(name))
                return pos;
        }

        // Returning count marks "not found", and GetValue turns that into an empty string.
        return pos;
    }

    private void GetSectionOffset(string name, ref int pos)
    {
        name = '[' + name + ']';
        while (pos < count)
        {
            // Section headers must match exactly, including case and any surrounding spaces.
            if (lines[pos] == name)
            {
                pos++;
                return;
            }

            pos++;
        }
    }

    private string GetValue(int line)
    {
        if (line == count)
            return "";

        for (int i = 0; i < lines[line].Length; i++)
        {
            if (lines[line][i] == '=')
                return lines[line][(i + 1)..];
        }
        return "";
    }

    public override string ToString()
    {
        StringBuilder sb = new();
        for (int i = 0; i < Lines_count; i++)
            sb.Append(lines[i] + "\r\n");
        return sb.ToString();
    }

    public void WriteKey(string name, object value)
    {
        // A null value writes nothing, not an empty key.
        if (value is null)
            return;
        EnsureCapacity();
        lines[count++] = name + '=' + value.ToString();
    }

    public void WriteKey(string name, object[] values)
    {
        EnsureCapacity();
        lines[count] = name + '=';
        // Values are joined with commas, matching the split in ReadStringArray; a value that
        // itself contains a comma comes back as two items.
        for (int i = 0; i < values.Length; i++)
            lines[count] += values[i].ToString() + (i == values.Length - 1 ? "" : ",");

        count++;
    }

    public void WriteSection(string name)
    {
        EnsureCapacity();
        lines[count++] = '[' + name + ']';
    }

    public void WriteComment(string comment)
    {
        EnsureCapacity();
        lines[count++] = "# " + comment;
    }

    public void WriteSeparator()
    {
        EnsureCapacity();
        lines[count++] = "#======================================================================";
    }

    public void WriteBlank()
    {
        EnsureCapacity();
        // The blank slot holds an empty string.
        lines[count++] = "";
    }

    public bool Contains(string name)
    {
        // Searches from the first line, regardless of sections.
        return GetLine(name) < count;
    }

    public bool HasKey(string key)
    {
        for (int i = 0; i < Lines_count; i++)
        {
            // Compares whole lines exactly, so it finds a line such as a section header or a bare
            // word, not a name=value entry by its name.
            if (lines[i] == key)
                return true;
        }
        return false;
    }

    public long ReadLong(string name, long default_value, string section = "")
    {
        string text = GetValue(GetLine(name, section));
        // An absent key and a key with an empty value both give the default.
        if (text != "")
            return EquationParser.GetLong(text);
        return default_value;
    }

    public decimal ReadDecimal(string name, decimal default_value, string section = "")
    {
        string text = GetValue(GetLine(name, section));
        if (text != "")
            return EquationParser.GetDecimal(text);
        return default_value;
    }

    public int ReadInt(string name, int default_value, string section = "")
    {
        string text = GetValue(GetLine(name, section));
        if (text != "")
            return EquationParser.GetInt(text);
        return default_value;
    }

    public float ReadFloat(string name, float default_value, string section = "")
    {
        string text = GetValue(GetLine(name, section));
        if (text != "")
            return EquationParser.GetFloat(text);
        return default_value;
    }

    public string ReadString(string name, string default_value, string section = "")
    {
        string text = GetValue(GetLine(name, section));
        if (text == "")
            return default_value;
        return text;
    }

    public string[] ReadStringArray(string name, string[] default_value, string section = "")
    {
        string text = GetValue(GetLine(name, section));
        if (text == "")
            return default_value;
        return text.Split(',');
    }

    public bool ReadBool(string name, bool default_value, string section = "")
    {
        // bool.TryParse accepts true or false in any case; anything else, including an absent key,
        // gives the default.
        if (bool.TryParse(GetValue(GetLine(name, section)), out bool result))
            return result;
        return default_value;
    }

    public object ReadEnum(Type enumarator, string name, object default_value, string section = "")
    {
        string text = GetValue(GetLine(name, section));

        try
        {
            // Enum.Parse throws on empty or unknown text, and the catch below turns that into the
            // default.
            return Enum.Parse(enumarator, text);
        }
        catch { }

        return default_value;
    }

    private const char c_comment = '#';
    private string[] lines;
    private int count;
}
