using PriraVio.IO;
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace PriraVio.Utility
{
	public class UdpConnection
	{
		/// <summary>
		/// Represents a structure that will contain an ID to represent ourselves, so the client can send us acknowledges.
		/// </summary>
		struct Payload
		{
			public int ID { get; private set; }
			public byte[] Data { get; private set; }
			public int Tries { get; private set; }
			public bool Complete => Data == null;
			
			public Payload(ReadOnlySpan<byte> data, int id)
			{
				ID = id;
				Data = null;
				Tries = 0;

				GenerateFullData(data);
			}

			public void GenerateFullData(ReadOnlySpan<byte> data)
			{
				Data = new byte[data.Length + 8];
				BitConverter.GetBytes(data.Length + 4).CopyTo(Data, 0);
				BitConverter.GetBytes(ID).CopyTo(Data, 4);
				data.CopyTo(Data.AsSpan(8));
			}
			public void MarkTry() => Tries += 1;
			public void Finish() => Data = null;
		}
		public enum Deliver
		{
			/// <summary>
			/// If the packet is lost, it will be lost indefinitly without notice.
			/// </summary>
			Forget,
			
			/// <summary>
			/// If the packet is lost, it will be detected and it will be sent again. The package will also be impossible to be lost, regardless of the ip configuration on the remote client.
			/// </summary>
			Force,
		}
		public enum State
		{
			Idle,
			Reading,
		}

		/// <summary>
		/// Represents the max size a packet can have underlying udp. If the packet is bigger than this amount, the system is susceptible to packet lost. Our detection, however will be capable to send the lost packet again.
		/// </summary>
		public const int max_udp_payload = 1460;
		public Socket Socket { get; private set; }
		public bool Connected => Socket.Connected;
		public bool Complete => tasks.Count == 0;

		int sent_id;
		State state;
		public int max_data_size = int.MaxValue;
		public int max_tries = 100;
		GrowArray<Payload> tasks;
		GrowArray<byte> data;
		int data_length;

		public UdpConnection(Socket socket, Action<ReadingStream> on_data_get)
		{
			sent_id = 0;
			Socket = socket;
			state = State.Idle;
			this.on_data_get += on_data_get;

			tasks = new GrowArray<Payload>(8);
			data = new GrowArray<byte>(8);
		}

		public void Disconnect()
		{
			tasks.Clear();
			Socket.Send(BitConverter.GetBytes(-1));
			Socket.Close();
		}
		public void Send(ReadOnlySpan<byte> data, Deliver deliver = Deliver.Forget)
		{
			if (!Socket.Connected)
				return;
			
			Payload payload = new Payload(data, sent_id++);
			
			if (deliver == Deliver.Force)
				tasks.Add(payload);

			Socket.SendAsync(new ArraySegment<byte>(payload.Data), SocketFlags.None);
		}
		public void Update()
		{
			if (!Socket.Connected)
				return;

			for (int i = tasks.Count - 1; i >= 0; i--)
			{
				if (tasks[i].Complete)
					tasks.RemoveAt(i);

				else
				{
					tasks.Items[i].MarkTry();
					Socket.SendAsync(new ArraySegment<byte>(tasks[i].Data), SocketFlags.None);
					if (tasks.Items[i].Tries >= max_tries)
					{
						Disconnect();
						return;
					}
				}
			}

			switch (state)
			{
				case State.Idle:
					UpdateIdle();
					break;
				case State.Reading:
					UpdateRead();
					break;
			}
		}
		private void UpdateIdle()
		{
			if (Socket.Available < 4)
				return;

			Span<byte> _data = stackalloc byte[4];
			// Only peeks: a receive takes a whole datagram and drops what does not fit, so the
			// length stays for UpdateRead to receive with the rest.
			Socket.Receive(_data, SocketFlags.Peek);
			data_length = BitConverter.ToInt32(_data);

			// Negative value means instant destruction.
			if (data_length < 0)
			{
				Socket.Close();
				return;
			}
			
			// Probably a ping
			else if (data_length == 0)
			{
				Socket.Receive(_data);
				return;
			}

			// Prevent DDoS of bad data lengths.
			else if (data_length > max_data_size)
			{
				Socket.Close();
				return;
			}

			data.Clear();
			data.EnsureCapacity(Math.Min(data_length, max_udp_payload));
			state = State.Reading;
			UpdateRead();
		}
		private void UpdateRead()
		{
			if (Socket.Available < data_length && Socket.Available < max_udp_payload)
				return;

			int length = data_length < Socket.Available ? data_length : Socket.Available;

			data_length -= length;
			Span<byte> _data = stackalloc byte[length + 4];
			Socket.Receive(_data);
			data.Add(_data.Slice(4));

			if (data_length > 0)
				return;

			if (data.Count == 4)
			{
				state = State.Idle;
				int id = BitConverter.ToInt32(data.GetSpan());
				for (int i = 0; i < tasks.Count; i++)
				{
					if (tasks[i].ID == id)
					{
						tasks.Items[i].Finish();
						return;
					}
				}
				return;
			}

			Span<byte> ack = stackalloc byte[8];
			BitConverter.TryWriteBytes(ack, 4);
			data.GetSpan().Slice(0, 4).CopyTo(ack.Slice(4));
			Socket.Send(ack);

			ReadingStream stream = new ReadingStream(data.GetSpan().Slice(4).ToArray());
			state = State.Idle;
			on_data_get.Invoke(stream);
			UpdateIdle();
		}
		
		public event Action<ReadingStream> on_data_get;
	}
}
