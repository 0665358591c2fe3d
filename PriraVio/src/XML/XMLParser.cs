/*
 * Builds a tree of XMLTag objects from XML text in a single forward scan. The constructor calls
 * Read until the cursor passes the end, and current tracks the open tag that new children attach
 * to. The root is a tag named after the file, so top-level elements become its children.
 * Unterminated input runs past the end of the text and throws.
 */
using System;

namespace PriraVio.XML
{
	public class XMLParser
	{
		private XMLDocument document;
		private string text;
		private int pos;
		private XMLTag current;

		private XMLParser(string file, string text = null)
		{
			document = new XMLDocument(file);
			current = document.parent;
			this.text = text ?? System.IO.File.ReadAllText(file);
			pos = 0;
			while (pos < this.text.Length)
				Read();
		}

		public static XMLDocument Get(string file)
		{ return new XMLParser(file).document; }

		public static XMLDocument Get(string file, string text)
		{ return new XMLParser(file, text).document; }

		private void Read()
		{
			// Characters other than '<' are skipped here, since text inside a tag is taken by
			// ReadElement.
			if (text[pos++] != '<') return;
			if (text[pos] == '?')
			{
				pos++;
				SkipInfo();
			}
			else if (text[pos] == '!' && text[pos + 1] == '-' && text[pos + 2] == '-')
			{
				pos += 3;
				SkipComment();
			}
			else if (text[pos] == '/')
			{
				pos++;
				string name = ReadTagName();
				if (text[pos] != '>' || name != current.name)
					throw new Exception($"Tag \"{current.name}\" does not close. Closed with \"{name}\".");
				current = current.parent;
				pos++;
			}
			else
			{
				XMLTag c = new XMLTag(ReadTagName());
				current.Children.Add(c);
				c.parent = current;
				current = c;

				ReadAttributes();

				if (text[pos] == '/' && text[pos + 1] == '>')
				{
					current = current.parent;
					pos += 2;
				}
				else if (text[pos] != '>')
					throw new Exception("Tag \"" + current.name + "\" ends with invalid character.");
				else
				{
					pos++;
					current.element = ReadElement();
				}
			}
		}

		/// <summary>
		/// Takes everything up to the next '&lt;', so for a tag with children it holds only the
		/// text before the first child.
		/// </summary>
		private string ReadElement()
		{
			int start = pos;
			while (text[pos] != '<')
				pos++;
			return text.Substring(start, pos - start);
		}

		private void ReadAttributes()
		{
			while (text[pos] != '>' && text[pos] != '/')
			{
				if (text[pos] != ' ') ParseAttribute();
				else pos++;
			}
		}

		private void ParseAttribute()
		{
			int start = pos;
			while (text[pos] != '=')
				pos++;
			string name = text.Substring(start, pos - start);
			// Skips '=' and the opening quote, so attributes must be written name="value" with
			// nothing between them. Only spaces separate attributes, so a tab or newline becomes
			// part of the next name.
			pos += 2;
			start = pos;
			while (text[pos] != '"')
				pos++;
			string value = text.Substring(start, pos - start);
			pos++;

			current.Attributes.Add(new XMLAttribute(name, value));
		}

		private void SkipInfo()
		{
			while (text[pos] != '?' && text[pos + 1] != '>')
				pos++;
			pos += 2;
		}

		private void SkipComment()
		{
			while (!(text[pos] == '-' && text[pos + 1] == '-' && text[pos + 2] == '>'))
				pos++;
			pos += 3;
		}

		private string ReadTagName()
		{
			int start = pos;
			while (text[pos] != '>' && text[pos] != '/' && text[pos] != ' ')
			{
				pos++;
			}
			return text.Substring(start, pos - start);
		}
	}
}
