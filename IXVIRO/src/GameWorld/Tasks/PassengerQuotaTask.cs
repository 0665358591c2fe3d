/*
 * Asks a city to reach a passenger quota that is fixed when the task is created. Update stores the
 * current quota as a fraction of that target, capped at 1. State turns the fraction back into a
 * count out of the target. At the next month a grant is paid if the fraction reached 1, and the
 * task closes either way.
 */
using IXVIRO.Data;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using System;

namespace IXVIRO.GameWorld.Tasks
{
	public class PassengerQuotaTask : ITask
	{
		Company player;
		CityUser city;
		int amount;
		string name;
		bool finished;
		float prorgess;

		public float Progress => prorgess;
		public string Header => name;
		/// <summary>
		/// For amount 200 and progress 0.4 this shows 80 out of 200; the count is truncated.
		/// </summary>
		public string State => StrConversions.OutOf((int)(amount * Progress), amount);
		public bool Bonus => false;

		public PassengerQuotaTask(CityUser city, Session session)
		{
			this.city = city;
			// The target is fixed here and saved, so later changes in the city's requirement do
			// not move it.
			amount = city.CaluclateRequiredPassengersQuota();
			player = session.GetPlayer();
			GetName(session.Scene);
		}

		public PassengerQuotaTask(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			player = scene.Session.GetPlayer();
			SetData(header, stream, scene);
			GetName(scene);
		}

		public void LanguageChange(Session session) => GetName(session.Scene);

		void GetName(GameScene scene)
		{
			name = "<!cicon_city> " + Localization.GetTasks("passengers_quota").Replace("{city}", city.GetNameWithIcon(scene));
		}
		public void Select(Session session)
		{
			city.Select(session.Scene);
			session.Scene.tracking = city;
		}
		public void Update(Session session)
		{
			// The division is done in float: 150 of 200 gives 0.75, and 250 is capped at 1.
			prorgess = Math.Min(city.CaluclatePassengersQuota(session) / (float)amount, 1);
		}
		public void NextMonth(Session session)
		{
			finished |= prorgess >= 1f;
			if (finished)
			{
				// Uses a fixed grant scale of 3, the same value shown in the tooltip.
				long grant = GameTasks.GetLastGrantPerLevel(3, session.Scene);
				session.Commands.Add(new CommandGrant(player.ID, grant));
			}
			else
			{
				finished = true;
			}
		}
		public bool Finished(Session session) => finished;
		public void AddInfo(TooltipPreset tooltip, GameScene scene)
		{
			string text = Localization.GetTasks("passengers_quota_info");
			text = text.Replace("{city}", city.GetNameWithIcon(scene));

			tooltip.AddDescription(text);
			tooltip.AddSeparator();
			tooltip.AddBoldLabel(Localization.GetTasks("reward"));
			long _grant = GameTasks.GetGrantPerLevel(3, scene);
			((IControl)tooltip.AddStatsLine(Localization.GetTasks("grant"), () => StrConversions.GetBalanceWithPlus(_grant, scene.currency))).Color = LabelPresets.Color_positive;

			PathArrow _route = new PathArrow(city, scene);
			_route.strength = 2f;
			tooltip.Main_control.OnUpdate += () => { if (tooltip.Main_control.Ui != null) { _route.Update(tooltip.Main_control.Ui.Frame_time, scene, 1f); } };
			tooltip.Main_control.OnClose += () => { _route.Destroy(scene); };
		}
		public void GetData(SavingHeader header, SavingStream stream)
		{
			// Type tag 15, then city id, amount, progress and finished, which must match SetData's
			// order.
			stream += (byte)15;
			stream += city.City.City_id;
			stream += amount;
			stream += prorgess;
			stream += finished;
		}
		void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			city = scene.Cities[(ushort)stream].User;
			amount = (int)stream;
			prorgess = (float)stream;
			finished = (bool)stream;
		}
	}
}
