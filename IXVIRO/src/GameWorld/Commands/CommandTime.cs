/*
 * Sets one company's play speed through a queued command, saving the speed as one byte after the
 * ID and company.
 */
using JALVOTRO.Utility;
using System.Numerics;

namespace IXVIRO.GameWorld.Commands
{
	public class CommandTime : ICommand
	{
		public byte ID { get => 0; }

		public ushort Company { get; private set; }

		public Session.PlaySpeed Speed { get; private set; }

		/// <summary>
		/// For example, company 1 gives 8000001.
		/// </summary>
		public int Sort_id { get => 8000000 + Company; }

		public CommandTime(ushort company, Session.PlaySpeed speed)
		{
			this.Company = company;
			Speed = speed;
		}

		public CommandTime(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			this.SetData(header, stream, scene);
		}

		public void Apply(GameScene scene)
		{
			scene.Session.Companies[Company].speed = Speed;
		}

		public bool Same(ICommand command)
		{
			// Only Speed is compared because the queue has already matched ID and Company.
			// Repeated requests by one company for the same speed therefore collapse into one.
			return ((CommandTime)command).Speed == Speed;
		}

		public void GetData(SavingHeader header, SavingStream stream)
		{
			stream += ID;
			stream += Company;

			stream += (byte)Speed;
		}

		public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			Company = stream;
			Speed = (Session.PlaySpeed)(byte)stream;
		}
	}

}
