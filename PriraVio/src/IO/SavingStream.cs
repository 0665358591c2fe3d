/*
 * Collects serialized values into a byte buffer and hands them out as a trimmed copy, as the raw
 * array, or by writing them to a Stream. Each + operator turns a value into bytes through
 * BitConverter or Encoding.Unicode and appends them with AddBytes, which grows the buffer when
 * needed. Each operator returns the same instance, so calls can be chained. Strings carry a 4-byte
 * char-count prefix, which GetText reads back through ReadingStream. The static GetBytes and
 * WriteValue helpers write the same int, long and string layouts into a caller-sized array,
 * advancing a ref position.
 */
using PriraVio.Utility;
using System.Text;
using Version = PriraVio.Utility.Version;

namespace PriraVio.IO;

/// <summary>
/// Growable little-endian writer; Count is the number of valid bytes in the buffer.
/// </summary>
public class SavingStream
{
    public int Count { get; private set; }

    private byte[] data;

    /// <summary>
    /// A size of 0 is allowed, because AddBytes grows from at least 1.
    /// </summary>
    public SavingStream(int size = 16)
    {
        data = new byte[size];
    }

    /// <summary>
    /// Without offset the whole array counts as written; with one, writes start there and
    /// overwrite.
    /// </summary>
    public SavingStream(byte[] data, int offset = -1)
    {
        // The caller's array is kept by reference, so writes land in it until a growth in AddBytes
        // replaces the buffer.
        this.data = data;
        Count = offset < 0 ? data.Length : offset;
    }

    public SavingStream(Span<byte> data, int offset = -1)
    {
        // Span input is copied, so writes never reach the caller's memory.
        this.data = data.ToArray();
        Count = offset < 0 ? data.Length : offset;
    }

    /// <summary>
    /// The raw buffer can be longer than Count.
    /// </summary>
    public byte[] GetRawData() => data;

    /// <summary>
    /// Only the first Count bytes are copied, so the target needs Count free slots from offset.
    /// </summary>
    public void CopyTo(byte[] array, int offset = 0)
    {
        for (int i = 0; i < Count; i++)
            array[offset + i] = data[i];
    }

    /// <summary>
    /// Count is set without checks. Bytes at or past the new Count stay in the buffer and are
    /// overwritten by later appends.
    /// </summary>
    public void ForceSetCount(int count) => Count = count;

    public void AddBytes(byte[] bytes) => AddBytes(bytes.AsSpan());

    public void AddBytes(Span<byte> bytes)
    {
        if (Count + bytes.Length > data.Length)
        {
            // Doubling keeps appends cheap; the loop covers writes bigger than the current size.
            int new_size = Math.Max(data.Length * 2, 1);
            // Example: length 16, Count 14 and a 40-byte append give 32, then 64, since 54 exceeds
            // 32.
            while (Count + bytes.Length > new_size)
                new_size *= 2;

            byte[] new_data = new byte[new_size];
            // The whole old array is copied, including any bytes past Count.
            data.CopyTo(new_data, 0);
            data = new_data;
        }

        for (int i = 0; i < bytes.Length; i++)
            data[Count++] = bytes[i];
    }

    public void Write(Stream stream)
    {
        // Only the valid bytes are written, not the spare capacity.
        stream.Write(data, 0, Count);
    }

    /// <summary>
    /// The capacity is kept, and old bytes remain until later appends overwrite them.
    /// </summary>
    public void Clear() => Count = 0;

    /// <summary>
    /// Avoids a copy when the buffer is exactly full; the result may then be the live buffer.
    /// </summary>
    public byte[] GetBytesOrSelf()
    {
        if (data.Length == Count)
            return data;
        return GetBytes();
    }

    public byte[] GetBytes()
    {
        byte[] bytes = new byte[Count];
        Array.Copy(data, 0, bytes, 0, Count);
        return bytes;
    }

    public string GetText()
    {
        StringBuilder sb = new();
        // Reads from a copy, so reading never touches the live buffer.
        ReadingStream stream = new(GetBytes());
        // Assumes the content is only length-prefixed strings.
        while (!stream.End)
            sb.Append((string)stream);
        return sb.ToString();
    }

    public static SavingStream operator +(SavingStream stream, int value)
    {
        stream.AddBytes(BitConverter.GetBytes(value));
        return stream;
    }

    public static SavingStream operator +(SavingStream stream, uint value)
    {
        stream.AddBytes(BitConverter.GetBytes(value));
        return stream;
    }

    public static SavingStream operator +(SavingStream stream, float value)
    {
        stream.AddBytes(BitConverter.GetBytes(value));
        return stream;
    }

    public static SavingStream operator +(SavingStream stream, ushort value)
    {
        stream.AddBytes(BitConverter.GetBytes(value));
        return stream;
    }

    public static SavingStream operator +(SavingStream stream, short value)
    {
        stream.AddBytes(BitConverter.GetBytes(value));
        return stream;
    }
    public static SavingStream operator +(SavingStream stream, long value)
    {
        stream.AddBytes(BitConverter.GetBytes(value));
        return stream;
    }

    public static SavingStream operator +(SavingStream stream, ulong value)
    {
        stream.AddBytes(BitConverter.GetBytes(value));
        return stream;
    }

    public static SavingStream operator +(SavingStream stream, double value)
    {
        stream.AddBytes(BitConverter.GetBytes(value));
        return stream;
    }

    public static SavingStream operator +(SavingStream stream, decimal value)
    {
        // GetBits returns four ints: three for the 96-bit integer and one holding scale and sign.
        // That makes 16 bytes in this order.
        int[] s = decimal.GetBits(value);
        stream += s[0];
        stream += s[1];
        stream += s[2];
        stream += s[3];
        return stream;
    }

    public static SavingStream operator +(SavingStream stream, byte value)
    {
        stream.AddBytes(new byte[] { value });
        return stream;
    }

    public static SavingStream operator +(SavingStream stream, bool value)
    {
        // BitConverter encodes a bool as one byte.
        stream.AddBytes(BitConverter.GetBytes(value));
        return stream;
    }

    public static SavingStream operator +(SavingStream stream, string value)
    {
        // Writes the char count, not the byte count, as ReadingStream expects.
        stream += value.Length;
        // Example: "abc" adds a 4-byte count of 3 plus 6 UTF-16 bytes, 10 bytes in all.
        stream.AddBytes(Encoding.Unicode.GetBytes(value));
        return stream;
    }

    public static SavingStream operator +(SavingStream stream, Version value)
    {
        // Only Flags is written, through whichever overload matches its type.
        stream += value.Flags;
        return stream;
    }

    public static SavingStream operator +(SavingStream stream, Coordinates value)
    {
        // Latitude is written before Longitude, and a reader must take them in the same order.
        stream += value.Latitude;
        stream += value.Longitude;
        return stream;
    }

    public static SavingStream operator +(SavingStream stream, DVector value)
    {
        stream += value.X;
        stream += value.Y;
        return stream;
    }

    public void WriteString(string text, Encoder encoder)
    {
        char[] text_chars = text.ToCharArray();
        // Passing flush true makes the encoder emit any pending state and reset, so each call is
        // self-contained.
        byte[] bytes = new byte[encoder.GetByteCount(text_chars, 0, text_chars.Length, true)];
        encoder.GetBytes(text_chars, 0, text_chars.Length, bytes, 0, true);
        // Prefix here is the byte count, matching ReadingStream.ReadString(Decoder).
        AddBytes(BitConverter.GetBytes(bytes.Length));
        AddBytes(bytes);
    }

    public static byte[] GetBytes(int value) => BitConverter.GetBytes(value);

    public static byte[] GetBytes(long value) => BitConverter.GetBytes(value);

    public static byte[] GetBytes(string value)
    {
        // 4-byte char-count prefix plus 2 bytes per UTF-16 char.
        byte[] bytes = new byte[4 + value.Length * 2];

        GetBytes(value.Length).CopyTo(bytes, 0);
        Encoding.Unicode.GetBytes(value).CopyTo(bytes, 4);

        return bytes;
    }

    /// <summary>
    /// The caller must size the array; pos advances past the written bytes so calls can follow one
    /// another.
    /// </summary>
    public static void WriteValue(byte[] bytes, int value, ref int pos)
    {
        GetBytes(value).CopyTo(bytes, pos);
        pos += 4;
    }

    public static void WriteValue(byte[] bytes, long value, ref int pos)
    {
        GetBytes(value).CopyTo(bytes, pos);
        pos += 8;
    }

    public static void WriteValue(byte[] bytes, string value, ref int pos)
    {
        byte[] string_bytes = GetBytes(value);
        string_bytes.CopyTo(bytes, pos);
        // Example: "ab" advances pos by 4 + 2 * 2 = 8.
        pos += string_bytes.Length;
    }
}
