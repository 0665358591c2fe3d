/*
 * Sells a run of road or rail segments for a company and changes its infrastructure value by the
 * net result. Apply first unmarks every bought segment the company may remove. It then re-marks
 * any unmarked segment that has no second link end and still touches a bought neighbour, so the
 * change is the sold value minus the re-bought value. Segments are saved by index, with a flag
 * choosing roads or rails.
 */
using IXVIRO.Data;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Utility;
using System.Numerics;

namespace IXVIRO.GameWorld.Commands
{
	public class CommandSellRoad : ICommand
	{
		
		public byte ID { get => 15; }

		public ushort Company { get; private set; }

		public RoadUser[] Road { get; private set; }

		/// <summary>
		/// Needs a non-null first segment. For example, company 2 and segment 40 give 10000042.
		/// </summary>
		public int Sort_id { get => 10000000 + Company + (int)Road[0].ID; }

		public CommandSellRoad(ushort company, RoadUser[] road)
		{
			this.Company = company;
			this.Road = road;
		}

		public CommandSellRoad(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			this.SetData(header, stream, scene);
		}

		public void Apply(GameScene scene)
		{
			// Net amount: the value of sold segments minus the value of segments bought back.
			long num = 0L;
			for (int i = 0; i < Road.Length; i++)
			{
				if (Road[i] != null)
				{
					if (Road[i].bought && Road[i].CanRemove(Company, scene))
					{
						Road[i].bought = false;
						num += Road[i].GetValue();
					}
				}
			}
			// Runs after the first pass has unmarked every removable segment, so neighbours are
			// checked in their updated state.
			for (int j = 0; j < Road.Length; j++)
			{
				if (Road[j] != null)
				{
					if (!Road[j].bought && !CanRemove(Road[j]))
					{
						Road[j].bought = true;
						num -= Road[j].GetValue();
					}
				}
			}
			// A static flag shared by all queues; CommandsQueue.Apply clears it each frame.
			CommandsQueue.command_road = true;
			// Negated so that a net sale lowers the value. For example, 500 sold and 120 re-bought
			// changes it by -380.
			scene.Session.Companies[Company].ChangeInfrastructureValue(-num);
		}

		/// <summary>
		/// A segment with a second link end can always go. Otherwise it can go only when no
		/// connected segment is still bought.
		/// </summary>
		private bool CanRemove(RoadUser road)
		{
			if (road.Link.End_b != null)
			{
				return true;
			}
			int num = 0;
			for (int i = 0; i < road.Connections.Length; i++)
			{
				if (road.Connections[i].User.bought)
				{
					num++;
				}
			}
			return num == 0;
		}

		public bool Same(ICommand command)
		{
			CommandSellRoad commandSellRoad = (CommandSellRoad)command;
			// Equal length plus the same first and last segment objects count as a duplicate; the
			// segments in between are not compared.
			return commandSellRoad.Road.Length == Road.Length && commandSellRoad.Road[0] == Road[0] && commandSellRoad.Road[Road.Length - 1] == Road[Road.Length - 1];
		}

		public void GetData(SavingHeader header, SavingStream stream)
		{
			stream += ID;
			stream += Company;
			stream += Road.Length;
			// Road[0].Road is written as the road-or-rail flag, so the first segment must be
			// non-null.
			stream += Road[0].Road;
			for (int i = 0; i < Road.Length; i++)
			{
				if (Road[i] != null)
				{
					stream += (int)Road[i].ID;
				}
				else
				{
					stream += -1;
				}
			}
		}

		public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			Company = stream;
			Road = new RoadUser[(int)stream];
			// True reads indices into scene.Roads and false into scene.Rails. An index of -1
			// leaves that slot null.
			if (stream)
			{
				for (int i = 0; i < Road.Length; i++)
				{
					int index = stream;
					if (index >= 0)
					{
						Road[i] = scene.Roads[index];
					}
				}
				return;
			}
			for (int j = 0; j < Road.Length; j++)
			{
				int index = stream;
				if (index >= 0)
				{
					Road[j] = scene.Rails[index];
				}
			}
		}
	}
}
