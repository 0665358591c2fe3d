/*
 * Evaluates an arithmetic expression string that can hold + - * / %, parentheses, (float) and
 * (int) casts, decimal and e-notation literals, and named variables, and returns the result as a
 * decimal, float, int or long. One ParseState cursor runs through a recursive descent. GetNext
 * reads an operand, handling a leading sign, '/', '(' or a variable name, and hands it to
 * PerformOperation. PerformOperation reads the next operator with ReadOperation, then either
 * returns the operand to its caller or parses a right operand through GetNext and combines the
 * two. Precedence is carried in ParseState.operation, which PerformOperation sets before recursing
 * and restores afterwards; invalid input sets Valid false, and GetDecimal turns any exception into
 * 0.
 */
namespace PriraVio.Utility
{
    public static class EquationParser
    {
        /// <summary>
        /// The numeric order is the precedence that PerformOperation tests with '&gt;': when the
        /// current level is above the next operator's, the operand ends there, so in that test Div
        /// binds tightest and Add loosest.
        /// </summary>
        private enum Operation : byte
        {
            Add,
            Modulus,
            Mult,
            Div,
        }

        /// <summary>
        /// Cursor and flags shared by every recursive call of one parse; the '(' branch of GetNext
        /// makes a fresh one for a group or cast so that its ')' and its level stay apart from the
        /// outer parse.
        /// </summary>
        private class ParseState
        {
            public string Text { get; private set; }
            public bool Valid { get; private set; }

            public EquationVariable[] Variables { get; private set; }

            /// <summary>
            /// Index of the next unread character; readers advance it, and PerformOperation steps
            /// it back by one so a caller can re-read an operator.
            /// </summary>
            public int pos = 0;
            /// <summary>
            /// Level of the operator whose right operand is being parsed; starting at Add, the
            /// lowest, lets the first operator of any kind proceed.
            /// </summary>
            public Operation operation = Operation.Add;
            /// <summary>
            /// Set by ReadOperation on ')' so Finished turns true before the end of Text, which
            /// closes a group.
            /// </summary>
            public bool force_finish = false;
            /// <summary>
            /// Set when the next operand is to be negated or marked as a divisor; PerformOperation
            /// applies and clears them on the first operand it receives.
            /// </summary>
            public bool negate = false;
            public bool divisor = false;

            public char this[int i]
            {
                get
                {
                    return Text[i];
                }
            }

            public bool Finished
            {
                get
                {
                    return pos == Text.Length || force_finish;
                }
            }

            public ParseState(string text, EquationVariable[] variables)
            {
                this.Text = text;
                this.Valid = true;
                this.Variables = variables;
            }

            /// <summary>
            /// Reads a name up to whitespace or one of + - * / % ); an unknown name yields null.
            /// </summary>
            public SmartNumber? GetVariable()
            {
                // With no variables the name is not consumed and pos stays where it is.
                if (Variables == null || Variables.Length == 0)
                {
                    return null;
                }
                string name = "";
                while (pos < Text.Length)
                {
                    if (char.IsWhiteSpace(Text[pos]))
                    {
                        break;
                    }
                    else if (Text[pos] == '+' || Text[pos] == '-' || Text[pos] == '*' || Text[pos] == '/' || Text[pos] == '%' || Text[pos] == ')')
                    {
                        break;
                    }
                    name += Text[pos];
                    pos++;
                }
                // Names compare with the ordinal, case-sensitive string ==; when two variables
                // share a name, the first in the array wins.
                for (int i = 0; i < Variables.Length; i++)
                {
                    if (Variables[i].Name == name)
                    {
                        return Variables[i].Number;
                    }
                }
                return null;
            }

            /// <summary>
            /// Peeks past whitespace without moving pos; the ' ' returned at the end makes the
            /// callers' char.IsDigit checks see no digit.
            /// </summary>
            public char NextChar()
            {
                for (int i = pos; i < Text.Length; i++)
                {
                    if (!char.IsWhiteSpace(Text[i]))
                    {
                        return Text[i];
                    }
                }
                return ' ';
            }

            /// <summary>
            /// Text is overwritten with the message and the position, so "1+2x" leaves "Invalid
            /// operator x at 3" and Text no longer holds the equation; Valid false makes ReadNumber
            /// and PerformOperation return early.
            /// </summary>
            public void Invalidate(string text)
            {
                this.Text = text + " at " + pos;
                this.Valid = false;
            }

            /// <summary>
            /// Debug view that puts the current character in brackets, e.g. "1+2" at pos 1 gives
            /// "1[+]2".
            /// </summary>
            public override string ToString()
            {
                string s = "";
                for (int i = 0; i < pos; i++)
                {
                    s += Text[i];
                }
                s += "[" + Text[pos] + "]";
                for (int i = pos + 1; i < Text.Length; i++)
                {
                    s += Text[i];
                }
                return s;
            }
        }

        /// <summary>
        /// Null or empty text gives 0, and an exception thrown anywhere in the parse is caught and
        /// also gives 0.
        /// </summary>
        public static decimal GetDecimal(string text, params EquationVariable[] variables)
        {
            if (text == null || text == "")
            {
                return 0.0m;
            }
            try
            {
                return GetNext(new ParseState(text, variables)).GetDecimal();
            }
            catch
            {
                return 0.0m;
            }
        }

        public static float GetFloat(string text, params EquationVariable[] variables)
        {
            return (float)GetDecimal(text, variables);
        }

        public static int GetInt(string text, params EquationVariable[] variables)
        {
            // Clamping before the cast holds results that are out of range at the int limits, so a
            // result such as 3e10 becomes int.MaxValue; the decimal-to-int cast then truncates
            // toward zero, so 2.7 gives 2 and -2.7 gives -2.
            return (int)Math.Clamp(GetDecimal(text, variables), int.MinValue, int.MaxValue);
        }

        public static long GetLong(string text, params EquationVariable[] variables)
        {
            return (long)Math.Clamp(GetDecimal(text, variables), long.MinValue, long.MaxValue);
        }

        /// <summary>
        /// Reads one operand at pos and, through PerformOperation, the operators and operands that
        /// follow it at the current level.
        /// </summary>
        private static SmartNumber GetNext(ParseState state)
        {
            // Leading whitespace is skipped; text that holds only whitespace from here on yields
            // the default value.
            while (char.IsWhiteSpace(state.Text[state.pos]))
            {
                state.pos++;
                if (state.pos == state.Text.Length)
                {
                    return SmartNumber.Get();
                }
            }
            char c = state.Text[state.pos];
            if (char.IsDigit(c))
            {
                return PerformOperation(SmartNumber.Get(ReadNumber(state)), state);
            }
            // An operator or '(' on the last character has no operand, so it evaluates to the
            // default value.
            if (state.pos + 1 >= state.Text.Length && (c == '/' || c == '+' || c == '-' || c == '('))
            {
                return SmartNumber.Get();
            }
            else if (c == '/')
            {
                // Reached when PerformOperation has stepped back onto a '/'. The operand after it
                // is flagged div so a later Div can tell a divisor from a dividend. For 8/2/2 the
                // first 2 is flagged and meets the second 2, which gives 4, and 8 is then divided
                // by 4, giving 2.
                state.pos++;
                SmartNumber right2;
                if (char.IsDigit(state.NextChar()))
                {
                    right2 = SmartNumber.Get(ReadNumber(state));
                }
                else
                {
                    // An operand that is not a literal, such as a variable or a group, gets the
                    // flag through PerformOperation, which marks the first operand it receives.
                    state.divisor = true;
                    right2 = GetNext(state);
                }
                right2.div = true;
                return PerformOperation(right2, state);
            }
            else if (c == '+')
            {
                // '+' only advances and the operand keeps its sign, so "2++3" reads as 2+3 and
                // gives 5.
                state.pos++;
                SmartNumber right1;
                if (char.IsDigit(state.NextChar()))
                {
                    right1 = SmartNumber.Get(ReadNumber(state));
                }
                else
                {
                    right1 = GetNext(state);
                }
                return PerformOperation(right1, state);
            }
            else if (c == '-')
            {
                state.pos++;
                // Toggling instead of setting lets signs cancel: in "--3" the inner call clears
                // the flag again and the result is 3.
                state.negate = !state.negate;
                SmartNumber right;
                if (char.IsDigit(state.NextChar()))
                {
                    right = SmartNumber.Get(ReadNumber(state));
                }
                else
                {
                    right = GetNext(state);
                }
                // Subtraction is stored as adding a negated operand, which is why ReadOperation
                // maps '-' to Add; PerformOperation negates the first operand it receives.
                return PerformOperation(right, state);
            }
            else if (c == '(')
            {
                // A cast name and its ')' must follow '(' with no spaces to match; otherwise pos
                // stays just past '(' and the group is parsed as a plain subexpression.
                state.pos++;
                c = state.Text[state.pos];
                bool float_bool = true;
                if (Match(state, "float)"))
                {
                    state.pos += ("float)").Length;
                }
                else if (Match(state, "int)"))
                {
                    float_bool = false;
                    state.pos += ("int)").Length;
                }
                // A separate state keeps the group's level and the force_finish set by its ')'
                // apart from the outer parse, which resumes at tmp.pos. Pending negate or divisor
                // flags stay on state, so they apply to the group's result further down.
                ParseState tmp = new ParseState(state.Text, state.Variables);
                tmp.pos = state.pos;
                // A cast applies only to the operand after it, so its parse stops at the next
                // operator.
                if (state.Text[state.pos - 1] == ')')
                {
                    // byte.MaxValue is above every Operation member, so tmp's first
                    // PerformOperation finds its level higher than any operator and returns the
                    // operand alone.
                    tmp.operation = (Operation)byte.MaxValue;
                }
                SmartNumber number = GetNext(tmp);
                // float_bool starts true, so a plain group such as (2+3) is converted to decimal,
                // just like one cast with (float).
                if (float_bool)
                {
                    number.ConvertToDecimal();
                }
                else
                {
                    number.ConvertToLong();
                }
                // tmp.pos sits after the ')' or after the cast's operand, so the outer parse
                // continues from there at its own operator level.
                state.pos = tmp.pos;
                return PerformOperation(number, state);
            }
            else
            {
                // Any other character starts a variable name; an unknown name skips
                // PerformOperation and yields the default value below.
                SmartNumber? number = state.GetVariable();
                if (number != null)
                {
                    return PerformOperation((SmartNumber)number, state);
                }
            }
            return SmartNumber.Get();
        }

        /// <summary>
        /// Combines left with what follows it at the current level. It applies pending negate and
        /// divisor flags, reads the next operator, and then either hands left back or parses the
        /// right operand, combines the two and recurses for the next operator.
        /// </summary>
        private static SmartNumber PerformOperation(SmartNumber left, ParseState state)
        {
            if (state.negate)
            {
                left.Multiply(-1L);
                state.negate = false;
            }
            if (state.divisor)
            {
                left.div = true;
                state.divisor = false;
            }
            Operation operation = ReadOperation(state);
            // Saved so the level can be restored after the right operand, because the nested
            // GetNext runs at the new operator's level.
            Operation old_operation = state.operation;

            if (!state.Valid)
            {
                return SmartNumber.Get();
            }

            // A weaker operator than the current level ends this operand, and so does any
            // operator after a modulus's right operand, so a modulus binds left to right like
            // '*' and '/'; pos steps back so the caller re-reads that operator.
            if (state.Finished || state.operation > operation || state.operation == Operation.Modulus)
            {
                if (!state.Finished)
                {
                    state.pos--;
                }
                return left;
            }

            // The step back lets GetNext re-read '+', '-' or '/' and apply the sign or the div
            // flag to the right operand; '*' and '%' mean nothing there, so they stay consumed.
            if (operation == Operation.Add || operation == Operation.Div)
            {
                state.pos--;
            }

            state.operation = operation;

            // Parsing the right operand at the new level makes it take in tighter operators first:
            // in 2+3*4 the right operand of '+' comes back as 12, giving 14.
            SmartNumber right = GetNext(state);
            if (!state.Valid)
            {
                return SmartNumber.Get();
            }

            switch (operation)
            {
                case Operation.Add:
                    left.Add(right);
                    break;
                case Operation.Div:
                    // A zero divisor ends this subexpression with the default value.
                    if (right.GetDecimal() == 0)
                    {
                        return SmartNumber.Get();
                    }
                    // A left that is itself a divisor means a chain such as /2/2, where the
                    // divisors multiply: 2 times 2 gives the 4 that the dividend is later divided
                    // by.
                    if (left.div)
                    {
                        left.Multiply(right);
                    }
                    else
                    {
                        left.Divide(right);
                    }
                    break;
                case Operation.Mult:
                    left.Multiply(right);
                    break;
                case Operation.Modulus:
                    left.Modulus(right);
                    break;
            }

            // Restoring the level makes the next operator compare against the caller's level: in
            // 2*3+4 the level drops back to Add after 2*3, so '+' is handled here with 6 as left,
            // and the result is 10.
            state.operation = old_operation;

            if (state.Finished)
            {
                return left;
            }
            else
            {
                return PerformOperation(left, state);
            }
        }

        /// <summary>
        /// Reads a numeric literal at pos. It accepts a leading sign, '.' or ',' as the decimal
        /// separator, an 'f' suffix and an e or E exponent, and it leaves pos on the first
        /// character not taken.
        /// </summary>
        private static object? ReadNumber(ParseState state, bool force_float = false)
        {
            decimal result = 0.0m;
            // start is the index of the first digit or sign and stays -1 until one is seen;
            // decimal_start is the index of the last separator seen.
            int start = -1;
            int decimal_start = -1;

            bool is_float = force_float;
            bool is_negative = false;

            while (state.pos < state.Text.Length)
            {
                char c = state[state.pos];
                if (char.IsDigit(c))
                {
                    if (start == -1)
                    {
                        start = state.pos;
                    }
                    // Digits build up a whole number, and the fraction is scaled down afterwards
                    // by how many characters followed the separator.
                    result *= 10;
                    result += c - '0';
                }
                else if (char.IsWhiteSpace(c))
                {
                    // Whitespace ends the number only after a digit or sign has been read and the
                    // value so far is nonzero; otherwise it is skipped, so "- 5" reads as -5.
                    if (start != -1 && result != 0)
                    {
                        break;
                    }
                }
                else if (c == '.' || c == ',')
                {
                    // A separator with no digit or sign before it makes the parse invalid.
                    if (start == -1)
                    {
                        state.Invalidate("Invalid . at number");
                        break;
                    }
                    decimal_start = state.pos;
                    is_float = true;
                }
                else if (c == 'f')
                {
                    if (start == -1)
                    {
                        state.Invalidate("Invalid f at number");
                        break;
                    }
                    // 'f' is consumed and ends the number, and decimal_start moves on with pos so
                    // the scaling counts only fraction digits: in 1.5f pos ends at 4 and
                    // decimal_start becomes 2, so 15 is divided by 10^(4-2-1), giving 1.5.
                    is_float = true;
                    state.pos++;
                    if (decimal_start != -1)
                    {
                        decimal_start++;
                    }
                    break;
                }
                else if (c == '-')
                {
                    // A sign after digits belongs to the next operator, so it ends the number
                    // without being consumed.
                    if (start != -1)
                    {
                        break;
                    }
                    start = state.pos;
                    is_negative = true;
                }
                else if (c == '+')
                {
                    if (start != -1)
                    {
                        break;
                    }
                    start = state.pos;
                }
                else if (c == 'e' || c == 'E')
                {
                    if (start == -1)
                    {
                        state.Invalidate("Invalid e notation");
                        break;
                    }
                    // Fraction digits are scaled before the exponent is read, so the exponent
                    // characters are not counted as digits.
                    if (decimal_start != -1)
                    {
                        result /= Pow(10, state.pos - decimal_start - 1);
                        decimal_start = -1;
                    }
                    state.pos++;
                    // The exponent is read by a nested call that starts just past the e, so it may
                    // carry its own sign; 1.5e2 becomes 1.5 first and is then multiplied by 10^2,
                    // giving 150. A null from a failed read becomes 1, and the invalid state then
                    // makes this method return null.
                    decimal exp = (decimal)(ReadNumber(state, true) ?? 1.0m);
                    result *= Pow(10, exp);
                    break;
                }
                else
                {
                    break;
                }
                state.pos++;
            }

            if (!state.Valid)
            {
                return null;
            }

            if (decimal_start != -1)
            {
                // 1.25 ends with pos 4 and decimal_start 1, so 125 is divided by 10^(4-1-1) = 100.
                result /= Pow(10, state.pos - decimal_start - 1);
            }

            if (is_negative)
            {
                result = -result;
            }

            return is_float ? result : (long)result;
        }

        /// <summary>
        /// Multiplies while i &lt; power, so 10 to the power 3 is 10*10*10, and a power of 0 or
        /// below gives 1.
        /// </summary>
        private static decimal Pow(decimal amount, decimal power)
        {
            decimal result = decimal.One;
            for (int i = 0; i < power; i++)
            {
                result *= amount;
            }
            return result;
        }

        /// <summary>
        /// Skips whitespace and consumes one operator, mapping both '+' and '-' to Add. At the end
        /// of Text or on ')' no operator is found, and Add is returned with Finished true, so
        /// callers stop; any other character makes the parse invalid.
        /// </summary>
        private static Operation ReadOperation(ParseState state)
        {
            while (state.pos < state.Text.Length)
            {
                char c = state[state.pos];
                if (char.IsWhiteSpace(c))
                {
                    state.pos++;
                    continue;
                }
                if (c == '+' || c == '-')
                {
                    state.pos++;
                    return Operation.Add;
                }
                if (c == '*')
                {
                    state.pos++;
                    return Operation.Mult;
                }
                if (c == '/')
                {
                    state.pos++;
                    return Operation.Div;
                }
                if (c == '%')
                {
                    state.pos++;
                    return Operation.Modulus;
                }
                if (c == ')')
                {
                    // Consuming ')' and setting force_finish ends only the group's own ParseState;
                    // the outer state picks up again through tmp.pos.
                    state.pos++;
                    state.force_finish = true;
                }
                break;
            }
            if (!state.Finished)
            {
                state.Invalidate("Invalid operator " + state.Text[state.pos]);
            }
            return Operation.Add;
        }

        private static bool Match(ParseState state, string text)
        {
            // The length check keeps the loop below from indexing past the end of Text.
            if (state.Text.Length < text.Length + state.pos)
            {
                return false;
            }
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != state.Text[state.pos + i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
