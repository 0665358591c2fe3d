/*
 * Tests the PriraVio library one part at a time: the define-file parser and writer, the
 * compressor, the equation evaluator, the UDP connection, the XML parser, the ini reader and
 * writer, the saving and reading streams, the two sorts and CHash16Bit. Each test builds its own
 * input in memory, in a temporary file or on loopback sockets, makes the library call and checks
 * the result, so no test here relies on another. The assembly attributes below turn off parallel
 * test runs and order the test collections with Tests.ProgramFirst, for every test class in the
 * assembly.
 */
using PriraVio.DefReader;
using PriraVio.IO;
using PriraVio.Utility;
using PriraVio.XML;
using System.Net;
using System.Net.Sockets;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Tests.ProgramFirst", "Tests")]

namespace Tests;

public class PriraVioTests
{
    [Fact]
    public void DefReader_ParsesNestedBlocksAndVariables_AndWritesBackTheSameValues()
    {
        // The text holds a top-level variable used inside a nested block (width 4 gives size 4 * 2
        // + 1 = 9), a block within a block, and a bare name with no value that still parses as a
        // child.
        string text = "width = 4;\ncity { name = Oslo; size = width * 2 + 1; road { lanes = 2; } }\nempty;";
        DefValueArray parsed = DefValueParser.Get(text, "test.define");
        DefValueArray city = parsed.GetChild("city");
        Assert.Equal("Oslo", city.GetString("name"));
        Assert.Equal(9, city.GetInt("size"));
        Assert.Equal(2, city.GetChild("road").GetInt("lanes"));

        // Writing the parsed tree and parsing the output again checks that the writer keeps the
        // computed size, the nested lanes and the valueless entry.
        DefValueWriter writer = new DefValueWriter();
        writer.Write(parsed);
        DefValueArray again = DefValueParser.Get(writer.GetText(), "again.define");
        Assert.Equal("Oslo", again.GetChild("city").GetString("name"));
        Assert.Equal(9, again.GetChild("city").GetInt("size"));
        Assert.Equal(2, again.GetChild("city").GetChild("road").GetInt("lanes"));
        Assert.NotNull(again.GetChild("empty"));

        // A '#' in a value, a "//" comment inside a value and a web address.
        DefValueArray marked = DefValueParser.Get("note = #1;\na = 1 // one\n + 2;\nlink = https://x.org/a;\nb = 12", "marked.define");
        // Traced: "a = 1 // one" then " + 2" gives 3, so the comment ends at the line break and
        // the value goes on past it; the "//" inside the link is kept as text; b has no closing
        // semicolon at the end of the text and still reads 12.
        Assert.Equal((12, 3, "https://x.org/a"), (marked.GetInt("b"), marked.GetInt("a"), marked.GetString("link")));
    }

    /// <summary>
    /// Each line is malformed in one way: a name set twice in one block, a closing brace with no
    /// opening one, and a block with no name.
    /// </summary>
    [Theory]
    [InlineData("a = 1; a = 2;")]
    [InlineData("block { a = 1; } }")]
    [InlineData("{ a = 1; }")]
    public void DefReader_RejectsMalformedText(string text)
    {
        Assert.Throws<DefReaderException>(() => DefValueParser.Get(text, "bad.define"));
    }

    [Fact]
    public void Compressor_RoundTripsAStreamWithParameters()
    {
        // Five hundred ints cycling 0 to 6 plus a string make a repetitive stream, so the encoded
        // length must be smaller than the stream's Count.
        SavingStream stream = new SavingStream();
        for (int i = 0; i < 500; i++)
            stream += i % 7;
        stream += "end";
        byte[] encoded = Compressor.Encode(stream, out int length, 11, 22);
        Assert.True(length < stream.Count);

        // The two parameters given to Encode come back from Decode in the caller's array, which
        // must have room for both.
        int[] parameters = new int[2];
        ReadingStream read = Compressor.Decode(encoded, parameters);
        Assert.Equal(new[] { 11, 22 }, parameters);
        // Values come back in the order written, each cast reading the next one.
        for (int i = 0; i < 500; i++)
            Assert.Equal(i % 7, (int)read);
        Assert.Equal("end", (string)read);
    }

    /// <summary>
    /// Traced with size = 4: "2 + size * 3" is 2 + 12 = 14, so * binds tighter than +; "8 / 2 / 2"
    /// is 2 and "10 - 4 - 1" is 5, so equal operators go left to right; "7 / 2" is 3.5, not an
    /// integer division; "(int)3.7" truncates to 3; "1 / 0" yields 0 rather than throwing.
    /// </summary>
    [Theory]
    [InlineData("2 + size * 3", 14)]
    [InlineData("(size + 2) * 3", 18)]
    [InlineData("8 / 2 / 2", 2)]
    [InlineData("7 / 2", 3.5)]
    [InlineData("(int)3.7 + 1", 4)]
    [InlineData("10 - 4 - 1", 5)]
    [InlineData("9 % size", 1)]
    [InlineData("7 % 3 * 2", 2)]
    [InlineData("1 / 0", 0)]
    [InlineData("8 / size / 2", 1)]
    [InlineData("10 - (2 + 2) + 3", 9)]
    [InlineData("(int)3.7 * 2", 6)]
    [InlineData("1.5e2", 150)]
    public void EquationParser_EvaluatesWithPrecedenceAndVariables(string text, double expected)
    {
        // The expected value arrives as a double and is cast to decimal, since attribute arguments
        // can't be decimal constants.
        Assert.Equal((decimal)expected, EquationParser.GetDecimal(text, new EquationVariable("size", 4L)));
    }

    [Fact]
    public void UdpConnection_DeliversAMessage_AndTheAcknowledgementEndsItsResending()
    {
        using Socket socket_a = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        using Socket socket_b = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Port 0 lets the system pick free loopback ports; each socket then connects to the other,
        // so sends need no address.
        socket_a.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        socket_b.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        socket_a.Connect(socket_b.LocalEndPoint);
        socket_b.Connect(socket_a.LocalEndPoint);
        int received = 0;
        UdpConnection sender = new UdpConnection(socket_a, _ => { });
        // The receiver's callback reads one int from each delivered stream; the sender's ignores
        // what it gets.
        UdpConnection receiver = new UdpConnection(socket_b, stream => received = (int)stream);

        sender.Send(BitConverter.GetBytes(1234), UdpConnection.Deliver.Force);
        // The loop polls both ends every 5 ms, at most 200 times, until the value has arrived and
        // the sender reports Complete.
        for (int i = 0; i < 200 && (received == 0 || !sender.Complete); i++)
        {
            Thread.Sleep(5);
            receiver.Update();
            sender.Update();
        }
        Assert.Equal(1234, received);
        Assert.True(sender.Complete);
    }

    [Fact]
    public void XMLParser_ReadsTagsAttributesAndText()
    {
        XMLDocument document = XMLParser.Get("test.xml", "<?xml version=\"1.0\"?><map size=\"3\"><city id=\"a\">12</city><!-- note --><city id=\"b\"/></map>");
        XMLTag map = document.parent.GetTag("map");
        Assert.Equal(3f, map.GetAttributeFloat("size", 0));
        // Lookups that find nothing give a tag marked Invalid rather than null, as the road lookup
        // below shows.
        Assert.Equal(12, map.GetTagByAttribute("id", "a").GetInt());
        Assert.False(map.GetTagByAttribute("id", "b").Invalid);
        Assert.True(map.GetTag("road").Invalid);
        // A mismatched closing tag must throw; any exception type passes.
        Assert.ThrowsAny<Exception>(() => XMLParser.Get("bad.xml", "<a><b></a>"));
    }

    [Fact]
    public void IniIO_WritesAndReadsBackBySection()
    {
        string path = Path.GetTempFileName();
        IniIO ini = new IniIO();
        ini.WriteSection("video");
        // The key is written as "Width" but read as "width", so lookup ignores case, while the
        // same name under audio stays a separate key.
        ini.WriteKey("Width", 1280);
        ini.WriteKey("full", true);
        ini.WriteSection("audio");
        ini.WriteKey("width", 7);
        ini.Save(path);

        IniIO read = new IniIO(path);
        Assert.Equal(1280, read.ReadInt("width", 0, "video"));
        Assert.Equal(7, read.ReadInt("width", 0, "audio"));
        // Read with no section named, "full" is still found though it was written under video.
        Assert.True(read.ReadBool("full", false));
        Assert.Equal("none", read.ReadString("missing", "none"));
        File.Delete(path);
    }

    [Fact]
    public void SavingStream_RoundTripsThroughReadingStream()
    {
        // Each type is appended with += and read back by a cast of the same type in the same
        // order; the string has a non-ASCII letter.
        SavingStream stream = new SavingStream();
        stream += 42;
        stream += -7L;
        stream += 1.5f;
        stream += 12.25m;
        stream += true;
        stream += "häfen";
        ReadingStream read = new ReadingStream(stream);
        Assert.Equal(42, (int)read);
        Assert.Equal(-7L, (long)read);
        Assert.Equal(1.5f, (float)read);
        Assert.Equal(12.25m, (decimal)read);
        Assert.True((bool)read);
        Assert.Equal("häfen", (string)read);
    }

    [Fact]
    public void Sorts_OrderByTheCallersRule()
    {
        int[] items = { 5, 3, 9, 1, 5, 0, 7 };
        // QuickSort's bounds are inclusive (0 to Length - 1) and the comparer answers whether a
        // comes before b; the two 5s both stay.
        QuickSort.Sort(items, 0, items.Length - 1, (a, b) => a < b);
        Assert.Equal(new[] { 0, 1, 3, 5, 5, 7, 9 }, items);
        int[] part = { 4, 3, 2, 1 };
        // With bounds 1 and 4 on four items only indices 1 to 3 are sorted: {3, 2, 1} becomes {1,
        // 2, 3} and the 4 at index 0 stays, so here the end bound is exclusive.
        InsertionSort.Sort(part, 1, 4, (a, b) => a < b);
        Assert.Equal(new[] { 4, 1, 2, 3 }, part);
    }

    [Fact]
    public void CHash16Bit_WalksTheSameSequenceForTheSameSeed()
    {
        // Two generators with the same seed must match step for step, and all 1000 values of the
        // walk must be distinct.
        CHash16Bit a = new CHash16Bit(123), b = new CHash16Bit(123);
        HashSet<int> seen = new HashSet<int>();
        for (int i = 0; i < 1000; i++)
        {
            int next = a.NextInt();
            Assert.Equal(next, b.NextInt());
            seen.Add(next);
        }
        Assert.Equal(1000, seen.Count);
    }
}
