/*
 * An exception whose message has the path appended, and which keeps the file and path as
 * properties.
 */
using System;

namespace PriraVio.DefReader
{
    public class DefReaderException : Exception
    {
        public string File { get; private set; }
        public string Path { get; private set; }

        public DefReaderException(string message, string file, string path) : base(message + " " + path)
        {
            File = file;
            Path = path;
        }
    }
}
