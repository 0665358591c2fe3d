/*
 * One element of a parsed XML tree: its name, child tags, attributes, parent and the text directly
 * inside it. It offers lookups by child name or attribute value, and helpers that convert the
 * element text as XMLAttribute does for values. Failed lookups return an Invalid tag made by the
 * empty constructor instead of null, so chained GetTag calls keep returning Invalid tags.
 */
using PriraVio.Utility;
using System;

namespace PriraVio.XML
{
	public class XMLTag
	{
		public string name;
		public GrowArray<XMLTag> Children { get; private set; }
		public GrowArray<XMLAttribute> Attributes { get; private set; }
		public XMLTag parent;
		public string element;

		/// <summary>
		/// Only the empty constructor leaves Children null. Its Attributes are null too, so
		/// GetAttribute and GetAttributeFloat need a valid tag.
		/// </summary>
		public bool Invalid { get { return Children == null; } }


		public XMLTag() { }

		public XMLTag(string name)
		{
			this.name = name;
			Children = new GrowArray<XMLTag>(2);
			Attributes = new GrowArray<XMLAttribute>(2);
			element = null;
		}

		public XMLTag GetTag(string name)
		{
			if (Children != null)
			{
				for (int i = 0; i < Children.Count; i++)
				{
					if (Children[i].name == name)
						return Children[i];
				}
			}
			return new XMLTag();
		}

		/// <summary>
		/// Returns the first child whose attribute of that name equals value exactly.
		/// </summary>
		public XMLTag GetTagByAttribute(string name, string value)
		{
			if (Children != null)
			{
				for (int i = 0; i < Children.Count; i++)
				{
					XMLAttribute attribute = Children[i].GetAttribute(name);
					if (attribute != null && attribute.value == value)
						return Children[i];
				}
			}
			return new XMLTag();
		}

		public XMLAttribute GetAttribute(string name)
		{
			for(int i=0;i<Attributes.Count;i++)
			{
				if (Attributes[i].name == name)
					return Attributes[i];
			}
			return null;
		}

		/// <summary>
		/// Returns default_value only when the attribute is missing; a present attribute is always
		/// converted through GetFloat.
		/// </summary>
		public float GetAttributeFloat(string name, float default_value)
		{
			for (int i = 0; i < Attributes.Count; i++)
			{
				if (Attributes[i].name == name)
					return Attributes[i].GetFloat();
			}
			return default_value;
		}

		public int GetInt() { return (int)EquationParser.GetFloat(element); }

		public uint GetUInt() { return (uint)EquationParser.GetFloat(element); }

		public float GetFloat() { return EquationParser.GetFloat(element); }

		/// <summary>
		/// Unlike GetFloat, a tag with no element text gives 0.
		/// </summary>
		public float TryGetFloat()
		{
			if (element != null)
				return EquationParser.GetFloat(element);
			return 0f;
		}

		public bool GetBool() { return bool.Parse(element); }

		public VectorRectangle GetVectorRectangle()
		{
			// Element text is trimmed first, dropping the surrounding whitespace from the file.
			// One or two parts use the shorter constructors, and any other count needs four.
			string[] split = element.Trim().Split(',');
			if (split.Length == 1)
				return new VectorRectangle(EquationParser.GetFloat(split[0]));
			if (split.Length == 2)
				return new VectorRectangle(EquationParser.GetFloat(split[0]), EquationParser.GetFloat(split[1]));
			return new VectorRectangle(
				EquationParser.GetFloat(split[0]), EquationParser.GetFloat(split[1]),
				EquationParser.GetFloat(split[2]), EquationParser.GetFloat(split[3]));
		}

		public object GetEnum(Type type) { return Enum.Parse(type, element); }

		public string[] GetArray(char split = ',', bool trim = false)
		{
			string[] a = element.Trim().Split(split);
			if (trim)
			{
				for (int i = 0; i < a.Length; i++)
					a[i] = a[i].Trim();
			}
			return a;
		}

		public string[] GetArray(bool trim = false) 
		{
			string[] a = element.Trim().Split(',');
			if (trim)
			{
				for (int i = 0; i < a.Length; i++)
					a[i] = a[i].Trim();
			}
			return a;
		}

		/// <summary>
		/// Splits on spaces by default, unlike XMLAttribute's comma, and trims each part before
		/// parsing.
		/// </summary>
		public int[] GetIntArray(char split = ' ')
		{
			string[] a = element.Trim().Split(split);
			int[] b = new int[a.Length];
			for (int i = 0; i < a.Length; i++)
				b[i] = EquationParser.GetInt(a[i].Trim());
			return b;
		}

		public float[] GetFloatArray(char split = ' ')
		{
			string[] a = element.Trim().Split(split);
			float[] b = new float[a.Length];
			for (int i = 0; i < a.Length; i++)
				b[i] = EquationParser.GetFloat(a[i].Trim());
			return b;
		}

		/// <summary>
		/// Name and element text are joined with no separator.
		/// </summary>
		public override string ToString()
		{ return name + (element == null ? "" : element); }
	}
}
