/*
 * Client side of the TcpConnection protocol. It connects in the background and creates the
 * TcpConnection once the connect task finishes with a live client; when the client is disconnected
 * with no attempt pending, it starts over with a new TcpClient. Update must be polled, and Send
 * and SendAndWait do nothing until connected.
 */
using PriraVio.IO;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace PriraVio.Utility
{
	public class TcpUser : IDisposable
	{
		TcpClient tcp;
		TcpConnection socket;
		IPAddress ip;
		int port;
		Task connection_task;

		public bool Connected => tcp.Connected;
		public bool Complete { get => socket == null || socket.Complete; }


		public TcpUser(IPAddress ip, int port)
		{
			this.ip = ip;
			this.port = port;
			tcp = new TcpClient();
			connection_task = tcp.ConnectAsync(ip, port);
		}

		public void Send(byte[] data)
		{
			if (socket != null && socket.Connected)
				socket.Send(data);
		}
		public void SendAndWait(byte[] data)
		{
			if (socket != null && socket.Connected)
				socket.SendAndWait(data);
		}

		public void Update()
		{
			if (connection_task != null && connection_task.IsCompleted)
			{
				if (tcp.Connected)
				{
					socket = new TcpConnection(tcp.Client, OnDataGet);
					on_connected?.Invoke();
				}
				connection_task = null;
			}

			if (tcp.Connected)
				socket?.Update();

			else if (connection_task == null)
			{
				tcp = new TcpClient();
				connection_task = tcp.ConnectAsync(ip, port);
			}
		}
		public void Dispose()
		{
			// The close frame is not awaited, so Close may run before it is sent.
			socket?.SendDestroy();
			tcp.Close();
		}

		private void OnDataGet(ReadingStream stream) => on_data_get?.Invoke(stream);
		public event Action on_connected;
		public event Action<ReadingStream> on_data_get;
	}
}
