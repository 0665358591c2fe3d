/*
 * Keeps one TCP link to a collection server, opened lazily, and uses it for analytics counters,
 * flags and crash reports. Each Update checks whether a link is needed. If so, it opens one
 * through Start when missing and pumps it; if not, it disposes the link once it reports Complete.
 * Once connected, Initialize sends a "hi" greeting with the stored ID, and the server's "hi" reply
 * sets ID and IT, which are then saved to user.ini. Members that touch tcp lock the instance, so
 * sends, Update and Dispose do not interleave on the link.
 */
using IXVIRO.GameWorld;
using JALVOTRO.Engine;
using PriraVio.IO;
using PriraVio.Utility;
using System;
using System.Net;

namespace IXVIRO.Data
{
    public class Connection : IDisposable
    {
        /// <summary>
        /// The collection server's address is a setting, Data/connection.ini (ip, port); without
        /// it the connection stays on this machine.
        /// </summary>
        private static readonly IniIO Address = new(Main.GetDataPath() + "connection.ini");
        private static string IP => Address.ReadString("ip", "127.0.0.1");
        private static int Port => Address.ReadInt("port", 5480);
        /// <summary>
        /// Null until Start runs and again after Dispose; Update recreates it when a link is needed
        /// again.
        /// </summary>
        private TcpUser tcp;

        /// <summary>
        /// Static and shared by all instances; -1 means no ID is known yet, which makes GetID read
        /// user.ini.
        /// </summary>
        public static int ID { get; private set; }

        public static int IT { get; private set; }

        public bool Connected => tcp != null && tcp.Connected;

        /// <summary>
        /// True without a link, so a disposed connection counts as having nothing pending.
        /// </summary>
        public bool Complete => tcp == null || tcp.Complete;

        public Connection() => ID = -1;

        public void Update()
        {
            try
            {
                lock (this)
                {
                    if (NeedsConnection())
                    {
                        if (tcp == null)
                            Start();
                        tcp.Update();
                    }
                    else if (tcp != null && Complete) Dispose();
                }
            }
            catch
            {
                // Any failure while starting or pumping drops the link; the next Update starts a
                // fresh one if it is still needed.
                Dispose();
            }
        }

        public void SendData(params byte[] data)
        {
            lock (this) { if (Connected) tcp.Send(data); }
        }

        public void SendDataAndWait(params byte[] data)
        {
            lock (this) { if (Connected) tcp.SendAndWait(data); }
        }

        public void Dispose()
        {
            lock (this)
            {
                tcp?.Dispose();
                tcp = null;
            }
        }

        public void SendCounter(string name, int change = 1, bool add = true, bool max = false)
        {
            if (Main.Settings == null || !Main.Settings.analytics) return;
            lock (this)
            {
                if (!Connected) return;
                SavingStream s = new(16);
                // Message layout is tag "cc", name, change, add, max; the receiver must read the
                // fields in this order.
                s += "cc";
                s += name;
                s += change;
                s += add;
                s += max;
                SendData(s.GetBytes());
            }
        }

        public void SendFlag(string name, string flag, bool force = false)
        {
            // force skips the analytics check, as Initialize does for the version flag.
            if (!force) if (Main.Settings == null || !Main.Settings.analytics) return;
            lock (this)
            {
                if (!Connected) return;
                SavingStream s = new(16);
                s += "ff";
                s += name;
                s += flag;
                SendData(s.GetBytes());
            }
        }

        private bool NeedsConnection()
        {
            // A handled crash keeps the link, so ErrorHandle can send its report even with
            // analytics off.
            if (Main.Settings == null || ErrorHandle.Handled) return true;
            if (Main.Settings.analytics) return true;
            GameEngine engine = GameEngine.Last;
            // Only when the engine, its data path and Countries.dat all exist and analytics are
            // off does Update close the link.
            if (engine == null || engine.Data_path == null || !System.IO.File.Exists(GameScene.GetValidDataPath(engine) + "Countries.dat")) return true;
            return false;
        }

        private void Start()
        {
            tcp = new TcpUser(IPAddress.Parse(IP), Port);
            tcp.on_connected += Initialize;
            tcp.on_data_get += OnDataReceive;
        }

        private void Initialize()
        {
            SavingStream c = new(16);
            c += "hi";
            c += GetID();
            c += IT;

            int type = GetType();
            // Example: GetType returns 0, so type is 8, or 24 (8 | 16) when
            // SteamManager.Steam_deck is set.
            type |= 0b1000;
            if (SteamManager.Steam_deck)
                type |= 0b10000;

            c += type;
            SendData(c.GetBytes());
            SendFlag("v", Main.Version_game.ToString(), true);
        }

        private int GetType() => 0;

        private void OnDataReceive(ReadingStream stream)
        {
            if ((string)stream == "hi")
            {
                // The reply carries ID then IT after the "hi" tag; both are stored and saved at
                // once.
                ID = (int)stream;
                IT = (int)stream;
                SaveID();
            }
        }

        private string GetSaveFile() => Main.GetAppDataPath() + "user.ini";

        private int GetID()
        {
            string file = GetSaveFile();
            // The file is read only while ID is still -1; after that the cached static values are
            // returned.
            if (ID == -1 && System.IO.File.Exists(file))
            {
                IniIO io = new(file);
                ID = io.ReadInt("ID", -1);
                IT = io.ReadInt("IT", 0);
            }
            return ID;
        }

        private void SaveID()
        {
            // Starts from an empty IniIO, so only ID and IT are written to the file.
            IniIO io = new();
            io.WriteKey("ID", ID);
            io.WriteKey("IT", IT);
            // On a first start the answer can come before Main.Initialize creates the folder.
            System.IO.Directory.CreateDirectory(Main.GetAppDataPath());
            io.Save(GetSaveFile(), false);
            // Unlike the forced flag in Initialize, this one is sent only with analytics enabled.
            SendFlag("v", Main.Version_game.ToString());
        }
    }
}
