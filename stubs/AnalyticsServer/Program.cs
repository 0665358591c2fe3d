// Stand-in for the game's analytics collection server: accepts IXVIRO.Data.Connection on this
// machine, answers its "hi" handshake with an ID and logs every message that arrives.
using System.Net;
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
            log.WriteLine($"feedback category={category} language={language} save={(bool)stream}: {text}");
            break;
        default:
            log.WriteLine($"data {type}");
            break;
    }
}
