/*
 * Completes once the player runs any line that has vehicles and passes through more than two
 * cities. Progress is either 0 or 1, and it never falls back after reaching 1. The task ends at
 * the next month and issues no grant.
 */
using IXVIRO.Data;
using IXVIRO.UI;
using JALVOTRO.Utility;

namespace IXVIRO.GameWorld.Tasks
{
	public class MultiStopTask : ITask
	{
		Company player;
		bool finished;
		float prorgess;

		public float Progress => prorgess;
		public string Header => Localization.GetTasks("route_multi_stop");
		public string State => StrConversions.Percent(Progress);
		public bool Bonus => false;

		public MultiStopTask(Session session)
		{
			player = session.GetPlayer();
		}

		public MultiStopTask(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			player = scene.Session.GetPlayer();
			SetData(header, stream, scene);
		}

		public void LanguageChange(Session session) { }
		public void Select(Session session) { }
		public void Update(Session session)
		{
			// Once the goal is reached, the check is skipped so progress stays at 1.
			if (prorgess >= 1f)
				return;
			prorgess = HasMultStop(session) ? 1 : 0;
		}

		public static bool HasMultStop(Session session)
		{
			var player = session.GetPlayer();
			for (int i = 0; i < player.Line_manager.Lines.Count; i++)
			{
				// Lines without vehicles do not count, however many stops they have.
				if (player.Line_manager.Lines[i].Vehicles <= 0)
					continue;
				else if (player.Line_manager.Lines[i].Instructions.Cities.Length > 2)
					return true;
			}

			return false;
		}

		public void NextMonth(Session session)
		{
			finished = true;
		}
		public bool Finished(Session session) => finished;
		public void AddInfo(TooltipPreset tooltip, GameScene scene)
		{
			tooltip.AddDescription(Localization.GetTasks("route_multi_stop_info"));
		}
		public void GetData(SavingHeader header, SavingStream stream)
		{
			// Type tag 14, then progress and finished in the order SetData reads them.
			stream += (byte)14;
			stream += prorgess;
			stream += finished;
		}
		void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			prorgess = (float)stream;
			finished = (bool)stream;
		}
	}
}
