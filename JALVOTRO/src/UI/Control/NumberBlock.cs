/*
 * Text block that holds an arithmetic expression and reads it as a number clamped to min and max.
 * Typed text keeps only digits and a few operator characters, and leaving the field replaces the
 * text with the clamped result.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using PriraVio.Utility;
using System;
using System.Text;

namespace JALVOTRO.UI.Control
{
    public class NumberBlock : TextBlock
    {
        /// <summary>
        /// Inclusive bounds applied by each getter; the int, long and float ones cast them to their
        /// own type first.
        /// </summary>
        public decimal max = 100;
        public decimal min = 0;
        /// <summary>
        /// Chooses whether Unselect writes back a whole number or a decimal.
        /// </summary>
        public bool use_int;

        public NumberBlock(Drawing.IFont font)
            : base(font)
        {
        }

        public float GetFloat()
        {
            // The text is evaluated by EquationParser before clamping, so "2*3" with max 5 gives
            // 5.
            return Math.Clamp(EquationParser.GetFloat(text), (float)min, (float)max);
        }
        public int GetInt()
        {
            return Math.Clamp(EquationParser.GetInt(text), (int)min, (int)max);
        }
        public long GetLong()
        {
            return Math.Clamp(EquationParser.GetLong(text), (long)min, (long)max);
        }
        public decimal GetDecimal()
        {
            return Math.Clamp(EquationParser.GetDecimal(text), min, max);
        }


        protected override string ValidateText(string text)
        {
            StringBuilder builder = new StringBuilder(text);
            // Walks backward so removing a character does not shift the ones still to be checked.
            for (int i = builder.Length - 1; i >= 0; i--)
                if (!CharValid(builder[i]))
                    builder.Remove(i, 1);
            return builder.ToString();
        }
        protected override bool CharValid(char c)
        {
            // Accepts the ASCII range from '(' to '9': parentheses, the four operators, comma,
            // point and digits.
            return c >= '(' && c <= '9'; // less strict
        }

        public override void Unselect()
        {
            // Replaces the expression with its clamped value before the base class ends the
            // selection, so "(4+6)/4" becomes 2 when use_int is set.
            if (use_int)
                Text = GetLong().ToString();
            else
                Text = GetDecimal().ToString();
            base.Unselect();
        }
    }
}
