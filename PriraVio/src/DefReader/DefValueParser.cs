/*
 * Turns definition text into a tree of DefValueArray blocks under a synthetic root named "File
 * Parent". The public Get and GetChildren overloads load text from a path, a stream or a string,
 * and each ends in the private constructor. The constructor gives the text and constants to
 * DefValueReader and then runs Read once over the whole input. Read takes one piece of content at
 * a time from the reader and keeps a single current-block pointer, adding values, child blocks,
 * empty blocks and methods to it, going down on '{' and back up on '}'. Errors are raised through
 * the reader, so they carry its file name and line position.
 */
using System.IO;
using PriraVio.IO;
using PriraVio.Utility;

namespace PriraVio.DefReader
{
    /// <summary>
    /// Builds a tree of DefValueArray blocks from definition text; construction runs the whole
    /// parse into the "File Parent" root.
    /// </summary>
    public class DefValueParser
    {
        /// <summary>
        /// The root of the whole parse. Read compares current against it by reference, both to
        /// choose how children are added and to detect an unclosed '{' at the end.
        /// </summary>
        readonly DefValueArray parent;
        readonly string file;
        readonly DefValueReader reader;
        /// <summary>
        /// When true, every block accepts repeated value names, as a trailing '!' on the block name
        /// would. It has no effect on how child blocks are added.
        /// </summary>
        bool allow_multiples;

        bool trim_value;
        IMethodCustom[] methods;
        bool ignore_methods;

        DefValueParser(string text, string file, bool trim_value, IMethodCustom[] methods, string[] constants, bool ignore_methods, bool allow_multiples)
        {
            this.methods = methods;
            this.ignore_methods = ignore_methods;
            this.allow_multiples = allow_multiples;
            parent = new DefValueArray()
            {
                name = "File Parent",
                File = file,
                Line = 0,
            };
            this.file = file;
            this.trim_value = trim_value;
            // The reader expands #if sections against the constants before any content is read, so
            // Read only ever sees the kept branches.
            reader = new DefValueReader(text, file, constants);

            // Parsing runs inside the constructor. A syntax error throws out of it, so broken text
            // never yields a parser object.
            Read(parent);
        }

        /*** FILE ***/

        public static DefValueArray[] GetChildren(string file, bool trim_value = true, IMethodCustom[] methods = null, string[] constants = null, EquationVariable[] variables = null, bool ignore_methods = false, bool allow_multiples = false)
        {
            // Children of the root are returned, so top-level blocks come back without the
            // synthetic parent.
            return Get(file, trim_value, methods, constants, null, ignore_methods, allow_multiples).GenerateVariables(variables).Children.ToArray();
        }

        public static DefValueArray[] GetChildren(Stream file, bool trim_value = true, IMethodCustom[] methods = null, string[] constants = null, EquationVariable[] variables = null, bool ignore_methods = false, bool allow_multiples = false)
        {
            return Get(file, trim_value, methods, constants, null, ignore_methods, allow_multiples).GenerateVariables(variables).Children.ToArray();
        }

        public static DefValueArray Get(string file, bool trim_value = true, IMethodCustom[] methods = null, string[] constants = null, EquationVariable[] variables = null, bool ignore_methods = false, bool allow_multiples = false)
        {
            // The path is used both to read the text and as the file name stored on blocks and in
            // error messages. The inner Get receives null variables, and the caller's variables go
            // to the outer GenerateVariables call.
            return Get(File.ReadAllText(file), file, trim_value, methods, constants, null, ignore_methods, allow_multiples).GenerateVariables(variables);
        }

        public static DefValueArray Get(Stream file, bool trim_value = true, IMethodCustom[] methods = null, string[] constants = null, EquationVariable[] variables = null, bool ignore_methods = false, bool allow_multiples = false)
        {
            // Stream input has no path, so blocks and error messages get an empty file name.
            return Get(new StreamReader(file).ReadToEnd(), "", trim_value, methods, constants, null, ignore_methods, allow_multiples).GenerateVariables(variables);
        }

        /*** TEXT ***/

        public static DefValueArray Get(string text, string file_name, bool trim_value = true, IMethodCustom[] methods = null, string[] constants = null, EquationVariable[] variables = null, bool ignore_methods = false, bool allow_multiples = false)
        {
            return new DefValueParser(text, file_name, trim_value, methods, constants, ignore_methods, allow_multiples).parent.GenerateVariables(variables);
        }

        /*** DATA ***/

        public static DefValueArray Get(ReadingStream stream, string file_name, IMethodCustom[] methods = null, EquationVariable[] variables = null)
        {
            // No text is parsed on this path: SetData fills the block from the binary stream, so
            // constants, trimming and the duplicate-name rules do not apply.
            DefValueArray data = new DefValueArray(file_name, 0, file_name, null);
            data.SetData(stream, methods);
            return data.GenerateVariables(variables);
        }

        /*** DEFINITION ***/

        public static IMethod TryReadMethod(MethodParser parser, IMethodCustom[] methods = null)
        {
            // The built-in names "link" and "invoke" are checked first, so a custom method with
            // either name is never reached. Among custom methods, the first one with a matching
            // Name wins; null means no name matched.
            if (parser.name == "link")
            {
                return new MethodLink(parser);
            }
            if (parser.name == "invoke")
            {
                return new MethodInvoke(parser);
            }
            if (methods != null)
            {
                for (int i = 0; i < methods.Length; i++)
                {
                    if (parser.name == methods[i].Name)
                    {
                        return methods[i].Get(parser);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Single loop with an explicit current block instead of recursion; '{' descends and '}'
        /// returns to the parent.
        /// </summary>
        void Read(DefValueArray current)
        {
            while (!reader.Finished)
            {
                reader.GetNextContent(ignore_methods);
                switch (reader.Current_content)
                {
                    case ReaderContentType.Value:
                        var value = reader.ExtractValue(trim_value);
                        // ExtractValue trims the name, so content such as " = 5;" gives an empty
                        // name and fails here.
                        if (value.name == "")
                        {
                            reader.ThrowException("Value mus have a name");
                        }
                        // Current_line counts from 0 and is read after the reader has passed the
                        // closing ';'. A value spread over several lines therefore gets the line
                        // where it ends.
                        value.Line = reader.Current_line;
                        // A block name ending in '!' or allow_multiples lets later values with the
                        // same name replace earlier ones instead of raising an error.
                        if (current.name.EndsWith('!') || allow_multiples)
                        {
                            current.AddOrReplaceValue(value, false, trim_value);
                        }
                        else
                        {
                            SetValue(current, value);
                        }
                        break;
                    case ReaderContentType.ChildStart:
                        var child = new DefValueArray()
                        {
                            name = reader.ExtractText(),
                            parent = current,
                            File = file,
                            Line = reader.Current_line,
                        };
                        // Top-level and '!' blocks keep every child, even with repeated names;
                        // other blocks merge a child with an existing one of the same name.
                        if (ReferenceEquals(current, parent) || current.name.EndsWith('!'))
                        {
                            current.Children.Add(child);
                        }
                        else
                        {
                            current.AddOrReplaceChild(child, false, trim_value);
                        }
                        // current moves to the new object in both branches, so the values and
                        // blocks that follow go into it until its '}'.
                        current = child;
                        break;
                    case ReaderContentType.ChildEnd:
                        // Reaching '}' at the root means there are more closing than opening
                        // brackets.
                        if (current.Parent == null)
                        {
                            reader.ThrowException("Curly bracket \"}\" is invalid.");
                        }
                        // The '!' marker is stripped only when the block closes, because the
                        // checks above read it while the block is open.
                        if (current.name.EndsWith('!'))
                        {
                            current.name = current.name.Remove(current.name.Length - 1);
                        }
                        current = current.Parent;
                        break;
                    case ReaderContentType.ChildEmpty:
                        GetEmptyDefinition(current, reader.ExtractText());
                        break;
                    case ReaderContentType.Method:
                        IMethod method = TryReadMethod(reader.ExtractText());
                        if (method != null)
                        {
                            current.Methods.Add(method);
                        }
                        break;
                }
            }
            // When the text runs out, each '{' without its '}' leaves current below the root, so
            // any unclosed block ends the parse with this error.
            if (!ReferenceEquals(current, parent))
            {
                reader.ThrowException("Curly bracket \"{\" is not closed.");
            }
        }

        IMethod TryReadMethod(string text)
        {
            // Unlike the static overload, which returns null, an unrecognised name is an error
            // here and is reported with the full method text.
            IMethod method = TryReadMethod(new MethodParser(text), methods);
            if (method == null)
            {
                reader.ThrowException("Method is invalid \"" + text + "\".");
            }
            return method;
        }

        void GetEmptyDefinition(DefValueArray current, string name)
        {
            // A lone ';' with no name yields no empty child.
            if (name == "")
            {
                return;
            }
            // Unlike a block opened with '{', an empty block is appended with no same-name check,
            // even inside non-'!' blocks, and carries no File or Line.
            var empty = new DefValueArray()
            {
                name = name,
                parent = current,
            };
            current.Children.Add(empty);
        }

        void SetValue(DefValueArray definition, DefValue value)
        {
            // Without '!' or allow_multiples, a repeated value name in one block is an error: for
            // example, "a = 1; a = 2;" throws on the second value.
            if (definition.ContainsValue(value.name))
            {
                reader.ThrowException("Definition already contains value named " + value.name + ".");
            }
            definition.AddOrReplaceValue(value, false, trim_value);
        }
    }
}
