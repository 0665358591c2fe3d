/*
 * A name/value pair from an XML tag, with helpers that convert the value text into numbers,
 * booleans, enums, rectangles and arrays; the numeric helpers go through EquationParser.
 */
using PriraVio.Utility;
using System;

namespace PriraVio.XML
{
	public class XMLAttribute
	{
		public string name;
		public string value;

		public XMLAttribute(string name, string value)
		{
			this.name = name;
			this.value = value;
		}

		/// <summary>
		/// The float result is cast, so fractions are truncated toward zero.
		/// </summary>
		public int GetInt() { return (int)EquationParser.GetFloat(value); }

		public uint GetUInt() {return (uint)EquationParser.GetFloat(value); }

		public float GetFloat() { return EquationParser.GetFloat(value); }

		public bool GetBool() { return bool.Parse(value); }

		/// <summary>
		/// One or two comma parts use the shorter constructors; any other count reads four parts,
		/// so it needs at least four.
		/// </summary>
		public VectorRectangle GetVectorRectangle()
		{
			string[] split = value.Split(',');
			if (split.Length == 1)
				return new VectorRectangle(EquationParser.GetFloat(split[0]));
			if (split.Length == 2)
				return new VectorRectangle(EquationParser.GetFloat(split[0]), EquationParser.GetFloat(split[1]));
			return new VectorRectangle(
				EquationParser.GetFloat(split[0]), EquationParser.GetFloat(split[1]),
				EquationParser.GetFloat(split[2]), EquationParser.GetFloat(split[3]));
		}

		public object GetEnum(Type type) { return Enum.Parse(type, value); }

		/// <summary>
		/// Parts keep their surrounding spaces unless trim is set, whereas GetIntArray and
		/// GetFloatArray always trim each part.
		/// </summary>
		public string[] GetArray(bool trim = false)
		{
			string[] a = value.Split(',');
			if (trim)
			{
				for (int i = 0; i < a.Length; i++)
					a[i] = a[i].Trim();
			}
			return a;
		}

		public int[] GetIntArray(char split = ',')
		{
			string[] a = value.Split(split);
			int[] b = new int[a.Length];
			for (int i = 0; i < a.Length; i++)
				b[i] = EquationParser.GetInt(a[i].Trim());
			return b;
		}

		public float[] GetFloatArray(char split = ',')
		{
			string[] a = value.Split(split);
			float[] b = new float[a.Length];
			for (int i = 0; i < a.Length; i++)
				b[i] = EquationParser.GetFloat(a[i].Trim());
			return b;
		}

		public override string ToString()
		{
			return name + " = " + value;
		}
	}
}
