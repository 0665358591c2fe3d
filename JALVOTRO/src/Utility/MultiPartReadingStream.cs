/*
 * Reads the container written by MultiPartSavingStream.Write: a UTF-16 header, a part count, an
 * offset table, the part names, and then each part as a flag byte followed by its data. Get checks
 * the header and returns null on a mismatch. The constructors load only the offset and name
 * tables. GetPart then seeks to a single part on demand, reopening the file on each call when
 * built from a path, or reusing the given stream otherwise.
 */
using PriraVio.IO;
using System.Text;

namespace JALVOTRO.Utility;

public class MultiPartReadingStream
{
    private Stream memory;
    private long[] offsets;
    private string[] names;

    public string File { get; private set; }
    public int Parts { get => offsets.Length; }

    private MultiPartReadingStream(string file, string header)
    {
        File = file;
        Read(header);
    }

    private MultiPartReadingStream(Stream stream, string header)
    {
        memory = stream;
        Read(stream, header);
    }

    public static MultiPartReadingStream Get(string file, string header)
    {
        if (!HeaderIsValid(file, header))
            return null;

        return new(file, header);
    }

    public static MultiPartReadingStream Get(Stream stream, string header)
    {
        if (!HeaderIsValid(stream, header))
            return null;

        return new(stream, header);
    }

    public static bool HeaderIsValid(string file, string header)
    {
        if (!System.IO.File.Exists(file))
            return false;

        var file_stream = System.IO.File.OpenRead(file);
        bool valid = HeaderIsValid(file_stream, header);
        file_stream.Close();

        return valid;
    }

    public static bool HeaderIsValid(Stream stream, string header)
    {
        if (stream.Length < header.Length * sizeof(char))
            return false;

        // The header is compared from the stream's current position, so a stream passed to Get
        // must start at the header.
        byte[] header_bytes = Encoding.Unicode.GetBytes(header);
        byte[] buffer = new byte[header_bytes.Length];
        stream.Read(buffer, 0, header_bytes.Length);

        for (int i = 0; i < header_bytes.Length; i++) {
            if (header_bytes[i] != buffer[i])
                return false;
        }

        return true;
    }

    public bool HasPart(string name)
    {
        for (int i = 0; i < names.Length; i++) {
            if (names[i] == name)
                return true;
        }

        return false;
    }

    public ReadingStream GetPart(string name)
    {
        for (int i = 0; i < names.Length; i++) {
            if (names[i] == name)
                return GetPart(i);
        }

        return null;
    }

    public ReadingStream GetPart(int id)
    {
        if (memory != null)
            return GetPart(memory, id);

        var file = System.IO.File.OpenRead(File);
        var result = GetPart(file, id);
        file.Close();

        return result;
    }

    public ReadingStream GetPart(Stream stream, int id)
    {
        long start = offsets[id];

        if (start < 0 || start >= stream.Length)
            throw new InvalidDataException("Part offset is outside of the stream.");

        stream.Position = start;
        // A flag byte of 1 marks compressed data; any other value means the data is raw.
        bool compressed = stream.ReadByte() == 1;
        ReadingStream result;
        // A part runs from just after its flag byte to the next offset, or to the stream end for
        // the last part. For example, offsets 100 and 250 give part 0 a length of 149.
        long end = id == offsets.Length - 1 ? stream.Length : offsets[id + 1];
        long length = end - stream.Position;

        // Two equal offsets give a length of -1 here, so every part needs at least its flag byte.
        if (length < 0 || end > stream.Length || length > Array.MaxLength)
            throw new InvalidDataException("Part length is outside of the stream.");

        byte[] buffer = new byte[length];
        stream.Read(buffer, 0, (int)length);

        if (compressed) {
            result = new(Compressor.DecodeAsBytes(buffer));
        }
        else {
            result = new(buffer);
        }

        return result;
    }

    private void Read(string header)
    {
        var file = System.IO.File.OpenRead(File);
        Read(file, header);
        file.Close();
    }

    private void Read(Stream stream, string header)
    {
        // Skips the header, whose length is its UTF-16 byte count.
        stream.Position = Encoding.Unicode.GetBytes(header).Length;
        byte[] buffer = new byte[1024];

        int count = ReadInt(buffer, stream);

        // Each part needs at least an 8-byte offset and a 4-byte name length, so for example 120
        // remaining bytes allow at most 10 parts.
        if (count < 0 || count > (stream.Length - stream.Position) / (sizeof(long) + sizeof(int)))
            throw new InvalidDataException("Part count does not fit the stream.");

        offsets = new long[count];

        for (int i = 0; i < offsets.Length; i++) {
            offsets[i] = ReadLong(buffer, stream);

            // Offsets must lie inside the stream and must never decrease, which GetPart relies on
            // to find where each part ends.
            if (offsets[i] < 0 || offsets[i] >= stream.Length || (i > 0 && offsets[i] < offsets[i - 1]))
                throw new InvalidDataException("Part offset is outside of the stream.");
        }

        names = new string[offsets.Length];

        for (int i = 0; i < names.Length; i++)
            names[i] = ReadString(buffer, stream);
    }

    /// <summary>
    /// Values are read in BitConverter's machine byte order, the same order BitConverter.GetBytes
    /// uses in the writer.
    /// </summary>
    private static int ReadInt(byte[] buffer, Stream stream)
    {
        stream.Read(buffer, 0, 4);
        return BitConverter.ToInt32(buffer, 0);
    }

    private static long ReadLong(byte[] buffer, Stream stream)
    {
        stream.Read(buffer, 0, 8);
        return BitConverter.ToInt64(buffer, 0);
    }

    private static string ReadString(byte[] buffer, Stream stream)
    {
        int length = ReadInt(buffer, stream);

        // The length counts UTF-16 chars of two bytes each. Strings of up to 512 chars reuse the
        // shared 1024-byte buffer; longer ones get their own array.
        if (length < 0 || length > (stream.Length - stream.Position) / sizeof(char))
            throw new InvalidDataException("String length does not fit the stream.");

        int size = length * sizeof(char);
        byte[] data = size <= buffer.Length ? buffer : new byte[size];
        stream.Read(data, 0, size);
        return new(Encoding.Unicode.GetChars(data, 0, size));
    }
}
