/*
 * Turns the text of one markup tag into a type and a payload: '#' plus six characters gives a
 * color, "brk" and "lbrk" give line breaks, 'c' plus text gives a code string, and "nb" gives
 * no-break.
 */
using System;

namespace JALVOTRO.Drawing
{
	public struct MarkupCode
	{
		public enum Type
		{
			None,
			Color,
			LineBreak,
			Code,
			NoBreak
		}
		public Type Code_type { get; private set; }

		public object Buffer { get; private set; }
		/// <summary>
		/// Text must not be empty, since text[0] is read first; text that matches no pattern
		/// returns Type.None with a null Buffer.
		/// </summary>
		public static MarkupCode Get(ReadOnlySpan<char> text)
		{
			MarkupCode code = new();
			//Color markups
			if (text[0] == '#' && text.Length == 7)
			{
				code.Code_type = Type.Color;
				code.Buffer = Utility.ColorUtility.GetColorFromHex(text[1..]);
			}
			else if (text[0] == 'b' && text.Length == 3 && text[1] == 'r' && text[2] == 'k')
			{
				code.Code_type = Type.LineBreak;
				// The flag tells the two break tags apart: true for "brk", false for "lbrk".
				code.Buffer = true;
			}
			else if (text[0] == 'l' && text.Length == 4 && text[1] == 'b' && text[2] == 'r' && text[3] == 'k')
			{
				code.Code_type = Type.LineBreak;
				code.Buffer = false;
			} else if (text[0] == 'c' && text.Length > 1)
			{
				code.Code_type = Type.Code;
				code.Buffer = text[1..].ToString();
			} else if (text[0] == 'n' && text.Length == 2 && text[1] == 'b')
			{
				code.Code_type = Type.NoBreak;
			}
			return code;
		}
	}
}
