/*
 * Packs a SavingStream's bytes with LZ4 behind a small header and unpacks them again, in memory,
 * to files or from streams. The header is a run of 4-byte ints: the uncompressed size, then the
 * compressed size, then any caller parameters, and the LZ4 block starts right after it. Encode and
 * Save write this layout, and DecodeAsBytes, Decode and Load read it back. The reader must pass a
 * parameters array of the same length the writer used, because that length sets where the payload
 * begins.
 */
using LZ4;
using System.Text;

namespace PriraVio.IO;

public static class Compressor
{
    /// <summary>
    /// The buffer is sized for the worst LZ4 case plus the header, so it is usually longer than the
    /// data, and length returns only the bytes actually used. With two parameters the header is (2
    /// + 2) * 4 = 16 bytes, and compression writes from offset 16.
    /// </summary>
    public static byte[] Encode(SavingStream stream, out int length, params int[] parameters)
    {
        byte[] new_bytes = new byte[LZ4Codec.MaximumOutputLength(stream.Count) + (2 + parameters.Length) * 4];

        length = LZ4Codec.Encode(stream.GetRawData(), 0, stream.Count, new_bytes, (2 + parameters.Length) * 4, new_bytes.Length - (2 + parameters.Length) * 4);
        // The header is written over the bytes reserved at the front after compression, because
        // the compressed size is only known once LZ4Codec.Encode returns.
        SavingStream s = new(new_bytes, 0);
        s.AddBytes(BitConverter.GetBytes(stream.Count));
        s.AddBytes(BitConverter.GetBytes(length));
        for (int i = 0; i < parameters.Length; i++)
            s.AddBytes(BitConverter.GetBytes(parameters[i]));

        // length now counts the header plus the payload, which is the span Save writes.
        length += (2 + parameters.Length) * 4;
        return new_bytes;
    }

    public static byte[] Encode(SavingStream stream, out int length)
    {
        byte[] new_bytes = new byte[LZ4Codec.MaximumOutputLength(stream.Count) + 2 * 4];

        length = LZ4Codec.Encode(stream.GetRawData(), 0, stream.Count, new_bytes, 2 * 4, new_bytes.Length - 2 * 4);
        SavingStream s = new(new_bytes, 0);
        s.AddBytes(BitConverter.GetBytes(stream.Count));
        s.AddBytes(BitConverter.GetBytes(length));

        length += 2 * 4;
        return new_bytes;
    }

    public static byte[] DecodeAsBytes(byte[] bytes, int[] parameters)
    {
        ReadingStream stream = new(bytes);
        // The header ints are taken from the stream in the order Encode wrote them: uncompressed
        // size first, then compressed size.
        int count = stream;
        int length = stream;

        byte[] data = new byte[count];

        // Fills the caller's array in place; its length must match the count given to Encode, or
        // the payload offset below is wrong.
        for (int i = 0; i < parameters.Length; i++)
            parameters[i] = stream;

        _ = LZ4Codec.Decode(bytes, (2 + parameters.Length) * 4, length, data, 0, data.Length, false);
        return data;
    }

    public static ReadingStream Decode(byte[] bytes, int[] parameters) => new(DecodeAsBytes(bytes, parameters));

    public static byte[] DecodeAsBytes(byte[] bytes)
    {
        ReadingStream stream = new(bytes);
        int count = stream;
        int length = stream;

        byte[] data = new byte[count];
        _ = LZ4Codec.Decode(bytes, 2 * 4, length, data, 0, data.Length, false);
        return data;
    }

    public static ReadingStream Decode(byte[] bytes) => new(DecodeAsBytes(bytes));

    public static void Save(string path, SavingStream stream, params int[] parameters)
    {
        byte[] data = Encode(stream, out int length, parameters);
        using FileStream fs = File.Create(path, data.Length);
        // Only the used part of the oversized buffer is written to the file.
        fs.Write(data.AsSpan(0, length));
    }

    public static void Save(string path, SavingStream stream)
    {
        byte[] data = Encode(stream, out int length);
        using FileStream fs = File.Create(path, data.Length);
        fs.Write(data.AsSpan(0, length));
    }

    public static ReadingStream Load(string path, int[] parameters)
    {
        ReadingStream stream;
        using (var fs = File.OpenRead(path))
        {
            byte[] buffer = new byte[fs.Length];
            _ = fs.Read(buffer);
            stream = Decode(buffer, parameters);
        }

        return stream;
    }

    public static ReadingStream Load(string path)
    {
        ReadingStream stream;
        using (var fs = File.OpenRead(path))
        {
            byte[] buffer = new byte[fs.Length];
            _ = fs.Read(buffer);
            stream = Decode(buffer);
        }

        return stream;
    }

    public static ReadingStream Load(Stream stream, int[] parameters)
    {
        // Reads from the stream's current position into a buffer sized by the stream's total
        // Length.
        byte[] buffer = new byte[stream.Length];
        _ = stream.Read(buffer);
        return Decode(buffer, parameters);
    }

    public static ReadingStream Load(Stream stream)
    {
        byte[] buffer = new byte[stream.Length];
        _ = stream.Read(buffer);
        return Decode(buffer);
    }
}
