/*
 * Adds a subsidy amount to the session through a queued, saveable command. The company is kept
 * only for sorting and duplicate checks; Apply does not use it.
 */
using IXVIRO.Data;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Utility;
using System.Numerics;

namespace IXVIRO.GameWorld.Commands
{
	public class CommandSubsidies : ICommand
	{
		public byte ID => 13;

		public ushort Company { get; private set; }

		public int Amount { get; private set; }

		/// <summary>
		/// The negative company id sorts this after sandbox commands and before the positive-range
		/// commands.
		/// </summary>
		public int Sort_id => -Company;

		public CommandSubsidies(ushort company, int amount)
		{
			this.Company = company;
			this.Amount = amount;
		}

		public CommandSubsidies(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			this.SetData(header, stream, scene);
		}

		public void Apply(GameScene scene)
		{
			scene.Session.AddSubsidies(Amount);
		}

		public bool Same(ICommand command)
		{
			CommandSubsidies command2 = (CommandSubsidies)command;
			// Two commands with the same company and amount count as one, so only the first is
			// queued.
			return command2.Company == Company && command2.Amount == Amount;
		}

		public void GetData(SavingHeader header, SavingStream stream)
		{
			stream += ID;
			stream += Company;
			stream += Amount;
		}

		public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			Company = stream;
			Amount = stream;
		}
	}
}
