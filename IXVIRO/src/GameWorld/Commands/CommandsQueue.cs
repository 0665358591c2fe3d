/*
 * Collects commands and applies them once per frame in Sort_id order, records what ran and can
 * replay a recorded history. Add puts a command in the last slot unless an equal one is already
 * queued. Apply runs slot 0, saves it to History, clears it, advances Frame, rotates the slots and
 * then lets Replay fill the new slot 0. Frame, slots, history and replay are saved together, and
 * Load maps each leading ID byte to its command type.
 */
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using System.Linq;
using System.Numerics;

namespace IXVIRO.GameWorld.Commands
{
	public class CommandsQueue
	{
		/// <summary>
		/// Never assigned here, so it stays 0 and the queue has one slot; commands added now run on
		/// the next Apply.
		/// </summary>
		private int Commands_offset;

		public long Frame { get; private set; }

		/// <summary>
		/// Counts frames that applied at least one command, wrapping at 1000000.
		/// </summary>
		public int Command_step { get; private set; }

		private Session session;

		private GrowArray<ICommand>[] commands;

		/// <summary>
		/// Shared by all queues; CommandSellRoad sets it and each Apply clears it.
		/// </summary>
		public static bool command_road;

		public bool company_info_changed;

		public bool clean_trust;

		public bool vehicles_changed;

		public CommandsHistory Replay { get; private set; }

		public bool Replay_fast { get; private set; }

		public CommandsHistory History { get; private set; }

		public CommandsQueue(Session session)
		{
			this.session = session;
			this.Frame = 0L;
			// Slot 0 is applied next, and the last slot receives new commands.
			this.commands = new GrowArray<ICommand>[this.Commands_offset + 1];
			for (int i = 0; i < this.commands.Length; i++)
			{
				this.commands[i] = new GrowArray<ICommand>(8);
			}
			this.History = new CommandsHistory();
		}

		public void SetReplay(CommandsHistory replay, bool fast = false)
		{
			this.Replay = replay;
			this.Replay_fast = fast;
		}

		public void Apply(GameScene scene)
		{
			// The per-frame change flags are reset before commands run, so after Apply they
			// describe only this frame.
			this.vehicles_changed = false;
			this.clean_trust = false;
			CommandsQueue.command_road = false;
			this.company_info_changed = false;
			// Ascending Sort_id by base offset: sandbox first, then subsidies, sales, new routes,
			// time changes and road sales.
			this.commands[0].Sort(new Func<ICommand, ICommand, bool>(this.Smaller));

			for (int i = 0; i < this.commands[0].Count; i++)
			{
				this.commands[0][i].Apply(scene);
			}
			if (this.commands[0].Count > 0)
			{
				this.Command_step = (this.Command_step + 1) % 1000000;
			}
			// Saved before the clear, tagged with the frame just applied.
			this.History.Save(this.Frame, this.commands[0]);

			this.commands[0].Clear();
			this.Frame++;
			// The emptied list moves to the end for reuse. With one slot it stays slot 0 and is
			// again where Add puts commands.
			GrowArray<ICommand> first = this.commands[0];
			for (int i = 0; i < this.commands.Length - 1; i++)
			{
				this.commands[i] = this.commands[i + 1];
			}
			this.commands[this.commands.Length - 1] = first;
			// Frame has already advanced, so after frame 9 is applied, Replay adds the commands
			// recorded for frame 10, and the next Apply runs them.
			if (this.Replay != null)
			{
				this.Replay.AppendCommands(this.commands[0], this.Frame);
			}
		}

		private bool Smaller(ICommand a, ICommand b)
		{
			return a.Sort_id < b.Sort_id;
		}

		public void Add(ICommand command)
		{
			// The duplicate check and the insert happen under the same lock, so concurrent Add
			// calls cannot both insert the same command.
			lock (this.commands)
			{
				if (!this.Contains(command))
				{
					this.commands[this.commands.Length - 1].Add(command);
				}
			}
		}

		/// <summary>
		/// Scans every slot. Same is called only after ID and Company match, which lets each Same
		/// cast to its own type.
		/// </summary>
		private bool Contains(ICommand command)
		{
			for (int i = 0; i < this.commands.Length; i++)
			{
				for (int j = 0; j < this.commands[i].Count; j++)
				{
					if (this.commands[i][j].ID == command.ID && this.commands[i][j].Company == command.Company && this.commands[i][j].Same(command))
					{
						return true;
					}
				}
			}
			return false;
		}

		private int GetHash(GameScene scene)
		{
			// Sums frame mod 16, the player id, the vehicle counts, the date fields and the
			// company count, plus each company's wealth and value, each taken mod 64581. For
			// example, frame 35 contributes 3.
			int num = (int)this.Frame % 16;
			num += (int)scene.Session.Player;
			num += scene.Session.Road_vehicles.Count;
			num += scene.Session.Trains.Count;
			num += scene.Session.Planes.Count;
			num += scene.Session.Ships.Count;
			num += scene.Session.Delta;
			num += scene.Session.Second;
			num += scene.Session.Month;
			num += scene.Session.Year;
			num += scene.Session.Companies.Count;
			for (int i = 0; i < scene.Session.Companies.Count; i++)
			{
				num += (int)(scene.Session.Companies[i].Wealth % 64581L);
				num += (int)(scene.Session.Companies[i].GetValue(scene) % 64581L);
			}
			return num;
		}

		public void GetData(SavingHeader header, SavingStream stream)
		{
			stream += this.Frame;
			stream += this.commands.Length;
			for (int i = 0; i < this.commands.Length; i++)
			{
				stream += this.commands[i].Count;
				for (int j = 0; j < this.commands[i].Count; j++)
				{
					this.commands[i][j].GetData(header, stream);
				}
			}
			this.History.GetData(header, stream);
			// A bool flag tells SetData whether a replay follows.
			stream += Replay != null;
			if (Replay != null)
				Replay.GetData(header, stream);
		}

		public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			this.Frame = stream;
			int count = stream;
			// Slots are reallocated only when the saved count differs; otherwise the existing
			// lists are cleared and refilled.
			if (count != this.commands.Length)
			{
				this.commands = new GrowArray<ICommand>[count];
				for (int i = 0; i < this.commands.Length; i++)
				{
					this.commands[i] = new GrowArray<ICommand>(8);
				}
			}
			for (int j = 0; j < count; j++)
			{
				int command_count = stream;
				this.commands[j].Clear();
				for (int k = 0; k < command_count; k++)
				{
					this.commands[j].Add(Load(header, stream, scene));
				}
			}
			
			History.SetData(header, stream, scene);

			// Without the flag, Replay keeps whatever it held before loading.
			if (stream)
			{
				Replay = new CommandsHistory();
				Replay.SetData(header, stream, scene);
			}
		}

		public static ICommand Load(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			// Reads the ID byte that each GetData writes first; the chosen constructor reads the
			// rest. An unknown ID returns null with only that byte consumed.
			switch ((byte)stream)
			{
				case 0:
					return new CommandTime(header, stream, scene);
				case 1:
					return new CommandSell(header, stream, scene);
				case 2:
					return new CommandNewRoute(header, stream, scene);
				case 3:
					return new CommandBuyHub(header, stream, scene);
				case 4:
					return new CommandUpgradeHub(header, stream, scene);
				case 5:
					return new CommandBuyRoad(header, stream, scene);
				case 6:
					return new CommandToggleCheats(header, stream, scene);
				case 7:
					return new CommandChangeInfo(header, stream, scene);
				case 8:
					return new CommandChangeRoute(header, stream, scene);
				case 9:
					return new CommandGrant(header, stream, scene);
				case 10:
					return new CommandNewCompany(header, stream, scene);
				case 11:
					return new CommandLoan(header, stream, scene);
				case 12:
					return new CommandBuildCustomRoad(header, stream, scene);
				case 13:
					return new CommandSubsidies(header, stream, scene);
				case 14:
					return new CommandBuyout(header, stream, scene);
				case 15:
					return new CommandSellRoad(header, stream, scene);
				case 16:
					return new CommandHireHubManager(header, stream, scene);
				case 17:
					return new CommandEditHubManager(header, stream, scene);
				case 18:
					return new CommandSandbox(header, stream, scene);
				case 19:
					return new CommandHubBuilding(header, stream, scene);
				case 20:
					return new CommandBuyShares(header, stream, scene);
				case 21:
					return new CommandDividends(header, stream, scene);
				default:
					return null;
			}
		}
	}
}
