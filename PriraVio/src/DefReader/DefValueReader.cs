/*
 * Splits a definition text into tokens, one at a time, for a caller that pulls them in order. The
 * constructor first passes the text through DefValueConstants.Validate with the given constants,
 * and every position afterwards refers to that processed text. GetNextContent resets the shared
 * DefValueReaderContent and calls ReadNext until a token type is set or the text ends. The caller
 * then checks Current_content and, for name or value tokens, calls ExtractValue or ExtractText,
 * which rebuild the text between the stored start and end. The line and position counters serve
 * only the messages raised by ThrowException.
 */
using System;
using System.Text;

namespace PriraVio.DefReader
{
    internal class DefValueReader
    {
        /// <summary>
        /// Zero-based line count; ThrowException reports it plus one.
        /// </summary>
        public int Current_line { get; private set; }
        /// <summary>
        /// Advanced only while blanks, comments or values are skipped, and reset to 1 on each new
        /// line, so it does not count every character read.
        /// </summary>
        public int Current_line_pos { get; private set; }

        string text;
        string file;

        int pos;
        DefValueReaderContent content;

        char Current_char => text[pos];
        char Next_char => text[pos + 1];
        /// <summary>
        /// True when pos + 1 is still inside the text, guarding Next_char.
        /// </summary>
        bool Next_char_valid => pos < text.Length - 1;

        public ReaderContentType Current_content
        {
            get => content.content_type;
            private set => content.content_type = value;
        }
        public bool Finished => pos >= text.Length;

        public DefValueReader(string text, string file, string[] constants)
        {
            this.text = DefValueConstants.Validate(text, constants);
            this.file = file;
            pos = 0;
            content = new DefValueReaderContent();
            Current_line = 0;
            Current_line_pos = 0;
        }

        public void GetNextContent(bool ignore_methods)
        {
            content.Invalidate();
            // Stops at the first token that sets a non-Empty type; a lone ';' or a run of blanks
            // keeps the loop going. At the end of the text Current_content stays Empty.
            while (!Finished && Current_content == ReaderContentType.Empty)
            {
                ReadNext(ignore_methods);
            }
        }

        public void ThrowException(string text)
        {
            throw new DefReaderException(text, file, $"line: {Current_line + 1}   position: {Current_line_pos + 1}");
        }

        public DefValue ExtractValue(bool trim_value)
        {
            return content.ExtractValue(text, trim_value);
        }

        public string ExtractText()
        {
            return content.ExtractText(text);
        }

        /// <summary>
        /// Handles one significant character at pos and updates content; the final pos++ always
        /// steps past that character, including the ';' reached by a value.
        /// </summary>
        void ReadNext(bool ignore_methods)
        {
            GetNextCharacter();
            if (Finished)
            {
                content.Invalidate();
                return;
            }
            switch (Current_char)
            {
                case ';':
                    // A name followed by ';' with no '=' becomes ChildEmpty; a ';' with nothing
                    // before it is discarded.
                    content.end = pos - 1;
                    if (content.start == -1)
                    {
                        content.Invalidate();
                    }
                    else if (Current_content == ReaderContentType.Empty)
                    {
                        Current_content = ReaderContentType.ChildEmpty;
                    }
                    break;
                case '=':
                    if (Current_content == ReaderContentType.Value)
                    {
                        ThrowException("Equal is declared several times. Did you miss semicolon?");
                    }
                    // The range from the name start through the value ends just before ';', so the
                    // '=' stays inside it for ExtractValue to split on.
                    ReadToTheTarget(';');
                    content.end = pos - 1;
                    Current_content = ReaderContentType.Value;
                    break;
                case '{':
                    if (content.start == -1)
                    {
                        ThrowException("Definition child must have a name before {.");
                    }
                    // The content range is the child's name, ending just before '{'.
                    content.end = pos - 1;
                    Current_content = ReaderContentType.ChildStart;
                    break;
                case '}':
                    content.end = pos;
                    Current_content = ReaderContentType.ChildEnd;
                    break;
                case '\n':
                    StartNewLine();
                    break;
                case '(':
                    // '(' marks a method only when a ';' follows before any '{' or '='. For
                    // example, Link(Base); is a Method, while in name(x) = 5; the '(' stays part
                    // of the name and the line is read later as a value.
                    if (ignore_methods || !ReadToTheTarget(';', '{', '='))
                    {
                        if (content.start == -1) content.start = pos;
                    }
                    else
                    {
                        content.end = pos - 1;
                        Current_content = ReaderContentType.Method;
                    }
                    break;
                case '/':
                    if (Next_char_valid && Next_char == '/')
                    {
                        // Skips to the newline; the pos++ below then steps over it.
                        GetNextLine();
                    }
                    else
                    {
                        if (content.start == -1) content.start = pos;
                    }
                    break;
                default:
                    if (content.start == -1) content.start = pos;
                    break;
            }
            pos++;
        }


        void StartNewLine()
        {
            Current_line++;
            Current_line_pos = 1;
        }

        void GetNextCharacter()
        {
            // Skips spaces, tabs and carriage returns only; newlines reach ReadNext so that lines
            // are counted.
            while (!Finished && CharEmpty(Current_char))
            {
                Current_line_pos++;
                pos++;
            }
        }

        /// <summary>
        /// Leaves pos on the '\n', or at the end, and counts the new line at once.
        /// </summary>
        void GetNextLine()
        {
            while (!Finished && Current_char != '\n')
            {
                Current_line_pos++;
                pos++;
            }
            StartNewLine();
        }

        /// <summary>
        /// Leaves pos on target or at the end of the text, counting the newlines passed.
        /// </summary>
        void ReadToTheTarget(char target)
        {
            while (!Finished && Current_char != target)
            {
                if (Current_char == '\n')
                {
                    StartNewLine();
                }
                Current_line_pos++;
                pos++;
            }
        }

        /// <summary>
        /// Looks ahead for target. If any character of except comes first, pos is restored and
        /// false is returned; false is also returned when the text ends before target.
        /// </summary>
        bool ReadToTheTarget(char target, params char[] except)
        {
            int save_pos = pos;
            while (!Finished && Current_char != target)
            {
                if (Current_char == '\n')
                {
                    StartNewLine();
                }
                for (int i = 0; i < except.Length; i++)
                {
                    if (Current_char == except[i])
                    {
                        pos = save_pos;
                        return false;
                    }
                }
                Current_line_pos++;
                pos++;
            }
            return !Finished && Current_char == target;
        }



        static bool CharEmpty(char character)
        {
            return character == ' ' || character == '\t' || character == '\r';
        }
    }

    /// <summary>
    /// Holds one token as inclusive start and end indices into the reader's processed text, with -1
    /// meaning unset, plus its type. The reader reuses a single instance, so extracted strings must
    /// be taken before the next GetNextContent.
    /// </summary>
    class DefValueReaderContent
    {
        public int start;
        public int end;
        public ReaderContentType content_type;


        StringBuilder string_builder;

        public DefValueReaderContent()
        {
            Invalidate();
            string_builder = new StringBuilder();
        }

        public void Invalidate()
        {
            start = -1;
            end = -1;
            content_type = ReaderContentType.Empty;
        }

        /// <summary>
        /// Splits the cleaned token at its first '='. For "size =\t3" the cleaned text is "size =
        /// 3", giving name "size" and value "3" when trimmed, or "  3" otherwise.
        /// </summary>
        public DefValue ExtractValue(string text, bool trim_value)
        {
            ReadContent(text, trim_value);
            int equal_sign_pos = 0;
            while (string_builder[equal_sign_pos] != '=') equal_sign_pos++;
            string value = string_builder.ToString(equal_sign_pos + 1, string_builder.Length - equal_sign_pos - 1);
            if (trim_value)
            {
                value = value.Trim();
            }
            return new DefValue()
            {
                name = string_builder.ToString(0, equal_sign_pos).Trim(),
                value = value
            };
        }

        public string ExtractText(string text)
        {
            ReadContent(text, true);
            return string_builder.ToString();
        }

        /// <summary>
        /// Rebuilds text[start..end] into string_builder. With trim_value, trailing whitespace is
        /// first cut from end. Every '\r' and '\n' is dropped, so a value written over several
        /// lines is joined without a separator. Each tab becomes two spaces, and '//' comments are
        /// removed up to the end of their line.
        /// </summary>
        void ReadContent(string text, bool trim_value)
        {
            string_builder.Clear();
            bool is_comment_line = false;
            int end = this.end;
            if (trim_value)
            {
                while (text[end] == ' ' || text[end] == '\t' || text[end] == '\n' || text[end] == '\r')
                {
                    end--;
                }
            }
            for (int pos = start; pos <= end; pos++)
            {
                char character = text[pos];
                if (is_comment_line && character != '\n') continue;
                switch (character)
                {
                    case '\r':
                        continue;

                    //comments
                    case '/':
                        // Both slashes of "//" are skipped, and the rest of the line is left out
                        // until the next newline; "://" of a web address is kept.
                        if (pos < end && text[pos + 1] == '/' && (pos == start || text[pos - 1] != ':'))
                        {
                            is_comment_line = true;
                            pos++;
                            continue;
                        }
                        break;

                    case '\n':
                        if (is_comment_line)
                        {
                            is_comment_line = false;
                        }
                        continue;

                    //new tab
                    case '\t':
                        string_builder.Append(' ');
                        string_builder.Append(' ');
                        continue;
                }
                string_builder.Append(text[pos]);
            }
        }
    }
}
