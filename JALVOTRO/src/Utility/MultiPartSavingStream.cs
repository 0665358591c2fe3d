/*
 * Collects named byte streams and writes them as one container: the header, the part count, an
 * offset table, the names, and then each part behind a flag byte, compressed on request. This is
 * the layout that MultiPartReadingStream reads.
 */
using PriraVio.IO;
using PriraVio.Utility;
using System.Text;

namespace JALVOTRO.Utility;

public class MultiPartSavingStream
{
    /// <summary>
    /// The three arrays are parallel, with index i of each describing the same part, so Add and
    /// Remove change all three together.
    /// </summary>
    private GrowArray<SavingStream> streams;
    private GrowArray<bool> compressed;
    private GrowArray<string> names;

    public int Parts { get => streams.Count; }

    public MultiPartSavingStream()
    { 
        streams = new(8);
        compressed = new(8);
        names = new(8);
    }

    public void Add(SavingStream stream, string name, bool compressed)
    {
        streams.Add(stream);
        this.compressed.Add(compressed);
        names.Add(name);
    }

    public SavingStream Add(string name, bool compressed = false)
    {
        var s = new SavingStream(16);
        Add(s, name, compressed);
        return s;
    }

    public SavingStream AddFile(string name, string file, bool compressed)
    {
        var s = new SavingStream(File.ReadAllBytes(file));
        Add(s, name, compressed);
        return s;
    }

    public void Remove(string name)
    {
        // Only the first part with the given name is removed; an unknown name changes nothing.
        for (int i = 0; i < names.Count; i++) {
            if (names[i] == name) {
                names.RemoveAt(i);
                streams.RemoveAt(i);
                compressed.RemoveAt(i);
                return;
            }
        }
    }

    public void Save(string file, string header)
    {
        // Writing to a ".temp" file first means an exception in Write leaves an existing target
        // file untouched, since the target is deleted only after the new data is complete.
        string path = file + ".temp";

        if (File.Exists(path))
            File.Delete(path);

        var file_stream = File.Create(path);
        Write(file_stream, header);
        file_stream.Close();

        if (File.Exists(file))
            File.Delete(file);

        File.Move(path, file);
    }

    public void Write(Stream stream, string header)
    {
        stream.Write(Encoding.Unicode.GetBytes(header));
        stream.Write(BitConverter.GetBytes(streams.Count));

        long offsets = stream.Position;
        var offset_array = new long[streams.Count];

        // The offset table is first written as zeros to reserve its space and is patched once
        // every part's position is known, so the stream must be seekable.
        for (int i = 0; i < offset_array.Length; i++)
            stream.Write(BitConverter.GetBytes(offset_array[i]));

        for (int i = 0; i < names.Count; i++) {
            // Name lengths are counted in chars, not bytes, as ReadString expects.
            stream.Write(BitConverter.GetBytes(names[i].Length));
            stream.Write(Encoding.Unicode.GetBytes(names[i]));
        }

        for (int i = 0; i < streams.Count; i++) {
            offset_array[i] = stream.Position;

            if (compressed[i]) {
                stream.WriteByte(1);
                // Only the first byte_count bytes of the encoded buffer belong to the part, just
                // as only the first Count bytes of the raw data do below.
                var bytes = Compressor.Encode(streams[i], out int byte_count);
                stream.Write(bytes, 0, byte_count);
            }
            else {
                stream.WriteByte(0);
                stream.Write(new Span<byte>(streams[i].GetRawData(), 0, streams[i].Count));
            }
        }

        long total = stream.Position;

        stream.Position = offsets;

        for (int i = 0; i < offset_array.Length; i++)
            stream.Write(BitConverter.GetBytes(offset_array[i]));

        // Leaves the stream positioned after the last part.
        stream.Position = total;
    }
}
