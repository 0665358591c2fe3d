/*
 * Carries one sandbox action as a queued, saveable command: taking control of a company, toggling
 * its AI, or setting inflation. Each action is built through a static factory, and Apply
 * dispatches on Cheat. The value is kept as an optional int behind a one-byte presence flag.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using JALVOTRO.Utility;
using System.Numerics;

namespace IXVIRO.GameWorld.Commands
{
	public class CommandSandbox : ICommand
	{
		public byte ID { get => 18; }

		public ushort Company { get; private set; }

		public CheatType Cheat { get; private set; }

		public object Value { get; private set; }

		/// <summary>
		/// Sorts below every other command in these files, so sandbox changes apply first in a
		/// frame. For example, company 2 gives -10000002.
		/// </summary>
		public int Sort_id { get => -Company - 10000000; }

		private CommandSandbox(ushort company, CheatType cheat, object value = null)
		{
			this.Company = company;
			Cheat = cheat;
			Value = value;
		}

		public CommandSandbox(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			this.SetData(header, stream, scene);
		}

		public static CommandSandbox TakeControl(ushort company)
		{
			return new CommandSandbox(company, CheatType.TakeControl, null);
		}

		public static CommandSandbox ToggleAI(ushort company)
		{
			return new CommandSandbox(company, CheatType.ToggleAI, null);
		}

		public static CommandSandbox SetInflation(int value)
		{
			return new CommandSandbox(0, CheatType.SetInflation, value);
		}

		public void Apply(GameScene scene)
		{
			Company company = scene.Session.Companies[Company];
			switch (Cheat)
			{
				case CheatType.TakeControl:
					scene.Session.SetPlayer(Company);
					break;
				case CheatType.ToggleAI:
					company.ToggleAI(scene);
					break;
				case CheatType.SetInflation:
					if (Value is int)
					{
						int value = (int)Value;
						// Non-negative values set the session inflation. Negative values pick an
						// override index through -value - 1, so -1 gives 0 and -3 gives 2.
						if (value >= 0)
						{
							scene.Session.SetInflation(value);
						}
						else
						{
							scene.Settings.OverrideInflation((byte)(-value - 1));
						}
					}
					break;
				default:
					break;
			}
		}

		public bool Same(ICommand command)
		{
			return false;
		}

		public void GetData(SavingHeader header, SavingStream stream)
		{
			stream += ID;
			stream += Company;
			stream += (byte)Cheat;
			// The presence byte (1 followed by the int, or 0 alone) tells SetData whether a value
			// follows.
			if (Value is int)
			{
				int value = (int)Value;
				stream += (byte)1;
				stream += value;
			}
			else
			{
				stream += (byte)0;
			}
		}

		public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			Company = stream;
			Cheat = (CheatType)(byte)stream;
			// When the flag byte is not 1, Value stays null, so a SetInflation command has no
			// effect.
			if ((byte)stream == 1)
				Value = (int)stream;
		}

		public enum CheatType : int
		{
			TakeControl,
			ToggleAI,
			SetInflation
		}
	}
}
