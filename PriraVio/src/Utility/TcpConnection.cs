/*
 * Exchanges length-prefixed messages over a socket by polling. Each frame is a 4-byte BitConverter
 * length followed by that many bytes; length 0 is a ping, and a negative length asks the peer to
 * close. Update must be called repeatedly: it drops finished send tasks, pings when nothing was
 * sent for a while, advances the Idle/Reading receive state machine and closes the socket when
 * nothing has arrived for too long. Each complete frame is passed to on_data_get as a
 * ReadingStream.
 */
using PriraVio.IO;
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace PriraVio.Utility
{
	public class TcpConnection
	{
		public enum State
		{
			Idle,
			Reading,
		}

		const int ping_expiration_seconds = 30;
		const int ping_seconds = 2;
		const int min_read_size = 1024;

		public Socket Socket { get; private set; }
		public bool Connected => Socket.Connected;
		public bool Complete => tasks.Count == 0;

		State state;
		public int max_data_size = int.MaxValue;
		GrowArray<byte> data;
		int data_length;

		DateTime last_ping;
		DateTime last_pinged;
		GrowArray<Task<int>> tasks;

		public TcpConnection(Socket socket, Action<ReadingStream> on_data_get = null)
		{
			Socket = socket;
			state = State.Idle;

			if (on_data_get != null)
				this.on_data_get += on_data_get;

			data = new GrowArray<byte>(8);
			last_ping = DateTime.Now;
			last_pinged = DateTime.Now;
			tasks = new GrowArray<Task<int>>(8);
		}
		public void Ping() => Send(new byte[0]);

		public void SendAndWait(byte[] data)
		{
			if (!Socket.Connected)
				return;

			Socket.Send(new ArraySegment<byte>(BitConverter.GetBytes(data.Length)), SocketFlags.None);
			Socket.Send(new ArraySegment<byte>(data), SocketFlags.None);

			last_pinged = DateTime.Now;
		}
		public void Send(byte[] data)
		{
			if (!Socket.Connected)
				return;

			tasks.Add(Socket.SendAsync(new ArraySegment<byte>(BitConverter.GetBytes(data.Length)), SocketFlags.None));
			tasks.Add(Socket.SendAsync(new ArraySegment<byte>(data), SocketFlags.None));

			last_pinged = DateTime.Now;
		}
		public async Task SendDestroy()
		{
			// Doesn't matter if the packet goes lost
			await Task.WhenAny(Socket.SendAsync(new ArraySegment<byte>(BitConverter.GetBytes(-1)), SocketFlags.None), Task.Delay(1000));
		}

		public void Update()
		{
			if (!Socket.Connected)
				return;

			for (int i = tasks.Count - 1; i >= 0; i--)
			{
				if (tasks[i].IsCompleted)
				{
					tasks[i] = null;
					tasks.RemoveAt(i);
				}
			}

			// TimeSpan.Seconds is only the seconds part of the span, from 0 to 59, so 65 seconds
			// reads as 5.
			if ((DateTime.Now - last_pinged).Seconds > ping_seconds)
				Ping();

			switch (state)
			{
				case State.Idle:
					UpdateIdle();
					break;
				case State.Reading:
					UpdateRead();
					break;
			}

			if ((DateTime.Now - last_ping).Seconds > ping_expiration_seconds)
				Socket.Close();
		}
		private void UpdateIdle()
		{
			if (Socket.Available < 4)
				return;
			last_ping = DateTime.Now;

			Span<byte> _data = stackalloc byte[4];
			Socket.Receive(_data);
			data_length = BitConverter.ToInt32(_data);

			// Negative value means instant destruction.
			if (data_length < 0)
			{
				Socket.Close();
				return;
			}

			// Probably a ping
			else if (data_length == 0)
				return;

			// Prevent DDoS of bad data lengths.
			else if (data_length > max_data_size)
			{
				Socket.Close();
				return;
			}

			// Capacity is capped at min_read_size: for data_length 10 it is 10, and for 5000 it
			// starts at 1024.
			data = new GrowArray<byte>(Math.Min(data_length, min_read_size));
			state = State.Reading;
			UpdateRead();
		}
		private void UpdateRead()
		{
			// Waits until the rest of the frame, or at least min_read_size bytes, is available.
			// With 3000 bytes left and 1500 available, it reads 1500 and stays in Reading with
			// 1500 left.
			if (Socket.Available < data_length && Socket.Available < min_read_size)
				return;

			last_ping = DateTime.Now;
			int length = data_length < Socket.Available ? data_length : Socket.Available;
			
			data_length -= length;
			Span<byte> _data = stackalloc byte[length];
			Socket.Receive(_data);
			data.Add(_data);

			if (data_length > 0)
				return;
			
			ReadingStream stream = new ReadingStream(data.ToArray());
			state = State.Idle;
			on_data_get.Invoke(stream);
			// Goes straight on to the next frame header if one is already buffered.
			UpdateIdle();
		}

		public event Action<ReadingStream> on_data_get;
	}
}
