using System.Net;
using System.Reflection;
using IXVIRO;
using IXVIRO.Data;
using PriraVio.IO;
using PriraVio.Utility;

namespace Tests;

public class ConnectionTests
{
    [Fact]
    public void HandshakeCountersAndData_ReachAServerOnThisMachine()
    {
        List<string> received = new List<string>();
        using TcpHost host = new TcpHost(IPAddress.Loopback, 5480);
        host.on_new_connection += connection => connection.on_data_get += stream =>
        {
            string type = stream;
            lock (received) received.Add(type == "cc" || type == "ff" ? type + " " + (string)stream : type);
        };
        Connection client = new Connection();
        bool Wait(string message)
        {
            for (int i = 0; i < 500; i++)
            {
                client.Update();
                host.Update();
                lock (received) if (received.Contains(message)) return true;
                Thread.Sleep(10);
            }
            return false;
        }

        // Before the settings load the handshake and the version flag go out on their own.
        Assert.True(Wait("ff v"));
        Assert.Contains("hi", received);

        UserSettings settings = Main.Settings;
        typeof(Main).GetProperty(nameof(Main.Settings)).SetValue(null, new UserSettings { analytics = true });
        try
        {
            client.SendCounter("ngame");
            Assert.True(Wait("cc ngame"));
            SavingStream feedback = new SavingStream();
            feedback += "fed";
            client.SendData(feedback.GetBytes());
            Assert.True(Wait("fed"));

            // With analytics off, counters are dropped.
            Main.Settings.analytics = false;
            client.SendCounter("ntasks");
            Assert.False(Wait("cc ntasks"));
        }
        finally
        {
            typeof(Main).GetProperty(nameof(Main.Settings)).SetValue(null, settings);
            client.Dispose();
        }
    }
}
