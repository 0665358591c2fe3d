/*
 * Records the commands applied in each frame and hands them back frame by frame for replay.
 * CommandsQueue.Apply calls Save after applying a frame. On a replaying queue it also calls
 * AppendCommands with the next frame number, which takes the oldest entry only when its frame
 * matches. Completed is true once no entries remain, and the hash list is read only from saves of
 * game version 0.1.9 on.
 */
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using System.Linq;
using System.Numerics;

namespace IXVIRO.GameWorld.Commands
{
	public class CommandsHistory
	{
		/// <summary>
		/// Entries are kept in frame order, and only the head is ever consumed.
		/// </summary>
		private GrowArray<HistoryItem> items;

		/// <summary>
		/// Null unless a save supplied hashes; GetData writes count 0 when it is null.
		/// </summary>
		private GrowArray<int> hash;

		public bool Completed { get => items.Count == 0; }

		public CommandsHistory()
		{
			items = new GrowArray<HistoryItem>(8);
		}

		public void Save(long frame, GrowArray<ICommand> commands)
		{
			// Frames with no commands are not recorded, so replay skips them.
			if (commands.Count == 0)
			{
				return;
			}
			items.Add(new HistoryItem(frame, commands.ToArray()));
		}

		public void AppendCommands(GrowArray<ICommand> commands, long frame)
		{
			// Entries are taken strictly in order. If the head's frame is 12 and frame 10 is
			// requested, nothing is added until frame 12 comes.
			if (items.Count == 0 || items[0].frame != frame)
			{
				return;
			}
			for (int i = 0; i < items[0].commands.Length; i++)
			{
				commands.Add(items[0].commands[i]);
			}
			items.RemoveAt(0);
		}

		public void SaveHash(int hash)
		{
		}

		public bool CompareHash(int hash, long frame)
		{
			return true;
		}

		public void GetData(SavingHeader header, SavingStream stream)
		{
			stream += items.Count;
			for (int i = 0; i < items.Count; i++)
			{
				stream += items[i].frame;
				stream += items[i].commands.Length;
				for (int j = 0; j < items[i].commands.Length; j++)
				{
					items[i].commands[j].GetData(header, stream);
				}
			}

			if (hash == null)
			{
				stream += 0;
			}
			else
			{
				stream += hash.Count;
				for (int i = 0; i < hash.Count; i++)
				{
					stream += hash[i];
				}
			}
		}

		public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			items = new GrowArray<HistoryItem>(8);
			int count = stream;
			for (int i = 0; i < count; i++)
			{
				long frame = stream;
				int command_count = stream;
				ICommand[] commands = new ICommand[command_count];
				for (int j = 0; j < command_count; j++)
				{
					// Each command's ID byte is read through CommandsQueue.Load.
					commands[j] = CommandsQueue.Load(header, stream, scene);
				}
				items.Add(new HistoryItem(frame, commands));
			}

			if (header.Version_game < new PriraVio.Utility.Version(0, 1, 9))
			{
				return;
			}

			int hash_count = stream;
			// A zero count leaves hash unchanged.
			if (hash_count > 0)
			{
				hash = new GrowArray<int>(hash_count);
				for (int i = 0; i < hash_count; i++)
				{
					hash.Add(stream);
				}
			}
		}

		private struct HistoryItem
		{
			public long frame;

			public ICommand[] commands;

			public HistoryItem(long frame, ICommand[] commands)
			{
				this.frame = frame;
				this.commands = commands;
			}
		}
	}
}
