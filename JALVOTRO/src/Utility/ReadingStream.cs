using Microsoft.Xna.Framework;
using PriraVio.IO;
using Color = Microsoft.Xna.Framework.Color;
using Point = Microsoft.Xna.Framework.Point;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace JALVOTRO.Utility
{
    /// <summary>
    /// Adds MonoGame types to the base reader. Values are read in field order, and C# evaluates
    /// constructor arguments left to right. So Point reads X then Y, Color reads R,G,B,A, and
    /// Rectangle reads X,Y,Width,Height.
    /// </summary>
    public class ReadingStream : PriraVio.IO.ReadingStream
    {
        public ReadingStream(string filename) : base(filename) { }
        public ReadingStream(string filename, int start, int count) : base(filename, start, count) { }
        public ReadingStream(byte[] data) : base(data) { }
        public ReadingStream(SavingStream stream) : base(stream) { }
        public ReadingStream(System.IO.Stream stream) : base(stream) { }
        public ReadingStream(System.IO.Stream stream, int start, int count) : base(stream, start, count) { }

        /// <summary>
        /// A new reader over the same data, so each thread can read with its own position.
        /// </summary>
        public ReadingStream GetThreadCopy()
        {
            return new ReadingStream(data);
        }

        public static new ReadingStream GetSafe(string path)
        {
            ReadingStream stream;
            var spinner = new System.Threading.SpinWait();

            while (true) {
                try {
                    stream = System.IO.File.Exists(path) ? new ReadingStream(path) : null;
                    break;
                }
                catch (System.IO.IOException) { spinner.SpinOnce(); continue; }
            }

            return stream;
        }

        /// <summary> Parses an Integer </summary>
        public static implicit operator int(ReadingStream stream) { return (int)(PriraVio.IO.ReadingStream)stream; }
        /// <summary> Parses an Unsigned Integer </summary>
        public static implicit operator uint(ReadingStream stream) { return (uint)(PriraVio.IO.ReadingStream)stream; }
        /// <summary> Parses a Float </summary>
        public static implicit operator float(ReadingStream stream) { return (float)(PriraVio.IO.ReadingStream)stream; }
        /// <summary> Parses an Unsigned Short </summary>
        public static implicit operator ushort(ReadingStream stream) { return (ushort)(PriraVio.IO.ReadingStream)stream; }
        /// <summary> Parses a Short </summary>
        public static implicit operator short(ReadingStream stream) { return (short)(PriraVio.IO.ReadingStream)stream; }
        /// <summary> Parses a Long </summary>
        public static implicit operator long(ReadingStream stream) { return (long)(PriraVio.IO.ReadingStream)stream; }
        /// <summary> Parses an Unsigned Long </summary>
        public static implicit operator ulong(ReadingStream stream) { return (ulong)(PriraVio.IO.ReadingStream)stream; }
        /// <summary> Parses a Double </summary>
        public static implicit operator double(ReadingStream stream) { return (double)(PriraVio.IO.ReadingStream)stream; }
        /// <summary> Parses a Decimal </summary>
        public static implicit operator decimal(ReadingStream stream) { return (decimal)(PriraVio.IO.ReadingStream)stream; }
        /// <summary> Parses a Byte </summary>
        public static implicit operator byte(ReadingStream stream) { return (byte)(PriraVio.IO.ReadingStream)stream; }
        /// <summary> Parses a Boolean </summary>
        public static implicit operator bool(ReadingStream stream) { return (bool)(PriraVio.IO.ReadingStream)stream; }
        /// <summary> Parses a String </summary>
        public static implicit operator string(ReadingStream stream) { return (string)(PriraVio.IO.ReadingStream)stream; }
        /// <summary> Parses a Version </summary>
        public static implicit operator PriraVio.Utility.Version(ReadingStream stream) { return (PriraVio.Utility.Version)(PriraVio.IO.ReadingStream)stream; }
        /// <summary> Parses Coordinates </summary>
        public static implicit operator PriraVio.Utility.Coordinates(ReadingStream stream) { return (PriraVio.Utility.Coordinates)(PriraVio.IO.ReadingStream)stream; }
        /// <summary> Parses a Double Vector </summary>
        public static implicit operator PriraVio.Utility.DVector(ReadingStream stream) { return (PriraVio.Utility.DVector)(PriraVio.IO.ReadingStream)stream; }
        /// <summary> Parses an XNA Point </summary>
        public static implicit operator Point(ReadingStream stream) { return new((int)stream, (int)stream); }
        /// <summary> Parses an XNA Vector2 </summary>
        public static implicit operator Vector2(ReadingStream stream) { return new((float)stream, (float)stream); }
        /// <summary> Parses an XNA Vector3 </summary>
        public static implicit operator Vector3(ReadingStream stream) { return new((float)stream, (float)stream, (float)stream); }
        /// <summary> Parses an XNA Color </summary>
        public static implicit operator Color(ReadingStream stream) { return new((byte)stream, (byte)stream, (byte)stream, (byte)stream); }
        /// <summary> Parses an XNA Rectangle </summary>
        public static implicit operator Rectangle(ReadingStream stream) { return new((int)stream, (int)stream, (int)stream, (int)stream); }
        /// <summary> Parses an XNA Matrix </summary>
        public static implicit operator Matrix(ReadingStream stream) {
            // Sixteen floats in MonoGame's constructor order, M11 through M44, row by row.
            return new Matrix((float)stream, (float)stream, (float)stream, (float)stream, (float)stream, (float)stream, (float)stream, (float)stream,
                (float)stream, (float)stream, (float)stream, (float)stream, (float)stream, (float)stream, (float)stream, (float)stream);
        }
    }
}
