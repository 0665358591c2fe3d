using System.Collections.Generic;
using System.Text.RegularExpressions;
using System;
using PriraVio.Utility;
using PriraVio.IO;
using Version = PriraVio.Utility.Version;

namespace PriraVio.DefReader
{
    // Class used for containing definition data. These definitions are parsed from def files and each object can have its own def. 
    // A def consists of a value and a defvaluearray they can both have the same name and as many children as the user wants it to.
    public class DefValueArray
    {
        internal string name;
        internal DefValueArray parent;

        // If true then multiple definitions with the same name can exist.
        public bool mark_can_repeat;

        // This is the file where the def was declared.
        public string File { get; internal set; }
        // This is the line in the def where the def was declared.
        public int Line { get; internal set; }

        public string Name { get { return name; } set { this.name = value; } }
        public DefValueArray Parent { get { return parent; } }
        public GrowArray<DefValueArray> Children { get; private set; }
        public GrowArray<DefValue> Values { get; private set; }
        internal GrowArray<IMethod> Methods { get; private set; }
        public EquationVariable[] Variables { get; private set; }

        public DefValueArray()
        {
            Children = new GrowArray<DefValueArray>(1);
            Values = new GrowArray<DefValue>(1);
            Methods = new GrowArray<IMethod>(1);
        }

        public DefValueArray(string file, int line, string name, DefValueArray parent = null) : this()
        {
            File = file;
            Line = line;
            this.name = name;
            this.parent = parent;
        }

        // Initializes all define methods.
        public void FinishLoading(GrowArray<DefValueArray> data)
        {
            // Methods is set to null once run, so a second call returns here and each method runs
            // only once.
            if (Methods == null)
            {
                return;
            }

            // Children finish before this node's own methods run, so those methods see fully
            // loaded children.
            for (int i = 0; i < Children.Count; i++)
            {
                Children[i].FinishLoading(data);
            }

            for (int i = 0; i < Methods.Count; i++)
            {
                Methods[i].Invoke(this, data);
            }

            Methods = null;
        }

        // Once an structure has been extended with another defvaluearray a new one can be generated that converts all
        // the values into the variables. This allows for multiple layers of extended definitions with an arbitrary amount of values in them.
        public DefValueArray GenerateVariables(params EquationVariable[] variables)
        {
            if (variables == null)
            {
                variables = new EquationVariable[0];
            }

            // Parent variables come first, then this node's values, so a value can refer to parent
            // variables and to earlier values of the same node.
            Variables = new EquationVariable[variables.Length + Values.Count];

            for (int i = 0; i < variables.Length; i++) // Appends in the parents variables
            {
                Variables[i] = variables[i];
            }

            for (int i = 0; i < Values.Count; i++) // Appends in the self variables.
            {
                // Evaluated with the partly filled array, so values may only refer to earlier
                // ones; later entries are still null here.
                Variables[i + variables.Length] = new EquationVariable(Values[i].name, Values[i].GetDecimal(Variables));
            }

            for (int i = 0; i < Children.Count; i++) // Gives the children the variables to use.
            {
                // Each child gets its parent's full list, so names resolve through every level
                // above.
                Children[i].GenerateVariables(Variables);
            }

            return this;
        }

        // Returns a defvalue and an empty def has the value of null. Checking for this is recommended.
        public DefValue GetValue(string name)
        {
            for (int i = 0; i < Values.Count; i++)
            {
                if (Values[i].name == name)
                    return Values[i];
            }

            // A missing name yields a fresh, unattached value whose name and value are null, not
            // null itself.
            return new DefValue();
        }

        // Gets a child with a set name and if it cant be found creates it and returns it.
        public DefValueArray GetOrAddChild(string name)
        {
            DefValueArray child = GetChild(name);
            if (child != null)
                return child;

            // Added with line 0 and no parent set.
            Children.Add(new DefValueArray(File, 0, name));
            return Children.Last;
        }

        // Gets a value with a set name and if it cant be found creates and returns it.
        public DefValue GetOrAddValue(string name)
        {
            for (int i = 0; i < Values.Count; i++)
            {
                if (Values[i].name == name)
                    return Values[i];
            }

            DefValue def = new DefValue();
            def.name = name;

            Values.Add(def);
            return def;
        }
        // Returns the name of the value or null of it doesnt exist.
        public string GetValueName(string value)
        {
            for (int i = 0; i < Values.Count; i++)
            {
                if (Values[i].value == value)
                {
                    return Values[i].name;
                }
            }

            return null;
        }

        // Returns true if a value of the name parameter was found in the def.
        public bool ContainsValue(string name)
        {
            // A value declared with an empty string still counts as present; only a null value
            // counts as absent.
            return GetValue(name).value != null;
        }

        // Removes a value that has a set name.
        public void RemoveValue(String name)
        {
            for (int i = 0; i < Values.Count; i++)
            {
                if (Values[i].name == name)
                {
                    Values.RemoveAt(i);
                    return;
                }
            }
        }

        // If a value doesnt already exist it appends it otherwise it replaces it.
        public void AddOrReplaceValue(DefValue value, bool replace = true, bool remove = true)
        {
            DefValue old = GetValue(value.name);

            // With replace off, duplicates are appended and GetValue keeps returning the first one
            // by name.
            if (!replace || old.name == null)
            {
                Values.Add(value);
                return;
            }

            if (replace)
            {
                // An empty value with remove set deletes the existing entry instead of storing the
                // empty string.
                if (value.value == "" && remove)
                    Values.Remove(other => other.name == value.name);
                else
                    old.value = value.value;
            }
        }

        // If a child doesnt already exist it appends it otherwise it recursively replaces its values until all of its values and children are processed.
        public void AddOrReplaceChild(DefValueArray child, bool replace = true, bool remove = true)
        {
            // The path is split on ':', so a child name containing ':' is not found and is always
            // added as new.
            DefValueArray old = GetChild(child.name);

            if (old == null)
            {
                Children.Add(child);
                // The added child is shared with the source definition, not copied, and its parent
                // now points here.
                child.parent = this;
                return;
            }

            // An existing child is merged into, keeping its own instance and parent.
            old.AddOrReplaceInformation(child, replace, remove);
        }

        // Appends the definition provided into the current definition, if replace then the values that already exists are replaced by the definition provided.
        public void AddOrReplaceInformation(DefValueArray definition, bool replace = true, bool remove = true)
        {
            // Accepts all values
            for (int i = 0; i < definition.Values.Count; i++)
            {
                AddOrReplaceValue(definition.Values[i], replace, remove);
            }

            if (definition.Methods != null && definition.Methods.Count > 0)
            {
                if (Methods == null)
                {
                    Methods = new GrowArray<IMethod>(definition.Methods.Count);
                }

                // Methods from the source run later here, during this node's FinishLoading.
                Methods.Add(definition.Methods);
            }

            // Accepts all children
            for (int i = 0; i < definition.Children.Count; i++)
            {
                // A child named "X.Ignore" here blocks any incoming child named X.
                if (GetChild(definition.Children[i].name + ".Ignore") != null)
                    continue; // Ignores if theres a child here with the same name with ".Ignore" behind it.

                // An incoming child named "X.Remove" deletes the child X here when replacing, and
                // is never itself added.
                if (definition.Children[i].name.EndsWith(".Remove"))
                {
                    if (replace)
                    {
                        string _name = definition.Children[i].name.Replace(".Remove", "");
                        Children.Remove(other => other.name == _name);
                    }

                    continue; // Skips this child.
                }

                AddOrReplaceChild(definition.Children[i], replace, remove);
            }
        }

        // Checks for how much of the value exist in another defvaluearray
        public int GetMissingWordCount(DefValueArray other)
        {
            int missing = 0;

            for (int i = 0; i < Values.Count; i++)
            {
                if (!other.ContainsValue(Values[i].name))
                {
                    // Words are counted by spaces, so an empty value still counts as one word.
                    missing += Values[i].value.Split(" ").Length;
                }
            }

            for (int i = 0; i < Children.Count; i++)
            {
                DefValueArray child = other.GetChild(Children[i].name);

                if (child == null)
                    missing += Children[i].GetWordCount();
                else
                    missing += Children[i].GetMissingWordCount(child);
            }

            return missing;
        }

        // Gets the number of words in the definition.
        public int GetWordCount()
        {
            int count = 0;

            for (int i = 0; i < Values.Count; i++)
            {
                count += Values[i].value.Split(" ").Length;
            }

            for (int i = 0; i < Children.Count; i++)
            {
                count += Children[i].GetWordCount();
            }

            return count;
        }

        // The name path is a list of child names separated by ':' which is similar to how a folder and file path works.
        public DefValueArray GetChild(string name_path)
        {
            // E.g. "ui:button:label" walks three levels down; an empty string yields one empty
            // name, not this node.
            string[] path = name_path.Split(':');

            return GetChild(path, 0);
        }

        // Returns an array of children whose names match a regex sequence.
        public DefValueArray[] GetChildArray(Regex regex)
        {
            GrowArray<DefValueArray> children = new GrowArray<DefValueArray>(1);

            for (int i = 0; i < Children.Count; i++)
            {
                if (regex.IsMatch(Children[i].name))
                {
                    children.Add(Children[i]);
                }
            }

            return children.ToArray();
        }

        // Gets a child name array.
        public string[] GetChildNameArray()
        {
            string[] array = new string[Children.Count];

            for (int i = 0; i < array.Length; i++)
            {
                array[i] = Children[i].Name;
            }
            return array;
        }

        // Returns an array of defvalues whose names match a regex sequence.
        public DefValue[] GetValueArray(Regex regex)
        {
            GrowArray<DefValue> values = new GrowArray<DefValue>(1);

            for (int i = 0; i < Values.Count; i++)
            {
                if (regex.IsMatch(Values[i].name))
                {
                    values.Add(Values[i]);
                }
            }

            return values.ToArray();
        }

        // Returns a child of a certain path. The pos is used for recursion to synchronize the depth.
        DefValueArray GetChild(string[] path, int pos)
        {
            if (pos == path.Length) // If depth was reached then return this.
            {
                return this;
            }

            DefValueArray child = null;

            for (int i = 0; i < Children.Count; i++) // Entering each child.
            {
                // Several children may share one name; the search moves on to the next when a
                // matching branch has no deeper match.
                if (Children[i].name == path[pos]) // If child found
                {
                    child = Children[i].GetChild(path, pos + 1); // Recursing through the child's children.

                    if (child != null)
                    {
                        return child;
                    }
                }
            }

            return null;
        }

        // Returns a string.
        public string GetString(string name, string default_value = null)
        {
            DefValue value = GetValue(name);
            if (value.value == null)
                return default_value;
            return value.value;
        }

        // Returns a filesystem path string.
        public string GetPathString(string name, string default_value = null)
        {
            DefValue value = GetValue(name);
            if (value.value == null)
                return default_value;
            // Both slash styles become the platform's separator so def files read the same on
            // every system.
            return value.value.Replace('\\', System.IO.Path.DirectorySeparatorChar).Replace('/', System.IO.Path.DirectorySeparatorChar);
        }

        // Returns a long in equation form.
        public long GetLong(string name, long default_value = 0)
        {
            DefValue value = GetValue(name);
            if (value.value == null)
                return default_value;
            return value.GetLong(Variables);
        }

        // Returns a decimal in equation form.
        public decimal GetDecimal(string name, decimal default_value = 0)
        {
            DefValue value = GetValue(name);
            if (value.value == null)
                return default_value;
            return value.GetDecimal(Variables);
        }

        // Returns a decimal array in equation form.
        public decimal[] GetDecimalArray(string name, decimal[] default_value = null)
        {
            DefValue value = GetValue(name);
            if (value.value == null)
                return default_value;
            return value.GetDecimalArray(',', Variables);
        }

        // Returns a DVector in equation form.
        public DVector GetDVector(string name, DVector default_value = default)
        {
            DefValue value = GetValue(name);
            if (value.value == null)
                return default_value;
            return value.GetDVector(Variables);
        }

        // Returns a Version in equation form.
        public Version GetVersion(string name, Version default_value = default)
        {
            DefValue value = GetValue(name);
            if (value.value == null)
                return default_value;
            return value.GetVersion(Variables);
        }

        // Returns an int in equation form.
        public int GetInt(string name, int default_value = 0)
        {
            DefValue value = GetValue(name);
            if (value.value == null)
                return default_value;
            return value.GetInt(Variables);
        }

        // Returns an int in equation form.
        public uint GetUInt(string name, uint default_value = 0)
        {
            DefValue value = GetValue(name);
            if (value.value == null)
                return default_value;
            return value.GetUInt(Variables);
        }

        // Returns a float in equation form.
        public float GetFloat(string name, float default_value = 0)
        {
            DefValue value = GetValue(name);
            if (value.value == null)
                return default_value;
            return value.GetFloat(Variables);
        }

        public bool GetBool(string name, bool default_value = false)
        {
            DefValue value = GetValue(name);
            if (value.value == null)
                return default_value;
            return value.GetBool();
        }

        // Returns a vector rectangle in equation form.
        public VectorRectangle GetVectorRectangle(string name, VectorRectangle default_value = default)
        {
            DefValue value = GetValue(name);
            if (value.value == null)
                return default_value;
            return value.GetVectorRectangle(Variables);
        }

        // Returns an enum.
        public object GetEnum(string name, object default_value, Type type)
        {
            DefValue value = GetValue(name);
            if (value.value == null)
                return default_value;
            return value.GetEnum(type);
        }

        // Returns an string array.
        public string[] GetArray(string name, string[] default_value = null, bool trim = false)
        {
            DefValue value = GetValue(name);
            if (value.value == null)
                return default_value;
            return value.GetArray(trim);
        }

        // Returns an int array in equation form.
        public int[] GetIntArray(string name, int[] default_value = null)
        {
            DefValue value = GetValue(name);
            if (value.value == null)
                return default_value;
            return value.GetIntArray(',', Variables);
        }

        // Returns an int array in equation form. Supports adding in ranges.
        public int[] GetIntArrayParsed(string name, int[] default_value = null)
        {
            DefValue value = GetValue(name);
            if (value.value == null)
                return default_value;

            string[] array = value.GetArray();

            GrowArray<int> result = new GrowArray<int>(8);

            for (int i = 0; i < array.Length; i++)
            {
                AppendArrayParsed(result, array[i]);
            }

            return result.ToArray();
        }

        // Returns a float array in equation form.
        public float[] GetFloatArray(string name, float[] default_value = null)
        {
            DefValue value = GetValue(name);
            if (value.value == null)
                return default_value;
            return value.GetFloatArray(',', Variables);
        }

        // Writes a value to the def.
        public void Write(string name, object value)
        {
            DefValue def = new DefValue();
            def.name = name;
            // Throws if value is null; the new value is always appended, even when the name
            // already exists.
            def.value = value.ToString();
            Values.Add(def);
        }

        void AppendArrayParsed(GrowArray<int> array, string line)
        {
            line = line.Trim();

            if (line.Contains("|"))
            {
                string[] values = line.Split('|');
                int from = EquationParser.GetInt(values[0], Variables);
                int to = EquationParser.GetInt(values[1], Variables);

                // Both ends are included in either direction, e.g. "2|5" gives 2,3,4,5 and "5|2"
                // gives 5,4,3,2.
                if (from < to)
                {
                    for (; from <= to; from++)
                    {
                        array.Add(from);
                    }
                }
                else
                {
                    while (from >= to)
                    {
                        array.Add(from);

                        from--;
                    }
                }

                return;
            }

            if (line.Length > 2)
                if (line[0] == 'r' && line[1] == '=')
                {
                    // The dot is the separator, so the bounds cannot hold decimals; any other part
                    // count falls through to a plain number.
                    string[] values = line.Substring(2).Split('.');

                    if (values.Length == 3)
                    {
                        int min = EquationParser.GetInt(values[0], Variables);
                        int step = EquationParser.GetInt(values[1], Variables);
                        int max = EquationParser.GetInt(values[2], Variables);

                        // Max is excluded, e.g. "r=0.5.20" gives 0,5,10,15; a step of 0 or below
                        // with min under max never ends.
                        for (; min < max; min += step)
                        {
                            array.Add(min);
                        }
                        return;
                    }
                }

            array.Add(EquationParser.GetInt(line, Variables));
        }

        public override string ToString()
        {
            return name;
        }

        public void GetData(SavingStream stream)
        {
            stream += name;
            stream += Line;

            stream += Values.Count;
            for (int i = 0; i < Values.Count; i++)
            {
                Values[i].GetData(stream);
            }

            // Throws once FinishLoading has nulled Methods, so the tree must be saved before it is
            // finished.
            stream += Methods.Count;
            for (int i = 0; i < Methods.Count; i++)
            {
                Methods[i].Parser.GetData(stream);
            }

            stream += Children.Count;
            for (int i = 0; i < Children.Count; i++)
            {
                Children[i].GetData(stream);
            }
        }

        /// <summary>
        /// Reads fields in the same order GetData writes them; custom methods are passed only to
        /// the top node, children get null.
        /// </summary>
        public void SetData(ReadingStream stream, IMethodCustom[] methods = null)
        {
            name = stream;
            Line = stream;

            int valueCount = stream;
            Values.EnsureCapacity(valueCount);
            for (int i = 0; i < valueCount; i++)
            {
                DefValue value = new DefValue();
                value.SetData(stream);
                Values.Add(value);
            }

            int methodCount = stream;
            Methods.EnsureCapacity(methodCount);
            for (int i = 0; i < methodCount; i++)
            {
                MethodParser parser = new MethodParser(stream);
                Methods.Add(DefValueParser.TryReadMethod(parser, methods));
            }

            int childrenCount = stream;
            Children.EnsureCapacity(childrenCount);
            for (int i = 0; i < childrenCount; i++)
            {
                DefValueArray child = new DefValueArray();
                // File is not in the stream, so children inherit the reading node's File, which
                // must be set before this call.
                child.File = File;
                child.SetData(stream, null);
                Children.Add(child);
            }
        }
    }
}
