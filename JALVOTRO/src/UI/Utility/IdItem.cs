/*
 * Holds an id, a display name and an optional control, tooltip callback and color for one item,
 * plus a natural-order name comparison in which digit runs compare by numeric value.
 */
using JALVOTRO.UI.Control;
using System;
using Microsoft.Xna.Framework;

namespace JALVOTRO.UI.Utility
{
    public class IdItem
    {
        public int id;
        public string name;
        public IControl control;
        public Action<IControl> tooltip;
        public Color? color;

        public IdItem(int id, string name)
        {
            this.id = id;
            this.name = name;
        }

        public IdItem(int id, string name, Action<IControl> tooltip) : this(id, name)
        {
            this.tooltip = tooltip;
        }

        public static bool Smaller(IdItem a, IdItem b)
        {
            return Smaller(a.name, b.name);
        }

        /// <summary>
        /// Returns true only when a sorts strictly before b; equal strings, and a pair where one is
        /// a prefix of the other, both give false. Example: "item2" against "item10" reads 2 and 10
        /// at index 4, so the result is true.
        /// </summary>
        public static bool Smaller(string a, string b)
        {
            int max = a.Length < b.Length ? a.Length : b.Length;
            for (int i = 0; i < max; i++)
            {
                if (Char.IsDigit(a[i]) && Char.IsDigit(b[i]))
                {
                    var dif = CompareNumbers(a, b, i);
                    if (dif != 0) return dif < 0;
                    else for (; i < max && Char.IsDigit(a[i]); i++) { }
                    if (i == max) return false;
                }
                if (a[i] != b[i]) return a[i] < b[i];
            }
            return false;
        }

        private static int CompareNumbers(string a, string b, int pos)
        {
            // The names are swapped, so the result is a's number minus b's, which is negative when
            // a is smaller.
            var va = GetNumber(b, pos);
            var vb = GetNumber(a, pos);
            return vb - va;
        }

        private static int GetNumber(string text, int pos)
        {
            int val = 0;
            while (text.Length > pos && Char.IsNumber(text[pos]))
                val = val * 10 + (int)(text[pos++] - '0');
            return val;
        }
    }
}
