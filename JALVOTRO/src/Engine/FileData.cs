/*
 * Reads a count followed by that many path, length and byte sequences from a ReadingStream.
 * GetFile returns a file's bytes by exact path match, taking the first match, or null when no path
 * matches.
 */
using JALVOTRO.Utility;

namespace JALVOTRO.Engine
{
	public struct FileData
	{
		private struct Item
		{
			public string Path { get; private set; }
			public byte[] Data { get; private set; }

			public Item(ReadingStream stream)
			{
				Path = (string)stream;
				Data = new byte[(int)stream];
				// Bytes are read one cast at a time, for exactly the length stored before them.
				for (int i = 0; i < Data.Length; i++)
				{
					Data[i] = (byte)stream;
				}
			}
		}

		private Item[] items;

		public FileData(ReadingStream stream)
		{
			items = new Item[(int)stream];
			for (int i = 0; i < items.Length; i++)
			{
				items[i] = new Item(stream);
			}
		}

		public byte[] GetFile(string path)
		{
			for (int i = 0; i < items.Length; i++)
			{
				if (items[i].Path == path)
				{
					return items[i].Data;
				}
			}
			return null;
		}
	}
}
