/*
 * Listens for TCP clients and, on each Update, accepts at most one finished connection. It wraps
 * that connection in a TcpConnection whose messages are raised through this host's on_data_get,
 * then updates every connection and removes the disconnected ones. Disconnect sends the close
 * frame to all connections at once, each limited to about a second.
 */
using PriraVio.IO;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace PriraVio.Utility
{
	public class TcpHost : IDisposable
	{
		TcpListener tcp;
		GrowArray<TcpConnection> sockets;
		Task<Socket> socket_task;

		public int Users => sockets.Count;
		public TcpHost(IPAddress ip, int port)
		{
			sockets = new GrowArray<TcpConnection>(2);

			tcp = new TcpListener(ip, port);
			tcp.Start();
			socket_task = tcp.AcceptSocketAsync();
		}
		public void Update()
		{
			GetSocket();
			UpdateSockets();
		}
		public async Task Disconnect()
		{
			Task[] tasks = new Task[sockets.Count];
			for (int i = 0; i < sockets.Count; i++)
				tasks[i] = sockets[i].SendDestroy();

			await Task.WhenAll(tasks);
		}

		public void Dispose()
		{
			Disconnect().Wait();
			tcp.Stop();
		}

		public static string GetLocalAddress()
		{
			var host = Dns.GetHostEntry(Dns.GetHostName());
			for (int i = 0; i < host.AddressList.Length; i++)
			{
				if (host.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
					return host.AddressList[i].ToString();
			}
			// Fallback for when the host has no IPv4 address.
			return "192.168.0.0";
		}

		public void Send(byte[] data)
		{
			for (int i = 0; i < sockets.Count; i++)
				sockets[i].Send(data);
		}
		private void OnDataGet(ReadingStream stream) => on_data_get?.Invoke(stream);
		private void GetSocket()
		{
			if (!socket_task.IsCompleted)
				return;

			sockets.Add(new TcpConnection(socket_task.Result, OnDataGet));
			on_new_connection?.Invoke(sockets.Last);
			socket_task = tcp.AcceptSocketAsync();
		}
		private void UpdateSockets()
		{
			// The index advances only after an update, not after a removal, so the connection that
			// then sits at slot i is checked too.
			for (int i = 0; i < sockets.Count;)
			{
				if (!sockets[i].Connected)
				{
					sockets[i].Socket.Close();
					sockets.RemoveAt(i);
				}
				else
				{
					sockets[i].Update();
					i++;
				}
			}
		}

		public event Action<ReadingStream> on_data_get;
		public event Action<TcpConnection> on_new_connection;
	}
}
