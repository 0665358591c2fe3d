/*
 * Strips or keeps parts of a definition text according to preprocessor-style directives and a list
 * of defined constant names, before the text is tokenised. Validate is the entry point. A leading
 * #ignore returns the rest of the text, text with no '#' is returned unchanged, and anything else
 * is copied by Construct into a StringBuilder. Construct copies the text between directives and
 * hands each #if to ChooseOption, which evaluates conditions with EvaluateConstant and recursively
 * Constructs the chosen branch. GetEndPos and GetExitPos find where branches and whole blocks end,
 * and a true #stopif ends the copy of the current range.
 */
using System;
using System.Text;

namespace PriraVio.DefReader
{
    public class DefValueConstants
    {
        /// <summary>
        /// Each directive counts only when the next character is whitespace, as NextReads requires,
        /// so #ifx does not match, and neither does a directive with nothing after it at the very
        /// end of the text.
        /// </summary>
        const string Const_if = "#if";
        const string Const_elif = "#elif";
        const string Const_else = "#else";
        const string Const_endif = "#endif";

        const string Const_stopif = "#stopif";
        const string Const_ignore = "#ignore";

        /// <summary>
        /// Output built by Construct; the constructor fills it and Validate reads it once.
        /// </summary>
        StringBuilder result;
        /// <summary>
        /// Names that count as defined; a null list becomes empty, so every #if NAME is false and
        /// every #if !NAME is true.
        /// </summary>
        string[] constants;

        DefValueConstants(ReadOnlySpan<char> text, string[] constants)
        {
            result = new StringBuilder();
            this.constants = constants ?? new string[0];
            Construct(text, 0, text.Length);
        }

        public static string Validate(string text, string[] constants)
        {
            // #ignore is recognised only at index 0 and must be followed by whitespace; the
            // returned text begins at that whitespace character.
            if (text.Length >= Const_ignore.Length && text[0] == '#' && NextReads(text.AsSpan(), 0, Const_ignore))
            {
                return text.AsSpan(Const_ignore.Length).ToString();
            }
            // A text without any '#' cannot hold a directive, so it skips the copy pass; a '#'
            // that starts no directive is copied through unchanged in either case.
            if (!HasConstants(text))
            {
                return text;
            }
            else
            {
                return new DefValueConstants(text, constants).result.ToString();
            }
        }

        static bool HasConstants(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '#')
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Copies text[start, end) into result, replacing each #if block with its chosen branch;
        /// definition_start marks the first character not yet copied.
        /// </summary>
        void Construct(ReadOnlySpan<char> text, int start, int end)
        {
            int definition_start = start;
            for (int pos = start; pos < end;)
            {
                if (text[pos] == '#')
                {
                    if (NextReads(text, pos, Const_if))
                    {
                        // The character just before the '#', normally the previous line's newline,
                        // is left out, so removing a directive line leaves no blank line behind.
                        if (definition_start < pos - 1)
                        {
                            result.Append(text.Slice(definition_start, pos - 1 - definition_start));
                        }
                        // ChooseOption appends the chosen branch itself and returns the start of
                        // the line after the matching #endif, where copying resumes.
                        pos = ChooseOption(text, pos + Const_if.Length);
                        definition_start = pos;
                    }
                    else if (NextReads(text, pos, Const_stopif))
                    {
                        if (definition_start < pos - 1)
                        {
                            result.Append(text.Slice(definition_start, pos - 1 - definition_start));
                        }
                        // The #stopif line itself is never copied; if its condition is false,
                        // copying resumes on the following line.
                        definition_start = GetNextLine(text, pos + Const_stopif.Length);
                        if (EvaluateConstant(text, pos + Const_stopif.Length))
                        {
                            // A true condition drops everything after the #stopif line to the end
                            // of this range, skipping the final append below.
                            return;
                        }
                        pos++;
                    }
                    else
                    {
                        pos++;
                    }
                }
                else
                {
                    pos++;
                }
            }
            // The last character of the range is excluded, matching GetEndPos and GetExitPos,
            // which return the position of the next '#'; a range ending at the end of the text
            // keeps its last character.
            int stop = end == text.Length ? end : end - 1;
            if (definition_start < stop)
            {
                result.Append(text.Slice(definition_start, stop - definition_start));
            }
        }

        /// <summary>
        /// True when value occurs at pos and is followed by a whitespace character; at least one
        /// character must follow value.
        /// </summary>
        static bool NextReads(ReadOnlySpan<char> text, int pos, string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                if (i + pos >= text.Length || text[pos + i] != value[i])
                {
                    return false;
                }
            }
            return text.Length > pos + value.Length && Char.IsWhiteSpace(text[pos + value.Length]);
        }

        /// <summary>
        /// pos is just after the '#if'. The #if condition is tried first, then each #elif in order,
        /// then #else, and only the first true branch is passed to Construct. Returns the line
        /// after the block's #endif, or text.Length if none is found.
        /// </summary>
        int ChooseOption(ReadOnlySpan<char> text, int pos)
        {
            if (EvaluateConstant(text, pos))
            {
                pos = GetNextLine(text, pos);
                int end = GetEndPos(text, pos);
                Construct(text, pos, end);
                // Searching from the branch start with depth 1 steps over any later #elif or #else
                // branches and nested blocks up to the matching #endif.
                return GetExitPos(text, pos);
            }
            while (pos < text.Length)
            {
                // From the rest of a false directive line, jumps to the next #elif, #else or
                // #endif at this nesting level.
                pos = GetEndPos(text, pos);
                if (NextReads(text, pos, Const_endif))
                {
                    break;
                }
                if (NextReads(text, pos, Const_else))
                {
                    pos = GetNextLine(text, pos + Const_else.Length);
                    int end = GetEndPos(text, pos);
                    Construct(text, pos, end);
                    break;
                }
                if (NextReads(text, pos, Const_elif))
                {
                    // A false #elif leaves pos after its keyword, so the next GetEndPos call moves
                    // on to the following branch marker.
                    pos += Const_elif.Length;
                    if (EvaluateConstant(text, pos))
                    {
                        pos = GetNextLine(text, pos);
                        int end = GetEndPos(text, pos);
                        Construct(text, pos, end);
                        break;
                    }
                }
            }
            // After a #endif, pos is on that '#', so GetExitPos closes its starting depth of 1
            // there at once.
            return GetExitPos(text, pos);
        }

        /// <summary>
        /// Takes the rest of the line from pos, ending one character before the next line start so
        /// the '\n' is removed, then trims it. An empty condition is false, and a leading '!'
        /// inverts the result. Names match ordinally and exactly: with constants {"DEBUG"}, DEBUG
        /// gives true, !DEBUG false, RELEASE false and !RELEASE true.
        /// </summary>
        bool EvaluateConstant(ReadOnlySpan<char> text, int pos)
        {
            int end = GetNextLine(text, pos);
            text = text.Slice(pos, end - 1 - pos).Trim();
            if (text.Length == 0)
            {
                return false;
            }
            bool condition = true;
            if (text[0] == '!')
            {
                text = text.Slice(1);
                condition = false;
            }
            for (int constant_pos = 0; constant_pos < constants.Length; constant_pos++)
            {
                if (text.CompareTo(constants[constant_pos].AsSpan(), StringComparison.Ordinal) == 0)
                {
                    return condition;
                }
            }
            return !condition;
        }

        /// <summary>
        /// Finds where the current branch ends: the next #elif, #else or #endif at depth 0, stepping
        /// over nested #if ... #endif pairs.
        /// </summary>
        static int GetEndPos(ReadOnlySpan<char> text, int pos)
        {
            int depth = 0;
            for (; pos < text.Length; pos++)
            {
                if (text[pos] == '#')
                {
                    if (NextReads(text, pos, Const_endif))
                    {
                        if (depth == 0)
                        {
                            return pos;
                        }
                        // A nested #endif closes one inner #if; #elif and #else inside nested
                        // blocks are passed over because they match only at depth 0.
                        depth--;
                    }
                    else if (NextReads(text, pos, Const_if))
                    {
                        depth++;
                    }
                    else if (depth == 0 && (NextReads(text, pos, Const_else) || NextReads(text, pos, Const_elif)))
                    {
                        return pos;
                    }
                }
            }
            return pos;
        }

        /// <summary>
        /// Starts at depth 1, as if inside an open #if, counts nested #if blocks, and returns the
        /// start of the line after the #endif that closes it, or text.Length when no such #endif
        /// exists.
        /// </summary>
        static int GetExitPos(ReadOnlySpan<char> text, int pos)
        {
            int depth = 1;
            for (; pos < text.Length; pos++)
            {
                if (text[pos] == '#')
                {
                    if (NextReads(text, pos, Const_endif))
                    {
                        depth--;
                        if (depth == 0)
                        {
                            return GetNextLine(text, pos + Const_endif.Length);
                        }
                    }
                    else if (NextReads(text, pos, Const_if))
                    {
                        depth++;
                    }
                }
            }
            return pos;
        }

        /// <summary>
        /// Returns the index just past the next '\n', or text.Length when there is none.
        /// </summary>
        static int GetNextLine(ReadOnlySpan<char> text, int pos)
        {
            for (; pos < text.Length; pos++)
            {
                if (text[pos] == '\n')
                {
                    return pos + 1;
                }
            }
            return pos;
        }
    }
}
