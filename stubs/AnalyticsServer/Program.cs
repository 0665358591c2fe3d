// Stand-in for the game's analytics collection server: accepts IXVIRO.Data.Connection on this
// machine, answers its "hi" handshake with an ID and logs every message that arrives.
using System.Net;
using System.Text;
using PriraVio.IO;
using PriraVio.Utility;

int port = args.Length > 0 ? int.Parse(args[0]) : 5480;
TextWriter log = args.Length > 1 ? new StreamWriter(args[1], true) { AutoFlush = true } : Console.Out;
int next_id = 1;
TcpHost host = new TcpHost(IPAddress.Loopback, port);
host.on_new_connection += connection => connection.on_data_get += stream => Receive(connection, stream);
log.WriteLine($"listening on 127.0.0.1:{port}");
while (true)
{
    host.Update();
    Thread.Sleep(10);
}

void Receive(TcpConnection connection, ReadingStream stream)
{
    // ErrorHandle's crash report is no string message but a MultiPartSavingStream with header "c".
    if (stream.CompareLocalBytes(Encoding.Unicode.GetBytes("c")))
    {
        LogCrash(stream);
        return;
    }
    string type = stream;
    switch (type)
    {
        case "hi":
            int id = stream, it = stream, kind = stream;
            // A new player (ID -1) gets the next free ID; a known one keeps its own.
            if (id == -1)
                id = next_id++;
            log.WriteLine($"hi id={id} it={it} type={kind}");
            SavingStream answer = new SavingStream(16);
            answer += "hi";
            answer += id;
            answer += it + 1;
            connection.Send(answer.GetBytes());
            break;
        case "cc":
            string counter = stream;
            int change = stream;
            bool add = stream, max = stream;
            log.WriteLine($"counter {counter} {change} add={add} max={max}");
            break;
        case "ff":
            string flag = stream;
            log.WriteLine($"flag {flag}={(string)stream}");
            break;
        case "fed":
            byte category = stream;
            string text = stream, language = stream;
            bool save = stream;
            log.WriteLine($"feedback category={category} language={language} save={(save ? (int)stream + " bytes" : "no")}: {text}");
            break;
        default:
            log.WriteLine($"data {type}");
            break;
    }
}

// Reads the parts as MultiPartReadingStream does: part count, offsets, names, then each part's
// compressed flag; the "error" part holds both versions, fps, delta and the error text.
void LogCrash(ReadingStream stream)
{
    stream.pos = 2;
    long[] offsets = new long[(int)stream];
    for (int i = 0; i < offsets.Length; i++)
        offsets[i] = stream;
    string[] names = new string[offsets.Length];
    for (int i = 0; i < names.Length; i++)
        names[i] = stream;
    int error = Array.IndexOf(names, "error");
    stream.pos = (int)offsets[error];
    bool compressed = stream;
    byte[] part = stream.GetSection((error == offsets.Length - 1 ? stream.Length : (int)offsets[error + 1]) - stream.pos).ToArray();
    ReadingStream report = new ReadingStream(compressed ? Compressor.DecodeAsBytes(part) : part);
    string game = report, data = report;
    float fps = report, delta = report;
    log.WriteLine($"crash parts={string.Join(",", names)} game={game} data={data} fps={fps} delta={delta}: {(string)report}");
}
