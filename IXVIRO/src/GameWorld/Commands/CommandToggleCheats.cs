using IXVIRO.Data;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Utility;
using PriraVio.Utility;

namespace IXVIRO.GameWorld.Commands
{
	/// <summary>
	/// Represents a command to toggle the cheat mode of a company
	/// </summary>
	public class CommandToggleCheats : ICommand
	{
		/// <see cref="ICommand.ID"/>
		public byte ID { get { return 6; } }
		/// <summary>
		/// Company toggling cheats
		/// </summary>
		public ushort Company { get; private set; }

		/// <summary>
		/// Offset far below zero, so this command sorts ahead of the other commands shown; for
		/// company 3 the key is -4999997.
		/// </summary>
		public int Sort_id { get { return -5000000 + Company; } }

		/// <summary>
		/// Constructor
		/// </summary>
		public CommandToggleCheats(ushort company)
		{
			this.Company = company;
		}
		/// <summary>
		/// Constructor
		/// </summary>
		public CommandToggleCheats(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			SetData(header, stream, scene);
		}
		/// <see cref="ICommand.Apply(GameScene)"/>
		public void Apply(GameScene scene)
		{
			// Outside a replay the toggle only happens while the session allows cheats; during a
			// replay it is applied unconditionally.
			if (scene.Session.CheatsEnabled() || scene.Session.Commands.Replay != null) scene.Session.Companies[Company].ToggleCheats(!scene.Session.Companies[Company].Cheats);
			scene.ReloadUI();
		}
		/// <see cref="ICommand.Same(ICommand)"/>
		public bool Same(ICommand command)
		{
			CommandToggleCheats c = command as CommandToggleCheats;
			// Matches only another toggle for the same company; any other command type is never
			// the same.
			return c != null && c.Company == this.Company;
		}
		/// <see cref="ICommand.GetData(SavingHeader, SavingStream)"/>
		public void GetData(SavingHeader header, SavingStream stream)
		{
			stream += ID;
			stream += Company;
		}
		/// <see cref="ICommand.SetData(SavingHeader, ReadingStream, GameScene)"/>
		public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			// Reads the company written after the ID byte; the ID itself is not read here.
			Company = (ushort)stream;
		}
	}
}
