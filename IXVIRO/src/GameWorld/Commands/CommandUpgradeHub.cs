using IXVIRO.Data;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Utility;
using PriraVio.Utility;
using Version = PriraVio.Utility.Version;

namespace IXVIRO.GameWorld.Commands
{
	/// <summary>
	/// Represents a command to upgrade the level of a hub to a higher level
	/// </summary>
	public class CommandUpgradeHub : ICommand
	{
		public bool force;
		private bool manager;
		/// <see cref="ICommand.ID"/>
		public byte ID { get { return 4; } }
		/// <summary>
		/// Company upgrading a hub
		/// </summary>
		public ushort Company { get; private set; }
		/// <summary>
		/// The city where the hub is located
		/// </summary>
		public ushort City { get; private set; }
		/// <summary>
		/// The max level allowed to upgrade to
		/// </summary>
		public ushort Max { get; private set; }
		/// <summary>
		/// True if upgrading, false if downgrading
		/// </summary>
		public bool Upgrade { get; private set; }

		/// <summary>
		/// For company 5 in city 12 the key is 2012005; the city counts in steps of 1000, so
		/// company numbers of 1000 or more overlap the next city.
		/// </summary>
		public int Sort_id { get { return 2000000 + Company + City * 1000; } }

		/// <summary>
		/// Constructor
		/// </summary>
		public CommandUpgradeHub(ushort company, ushort city, bool upgrade = true)
		{
			this.Company = company;
			this.City = city;
			Max = ushort.MaxValue;
			Upgrade = upgrade;
		}
		/// <summary>
		/// Constructor
		/// </summary>
		public CommandUpgradeHub(ushort company, ushort city, ushort max, HubManager manager = null)
		{
			this.Company = company;
			this.City = city;
			this.Max = max;
			this.manager = manager != null;
			this.Upgrade = true;
		}
		/// <summary>
		/// Constructor
		/// </summary>
		public CommandUpgradeHub(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			SetData(header, stream, scene);
		}
		/// <see cref="ICommand.Apply(GameScene)"/>
		public void Apply(GameScene scene)
		{
			Hub hub = scene.Cities[City].User.GetHub(Company);
			Company company = scene.Session.Companies[Company];
			// Upgrades stop at Max, and downgrades need a hub of level 1 or higher; a missing hub
			// does nothing.
			if (hub == null || (hub.Level >= Max && Upgrade) || (hub.Level < 1 && !Upgrade)) return;
			if (!Upgrade)
			{
				company.DowngradeHub(hub, scene.Session);
				return;
			}
			if (manager)
			{
				// Manager upgrades take the price from the manager's income before the level
				// rises, so the price is read at the current level.
				if (hub.Manager != null) hub.Manager.AddIncome(-hub.GetNextLevelPrice(scene.Session));
				hub.LevelUp();
			}
			else
			{
				company.UpgradeHub(hub, scene.Session, force);
				// Statistics count only the player's own company, after the upgrade, so they hold
				// the new level.
				if (Company == scene.Session.Player)
				{
					scene.Statistics.MaxCounter("hubs_mlevel", hub.Level);
					Main.Statistics.MaxCounter("hubs_mlevel", hub.Level);
					Main.Connection.SendCounter("hubs_mlevel", hub.Level, true, true);
				}
			}
		}
		/// <see cref="ICommand.Same(ICommand)"/>
		public bool Same(ICommand command)
		{
			// Casts directly, so the caller must pass a CommandUpgradeHub; company and direction
			// are not compared.
			CommandUpgradeHub c = (CommandUpgradeHub)command;
			return c.City == City && c.Max == Max;
		}
		/// <see cref="ICommand.GetData(SavingHeader, SavingStream)"/>
		public void GetData(SavingHeader header, SavingStream stream)
		{
			stream += ID;
			stream += Company;
			stream += City;
			stream += Max;
			// The write order must match the read order in SetData.
			stream += manager;
			stream += Upgrade;
		}
		/// <see cref="ICommand.SetData(SavingHeader, ReadingStream, GameScene)"/>
		public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			Company = (ushort)stream;
			City = (ushort)stream;
			Max = (ushort)stream;
			// Files older than 0.2.11 have no manager flag, which then stays false; files before
			// 1.0.4 have no direction and always upgrade.
			if (header.Version_game >= new Version(0, 2, 11)) manager = (bool)stream;
			Upgrade = header.Version_game >= new Version(1, 0, 4) ? (bool)stream : true;
		}
	}
}
