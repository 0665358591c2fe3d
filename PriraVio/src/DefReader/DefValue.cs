using System;
using PriraVio.Utility;
using PriraVio.IO;
using Version = PriraVio.Utility.Version;

namespace PriraVio.DefReader
{
    // Class used for containing values.
    public class DefValue
    {
        // The name of the value.
        public string name;
        // The value in string form.
        public string value;

        // This is the line in the def where the def was declared.
        public int Line { get; internal set; }

        public DefValue()
        {
        }

        public DefValue(string name, string value)
        {
            this.name = name;
            this.value = value;
        }

        // Parses a def file line into a defvalue.
        public static DefValue Get(string line)
        {
            DefValue def = new DefValue();
            if (line.Contains("="))
            {
                string[] values = line.Split('=');

                def.name = values[0].Trim();
                def.value = values[1].Trim();
            }
            return def;
        }

        // Returns the value in equation form.
        public long GetLong(EquationVariable[] variables = null)
        {
            return EquationParser.GetLong(value, variables);
        }

        // Returns the value in equation form.
        public decimal GetDecimal(EquationVariable[] variables = null)
        {
            return EquationParser.GetDecimal(value, variables);
        }

        // Returns the value.
        public int GetInt(EquationVariable[] variables = null)
        {
            // Evaluated as a float and cast, so fractions are truncated toward zero, e.g. 2.9
            // gives 2.
            return (int)EquationParser.GetFloat(value, variables);
        }

        // Returns the value.
        public uint GetUInt(EquationVariable[] variables = null)
        {
            // Negative results cast to uint in an unchecked context do not fail.
            return (uint)EquationParser.GetFloat(value, variables);
        }

        // Returns the value.
        public float GetFloat(EquationVariable[] variables = null)
        {
            return EquationParser.GetFloat(value, variables);
        }

        // Returns the value.
        public bool GetBool()
        {
            return bool.Parse(value);
        }

        // Returns the vector value.
        public VectorRectangle GetVectorRectangle(EquationVariable[] variables = null)
        {
            // One value, two values or four values are read; three or more than four read only the
            // first four, and three fail on the fourth index.
            string[] split = value.Split(',');

            if (split.Length == 1) // If one value
                return new VectorRectangle(EquationParser.GetFloat(split[0], variables));

            if (split.Length == 2) // If two values
                return new VectorRectangle(EquationParser.GetFloat(split[0], variables), EquationParser.GetFloat(split[1], variables));

            return new VectorRectangle(EquationParser.GetFloat(split[0], variables), EquationParser.GetFloat(split[1], variables), EquationParser.GetFloat(split[2], variables), EquationParser.GetFloat(split[3], variables));
        }

        // Returns the DVector value in equation form.
        public DVector GetDVector(EquationVariable[] variables = null)
        {
            string[] split = value.Split(',');

            if (split.Length == 1) // If one value
                return new DVector(EquationParser.GetDecimal(split[0], variables));

            // Extra components after the second are ignored; the last return is reached only when
            // Split gives no parts, which it never does.
            if (split.Length >= 2) // If two values
                return new DVector(EquationParser.GetDecimal(split[0], variables), EquationParser.GetDecimal(split[1], variables));

            return new DVector();
        }

        // Returns the Version value in equation form.
        public Version GetVersion(EquationVariable[] variables = null)
        {
            string[] split = value.Split(',');

            // One to three parts give a version with missing parts as 0; four or more give a
            // default Version.
            if (split.Length == 1) // If one value
                return new Version((uint)EquationParser.GetInt(split[0], variables), 0, 0);

            if (split.Length == 2) // If two values
                return new Version((uint)EquationParser.GetInt(split[0], variables), (uint)EquationParser.GetInt(split[1], variables), 0);

            if (split.Length == 3) // If three values
                return new Version((uint)EquationParser.GetInt(split[0], variables), (uint)EquationParser.GetInt(split[1], variables), (uint)EquationParser.GetInt(split[2], variables));

            return new Version();
        }

        // Parses a value into an enum
        public object GetEnum(Type type)
        {
            // Case sensitive, and throws if the text matches no member of the type.
            return Enum.Parse(type, value);
        }

        // Returns the array value, if trim is true the values gets trimmed for spaces.
        public string[] GetArray(bool trim = false)
        {
            // Parts are not trimmed unless trim is set, so "a, b" yields " b" as the second part.
            string[] array = value.Split(',');
            if (trim)
            {
                for (int i = 0; i < array.Length; i++)
                {
                    array[i] = array[i].Trim();
                }
            }

            return array;
        }

        // Returns a value array in equation form.
        public decimal[] GetDecimalArray(char split = ',', EquationVariable[] variables = null)
        {
            string[] array = value.Split(split);
            decimal[] values = new decimal[array.Length];

            for (int i = 0; i < array.Length; i++)
            {
                values[i] = EquationParser.GetDecimal(array[i].Trim(), variables);
            }
            return values;
        }

        // Returns a value array in equation form.
        public int[] GetIntArray(char split = ',', EquationVariable[] variables = null)
        {
            string[] array = value.Split(split);
            int[] values = new int[array.Length];

            for (int i = 0; i < array.Length; i++)
            {
                values[i] = EquationParser.GetInt(array[i].Trim(), variables);
            }
            return values;
        }

        // Returns a value array in equation form.
        public float[] GetFloatArray(char split = ',', EquationVariable[] variables = null)
        {
            string[] array = value.Split(split);
            float[] values = new float[array.Length];

            for (int i = 0; i < array.Length; i++)
            {
                values[i] = EquationParser.GetFloat(array[i].Trim(), variables);
            }
            return values;
        }

        public override string ToString()
        {
            return name + " = " + value;
        }

        public void GetData(SavingStream stream)
        {
            // Field order here must match SetData exactly, or reading shifts every later field.
            stream += name;
            stream += value;
            stream += Line;
        }

        public void SetData(ReadingStream stream)
        {
            name = stream;
            value = stream;
            Line = stream;
        }
    }
}
