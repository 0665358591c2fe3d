/*
 * Loads one whole input into memory, from a file, part of a file, a stream, an array or a
 * SavingStream, and then hands out values in order from pos. Every conversion and Read method
 * moves that single shared position, so values must be read in the order they were written. A
 * second reader of the same buffer needs GetThreadCopy. The static ReadInt, ReadFloat, ReadString
 * and ReadVersion decode the same layouts over a plain array or span, with a position the caller
 * holds.
 */
using PriraVio.Utility;
using System.Text;
using Version = PriraVio.Utility.Version;

namespace PriraVio.IO;

/// <summary>
/// Sequential little-endian reader; each implicit conversion consumes its bytes and advances pos.
/// </summary>
public class ReadingStream
{
    /// <summary>
    /// Every read indexes this buffer; nothing is fetched from the source after construction.
    /// </summary>
    protected byte[] data { get; }

    /// <summary>
    /// Offset of the next unread byte; it is public so a caller can jump to a stored offset before
    /// reading.
    /// </summary>
    public int pos;

    /// <summary>
    /// True once pos reaches or passes the end; Length counts the whole buffer, not what is left.
    /// </summary>
    public bool End => pos >= data.Length;
    public int Length => data.Length;

    /// <summary>
    /// Index is relative to the current position.
    /// </summary>
    public byte this[int i] => data[i + pos];


    public ReadingStream(string filename)
    {
        data = File.ReadAllBytes(filename);
    }

    /// <summary>
    /// Only count bytes from file offset start are loaded, so pos 0 then means that offset.
    /// </summary>
    public ReadingStream(string filename, int start, int count)
    {
        using var fs = File.OpenRead(filename);
        data = new byte[count];
        fs.Position = start;
        fs.Read(data);
    }

    /// <summary>
    /// Keeps the caller's array as the buffer without copying, so later changes to it show up in
    /// reads.
    /// </summary>
    public ReadingStream(byte[] data)
    {
        this.data = data;
    }

    /// <summary>
    /// Copies exactly Count bytes, the amount written to the SavingStream so far.
    /// </summary>
    public ReadingStream(SavingStream stream)
    {
        data = new byte[stream.Count];
        stream.CopyTo(data);
    }

    /// <summary>
    /// The buffer is sized from stream.Length, but reading begins at the stream's current position.
    /// </summary>
    public ReadingStream(Stream stream)
    {
        data = new byte[stream.Length];
        _ = stream.Read(data, 0, data.Length);
    }

    /// <summary>
    /// Seeks to start before reading, so pos 0 is stream byte start.
    /// </summary>
    public ReadingStream(Stream stream, int start, int count)
    {
        data = new byte[count];
        stream.Position = start;
        _ = stream.Read(data, 0, data.Length);
    }

    /// <summary>
    /// Copies the whole buffer whatever pos is; array needs offset plus Length slots.
    /// </summary>
    public void CopyTo(byte[] array, int offset = 0)
    {
        for (int i = 0; i < data.Length; i++)
            array[offset + i] = data[i];
    }

    /// <summary>
    /// Shares the same buffer but gives an independent position.
    /// </summary>
    public ReadingStream GetThreadCopy() => new(data);

    /// <summary>
    /// Tests the next bytes against bytes without moving pos, so a header can be checked before it
    /// is read.
    /// </summary>
    public bool CompareLocalBytes(byte[] bytes)
    {
        for (int i = 0; i < bytes.Length; i++)
        {
            if (bytes[i] != data[i + pos])
                return false;
        }

        return true;
    }

    public static ReadingStream? GetSafe(string path)
    {
        ReadingStream? stream;
        var spinner = new System.Threading.SpinWait();

        // Retries while the file stays locked, waiting a little longer each time; a missing file
        // returns null.
        while (true)
        {
            try
            {
                stream = !File.Exists(path) ? null : new(path);
            }
            catch (IOException)
            {
                spinner.SpinOnce();
                continue;
            }

            break;
        }

        return stream;
    }

    /// <summary>
    /// Arrays of different length are unequal at once; two empty arrays are equal.
    /// </summary>
    public static bool CompareBytes(byte[] a, byte[] b)
    {
        if (a.Length != b.Length)
            return false;
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
                return false;
        }

        return true;
    }

    public Span<byte> GetSection(int length)
    {
        // The span aliases the buffer, so writing to it changes the stream data.
        pos += length;
        // pos has already moved, so pos - length is the section start; e.g. pos 10 and length 4
        // give bytes 10..13 and leave pos at 14.
        return data.AsSpan(pos - length, length);
    }

    /// <summary>
    /// Returns the buffer itself, which writes to it would change.
    /// </summary>
    public byte[] GetData() => data;

    /// <summary>
    /// Each fixed-size conversion moves pos first and then reads at pos minus the size; e.g. pos 8
    /// reads bytes 8..11 as an int and leaves pos at 12.
    /// </summary>
    public static implicit operator int(ReadingStream stream)
    {
        stream.pos += 4;
        return BitConverter.ToInt32(stream.data, stream.pos - 4);
    }

    public static implicit operator uint(ReadingStream stream)
    {
        stream.pos += 4;
        return BitConverter.ToUInt32(stream.data, stream.pos - 4);
    }

    public static implicit operator float(ReadingStream stream)
    {
        stream.pos += 4;
        return BitConverter.ToSingle(stream.data, stream.pos - 4);
    }
    public static implicit operator ushort(ReadingStream stream)
    {
        stream.pos += 2;
        return BitConverter.ToUInt16(stream.data, stream.pos - 2);
    }

    public static implicit operator short(ReadingStream stream)
    {
        stream.pos += 2;
        return BitConverter.ToInt16(stream.data, stream.pos - 2);
    }

    public static implicit operator long(ReadingStream stream)
    {
        stream.pos += 8;
        return BitConverter.ToInt64(stream.data, stream.pos - 8);
    }

    public static implicit operator ulong(ReadingStream stream)
    {
        stream.pos += 8;
        return BitConverter.ToUInt64(stream.data, stream.pos - 8);
    }

    public static implicit operator double(ReadingStream stream)
    {
        stream.pos += 8;
        return BitConverter.ToDouble(stream.data, stream.pos - 8);
    }

    /// <summary>
    /// Four ints in decimal.GetBits order, matching SavingStream's decimal writer.
    /// </summary>
    public static implicit operator decimal(ReadingStream stream) => new(
            new int[4] { (int)stream, (int)stream, (int)stream, (int)stream }
        );

    public static implicit operator byte(ReadingStream stream)
    {
        // The post-increment reads the byte at pos before moving past it.
        return stream.data[stream.pos++];
    }

    public static implicit operator bool(ReadingStream stream)
    {
        stream.pos++;
        // Any nonzero byte reads as true.
        return BitConverter.ToBoolean(stream.data, stream.pos - 1);
    }

    public static implicit operator string(ReadingStream stream)
    {
        // Prefix holds the char count; UTF-16 uses 2 bytes each. Example: prefix 3 reads 6 bytes.
        int length = (int)stream * 2;
        stream.pos += length;
        // Encoding.Unicode decodes the text as UTF-16 little-endian.
        return new(Encoding.Unicode.GetChars(stream.data, stream.pos - length, length));
    }

    /// <summary>
    /// A version is stored as one four-byte uint.
    /// </summary>
    public static implicit operator Version(ReadingStream stream) => new((uint)stream);

    /// <summary>
    /// Arguments are evaluated left to right, so the first double stored becomes the first
    /// argument.
    /// </summary>
    public static implicit operator Coordinates(ReadingStream stream) => new((double)stream, (double)stream);

    /// <summary>
    /// Two decimals of 16 bytes each, 32 bytes in all, with the first argument read first.
    /// </summary>
    public static implicit operator DVector(ReadingStream stream) => new((decimal)stream, (decimal)stream); 

    public string ReadString(Decoder decoder)
    {
        // Unlike the implicit string, this prefix is a byte count.
        int count = (int)this;
        // Sizes the char buffer for count bytes at pos; pos moves only after decoding.
        char[] buffer = new char[decoder.GetCharCount(data, pos, count)];
        decoder.GetChars(data, pos, count, buffer, 0);
        pos += count;
        return new(buffer);
    }

    public string ReadStringToChar(Decoder decoder, char end = '\0')
    {
        // First byte of the text, kept because pos is then moved forward to the terminator.
        int start = pos;
        // Scans to the terminator, which is consumed but excluded from the result.
        while (data[pos] != end)
            ++pos;

        int size = pos - start;
        // Steps past the terminator so the next read starts after it.
        ++pos;

        char[] buffer = new char[decoder.GetCharCount(data, start, size)];
        decoder.GetChars(data, start, size, buffer, 0);
        return new(buffer);
    }

    /// <summary>
    /// Reads through the byte conversion one at a time, so pos moves by count; count 0 gives an
    /// empty array.
    /// </summary>
    public byte[] ReadBytes(int count)
    {
        byte[] bytes = new byte[count];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = this;
        return bytes;
    }

    /// <summary>
    /// Peeks at the byte at pos without moving it.
    /// </summary>
    public byte Current() => data[pos];

    /// <summary>
    /// The position is passed by ref and moved exactly as the instance readers move pos.
    /// </summary>
    public static int ReadInt(byte[] bytes, ref int pos)
    {
        pos += 4;
        return BitConverter.ToInt32(bytes, pos - 4);
    }

    public static int ReadInt(Span<byte> bytes, ref int pos)
    {
        pos += 4;
        // The slice starts at the old position, and BitConverter reads its first four bytes.
        return BitConverter.ToInt32(bytes[(pos - 4)..]);
    }

    public static float ReadFloat(byte[] bytes, ref int pos)
    {
        pos += 4;
        return BitConverter.ToSingle(bytes, pos - 4);
    }

    /// <summary>
    /// Same layout as the string conversion: a char-count prefix, then two bytes per char.
    /// </summary>
    public static string ReadString(byte[] bytes, ref int pos)
    {
        int length = ReadInt(bytes, ref pos) * 2;
        pos += length;
        return new(Encoding.Unicode.GetChars(bytes, pos - length, length));
    }

    /// <summary>
    /// Same as the Version conversion: four bytes read as a uint.
    /// </summary>
    public static Version ReadVersion(byte[] bytes, ref int pos)
    {
        pos += 4;
        return new(BitConverter.ToUInt32(bytes, pos - 4));
    }
}
