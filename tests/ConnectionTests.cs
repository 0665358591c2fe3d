/*
 * Runs a Connection client against a TcpHost on the loopback address, pumping the Update methods
 * of both sides from the test thread until an expected message is recorded. The first test checks
 * the handshake and version flag. It then swaps Main.Settings through reflection to send counters
 * and raw data with analytics on and off, and restores the settings in finally. The second test
 * points XDG_CONFIG_HOME at a fresh temp directory and runs two connections one after the other.
 * It checks that the ID the host gave the first connection is sent by the second. Both tests bind
 * port 5480, and the Program collection runs its tests one at a time.
 */
using System.Net;
using System.Reflection;
using IXVIRO;
using IXVIRO.Data;
using PriraVio.IO;
using PriraVio.Utility;

namespace Tests;

[Collection("Program")]
public class ConnectionTests
{
    [Fact]
    public void HandshakeCountersAndData_ReachAServerOnThisMachine()
    {
        List<string> received = new List<string>();
        using TcpHost host = new TcpHost(IPAddress.Loopback, 5480);
        // Each new connection gets a handler that first reads a string type from the stream. For
        // "cc" and "ff" it reads a second string and records "type value", so a counter "ngame" is
        // recorded as "cc ngame". Any other type is recorded alone.
        host.on_new_connection += connection => connection.on_data_get += stream =>
        {
            string type = stream;
            lock (received) received.Add(type == "cc" || type == "ff" ? type + " " + (string)stream : type);
        };
        Connection client = new Connection();
        // Pumps the client, then the host, up to 500 times with 10 ms sleeps, about five seconds.
        // It returns true as soon as the message is recorded, so a false result always costs the
        // full wait.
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
        // Keeps the current settings and sets Main.Settings by reflection to settings with
        // analytics on; finally puts the kept object back for later tests.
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

    [Fact]
    public void IdSavedByOneConnection_IsSentByTheNext()
    {
        // Keeps the old config path and user so finally can restore them. Whatever the connection
        // saves under the config directory then goes to a new, unique temp directory.
        string old_config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), old_user = Main.User;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "ixviro-id-" + Guid.NewGuid().ToString("N")));
        List<int> ids = new List<int>();
        using TcpHost host = new TcpHost(IPAddress.Loopback, 5480);
        // The host handles only "hi" messages. It reads the int that follows as the client's ID
        // and answers "hi", 4321 and 1.
        host.on_new_connection += connection => connection.on_data_get += stream =>
        {
            if ((string)stream != "hi") return;
            ids.Add(stream);
            SavingStream answer = new SavingStream(16);
            answer += "hi";
            answer += 4321;
            answer += 1;
            connection.Send(answer.GetBytes());
        };
        try
        {
            // As at two starts: the answer is saved once GetUser has set User, the next start
            // reads the ID before it.
            foreach (string user in new[] { "0", null })
            {
                typeof(Main).GetProperty(nameof(Main.User)).SetValue(null, user);
                using Connection client = new Connection();
                // Each pass stops early once its goal is met: with user "0", when Connection.ID
                // has become 4321 from the reply; with null, when the host has received 4321 in a
                // handshake.
                for (int i = 0; i < 500 && (user == null ? !ids.Contains(4321) : Connection.ID != 4321); i++)
                {
                    client.Update();
                    host.Update();
                    Thread.Sleep(10);
                }
            }
            Assert.Contains(4321, ids);
        }
        finally
        {
            typeof(Main).GetProperty(nameof(Main.User)).SetValue(null, old_user);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old_config);
        }
    }
}
