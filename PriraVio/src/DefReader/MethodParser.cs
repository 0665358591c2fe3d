/*
 * Holds a parsed method call, a name plus a list of input words, read either from source text such
 * as Copy(Base, red, blue) or from a binary stream. The line constructor reads the name up to '('
 * and then the words inside the parentheses. GetData and SetData write and read the same order,
 * name, then count, then each input, so data saved by one can be loaded by the other.
 */
using PriraVio.IO;
using PriraVio.Utility;

namespace PriraVio.DefReader
{
    public struct MethodParser
    {
        public string name { get; private set; }
        public string[] inputs { get; private set; }

        /*** LINE ***/

        public MethodParser(string line)
        {
            // A struct constructor must assign every member before it calls an instance method, so
            // both are set to null first.
            name = null;
            inputs = null;

            int pos = 0;
            ReadName(line, ref pos);
            ReadInputs(line, ref pos);
        }

        /*** STREAM ***/

        public MethodParser(ReadingStream stream)
        {
            name = null;
            inputs = null;
            SetData(stream);
        }

        /*** READ ***/

        void ReadName(string line, ref int pos)
        {
            name = GetWord(line, ref pos);
        }

        /// <summary>
        /// Collects words at bracket depth 1 only, passing over commas and spaces; Copy(Base, red,
        /// blue) gives Base, red and blue. GetWord leaves pos on the delimiter that ended the word
        /// and the pos++ below then passes it, so a ')' that ends a word does not close the list,
        /// and scanning goes on to the end of the line.
        /// </summary>
        void ReadInputs(string line, ref int pos)
        {
            GrowArray<string> strings = new GrowArray<string>(1);
            int bracket_depth = 0;
            while (pos < line.Length)
            {
                char character = line[pos];
                if (character == '(')
                {
                    bracket_depth++;
                }
                else if (character == ')')
                {
                    bracket_depth--;
                    if (bracket_depth <= 0) break;
                }
                else if (bracket_depth == 1 && character != ',' && character != ' ')
                {
                    var word = GetWord(line, ref pos);
                    if (word != null)
                    {
                        strings.Add(word);
                    }
                }
                pos++;
            }
            inputs = strings.ToArray();
        }

        /// <summary>
        /// A word starts at the first printable non-space ASCII character and ends at ',', '(' or
        /// ')', or at any other non-space character outside '!'..'~'. Spaces inside or after the
        /// word are kept, so "a b ," yields "a b ". A word that runs to the end of the line without
        /// such an ending yields null, as does a delimiter met before any word.
        /// </summary>
        static string GetWord(string line, ref int pos)
        {
            bool valid = false;
            int start = pos;
            while (pos < line.Length)
            {
                char character = line[pos];
                // end
                if (character == ',' || character == '(' || character == ')')
                {
                    if (valid)
                    {
                        return line.Substring(start, pos - start);
                    }
                    else
                    {
                        return null;
                    }
                }
                // start
                else if (character >= '!' && character <= '~')
                {
                    if (!valid)
                    {
                        valid = true;
                        start = pos;
                    }
                }
                // other characters end the word, spaces do not
                else if (character != ' ')
                {
                    if (valid)
                    {
                        return line.Substring(start, pos - start);
                    }
                }
                pos++;
            }
            return null;
        }

        /*** DATA ***/

        public void GetData(SavingStream stream)
        {
            stream += name;
            stream += inputs.Length;
            for (int i = 0; i < inputs.Length; i++)
            {
                stream += inputs[i];
            }
        }

        public void SetData(ReadingStream stream)
        {
            name = stream;
            inputs = new string[stream];
            for (int i = 0; i < inputs.Length; i++)
            {
                inputs[i] = stream;
            }
        }
    }
}
