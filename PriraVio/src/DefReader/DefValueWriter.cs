/*
 * Builds definition text in a StringBuilder, in the block format the reader parses: a name line, a
 * '{' line, indented contents and a '}' line, with every line ended by "\r\n". WriteDefinition
 * raises the tab counter and ExitDefinition lowers it, and each of them rebuilds tab_string, which
 * prefixes most written lines. Write(DefValueArray) walks a definition recursively through these
 * calls, and GetText or Save returns the result.
 */
using System.IO;
using System.Text;

namespace PriraVio.DefReader
{
    public class DefValueWriter
    {
        /// <summary>
        /// When true, values are written as name=value with no spaces around '='.
        /// </summary>
        public bool trim;

        StringBuilder text;
        int tab;
        string tab_string;
        /// <summary>
        /// Spaces per nesting level; a change takes effect at the next WriteDefinition or
        /// ExitDefinition.
        /// </summary>
        public int tab_spaces = 2;

        public DefValueWriter()
        {
            text = new StringBuilder();
            tab = 0;
            tab_string = "";
        }

        public void Save(string path)
        {
            File.WriteAllText(path, text.ToString());
        }

        public string GetText()
        {
            return text.ToString();
        }

        // DEFINITION
        public void Write(DefValueArray definition)
        {
            // Values are written before children, and a blank line precedes every child because
            // the i >= 0 test holds for each index.
            for (int i = 0; i < definition.Values.Count; i++)
            {
                Write(definition.Values[i]);
            }
            for (int i = 0; i < definition.Children.Count; i++)
            {
                if (i >= 0) NewLine();
                // A child without values or children is written on one line as "name;", which the
                // reader reads back as ChildEmpty.
                if (definition.Children[i].Children.Count == 0 && definition.Children[i].Values.Count == 0)
                {
                    WriteEmptyDefinition(definition.Children[i].name);
                }
                else
                {
                    // The parent's flag adds '!' to the name of each non-empty child; empty
                    // children never get it.
                    if (definition.mark_can_repeat)
                    {
                        WriteDefinition(definition.Children[i].Name + "!");
                    }
                    else
                    {
                        WriteDefinition(definition.Children[i].Name);
                    }
                    Write(definition.Children[i]);
                    ExitDefinition();
                }
            }
        }

        // VALUES
        public void Write(DefValue value)
        {
            WriteValue(value.name, value.value);
        }


        // BRACKETS {}
        public void WriteDefinition(string name)
        {
            text.Append($"{tab_string}{name}");
            NewLine();
            text.Append(tab_string + "{");
            NewLine();
            tab++;
            GetTabString();
        }

        public void WriteDefinitionWithValueSignleLine(string definition_name, string value_name, string value)
        {
            if (trim)
            {
                text.Append(tab_string + definition_name + " { " + value_name + "=" + value + "; }");
            }
            else
            {
                text.Append(tab_string + definition_name + " { " + value_name + " = " + value + "; }");
            }
            NewLine();
        }

        public void WriteEmptyDefinition(string name)
        {
            text.Append($"{tab_string}{name};");
            NewLine();
        }

        public void ExitDefinition()
        {
            // At depth 0 nothing is written, so an extra call cannot produce a '}' without a
            // matching '{'.
            if (tab == 0) return;
            tab -= 1;
            GetTabString();
            text.Append(tab_string + "}");
            NewLine();
        }

        // Variables
        public void WriteValue(string name, string value)
        {
            if (trim)
            {
                text.Append($"{tab_string}{name}={value};");
            }
            else
            {
                text.Append($"{tab_string}{name} = {value};");
            }
            NewLine();
        }

        /// <summary>
        /// Always spaceless, whatever trim is set to.
        /// </summary>
        public void WriteValueSpaceless(string name, string value)
        {
            text.Append($"{tab_string}{name}={value};");
            NewLine();
        }

        /// <summary>
        /// A negative line_length puts all values on one line. Otherwise a line break follows every
        /// line_length values, and continuation lines are indented by the length of tab_string plus
        /// name plus 3, lining up under the first value after " = ". For name "ids" at depth 0,
        /// values 1, 2, 3 and line_length 2, the output is "ids = 1, 2, " and then "      3;".
        /// </summary>
        public void WriteValueArray(string name, object[] values, int line_length = -1)
        {
            if (line_length < 0) line_length = values.Length;
            text.Append($"{tab_string}{name} = ");
            string space_string = GetSpaceString(tab_string.Length + name.Length + 3);
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0 && i % line_length == 0)
                {
                    NewLine();
                    text.Append(space_string);
                }
                text.Append(values[i].ToString());
                if (i == values.Length - 1)
                {
                    text.Append(';');
                }
                else
                {
                    text.Append(", ");
                }
            }
            NewLine();
        }

        // ADDITIONAL
        public void WriteComment(string text)
        {
            // Comments are written without the current indentation.
            this.text.Append("// " + text);
            NewLine();
        }

        public void WriteLine(string text)
        {
            this.text.Append(text);
            NewLine();
        }

        public void NewLine()
        {
            text.Append("\r\n");
        }

        void GetTabString()
        {
            tab_string = GetSpaceString(tab_spaces * tab);
        }

        string GetSpaceString(int spaces)
        {
            char[] chars = new char[spaces];
            for (int i = 0; i < chars.Length; i++)
            {
                chars[i] = ' ';
            }

            return new string(chars);
        }
    }
}
