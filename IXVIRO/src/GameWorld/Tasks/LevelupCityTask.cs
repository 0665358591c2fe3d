/*
 * Asks one city to rise one level above the level it had when the task was created, and shows the
 * city's fulfilment as progress until then. Update and NextMonth both latch finished once the city
 * reaches the target level. At the next month a grant is issued if the target was reached, and the
 * task closes either way. The target level is saved, so a loaded task keeps its original goal.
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
	public class LevelupCityTask : ITask
	{
		Company player;
		public CityUser city;
		string name;
		int level;
		bool finished;

		public CityUser City => city;
		public int Level => level;
		/// <summary>
		/// Below the target, progress is the city's fulfilment; at or above it, progress shows
		/// full.
		/// </summary>
		public float Progress => city.Level < level ? city.GetFullfilment() : 1f;
		public string Header => name;
		public string State => StrConversions.Percent(Progress);
		public bool Bonus => false;

		public LevelupCityTask(CityUser city, Session session)
		{
			player = session.GetPlayer();
			this.city = city;
			// The target is one above the current level, e.g. a level-4 city must reach 5.
			level = city.Level + 1;
			GetName(session.Scene);
		}

		public LevelupCityTask(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			SetData(header, stream, scene);
			GetName(scene);
		}

		public void LanguageChange(Session session) => GetName(session.Scene);

		void GetName(GameScene scene)
		{
			name = "<!cicon_city> " + Localization.GetTasks("levelup_city").Replace("{city}", city.GetNameWithIcon(scene));
		}
		public void Select(Session session)
		{
			city.Select(session.Scene);
			session.Scene.tracking = city;
		}
		public void Update(Session session)
		{
			GetName(session.Scene);
			// The |= keeps the flag set even if the city's level later drops.
			finished |= city.Level >= level;
		}
		public void NextMonth(Session session)
		{
			finished |= city.Level >= level;
			if (finished)
			{
				// The grant scale is level / 5 in integer division, floored at 1: level 2 gives 1,
				// and level 12 gives 2.
				long grant = GameTasks.GetLastGrantPerLevel(Math.Max(1, level / 5), session.Scene);
				session.Commands.Add(new CommandGrant(player.ID, grant));
			}
			else
			{
				// Closes the task without a reward when the level was not reached by this month.
				finished = true;
			}
		}
		public bool Finished(Session session) => finished;
		public void AddInfo(TooltipPreset tooltip, GameScene scene)
		{
			tooltip.AddDescription(Localization.GetTasks("levelup_city_info").Replace("{city}", city.GetNameWithIcon(scene)));
			tooltip.AddSeparator();
			tooltip.AddStatsLine(Localization.GetCompany("demand_fullfiled"), () => State);
			// Shows last month's fulfilment beside the live figure.
			tooltip.AddStatsLine("<!cl:month:" + Localization.GetVehicle("last_month") + ">", () => StrConversions.Percent(city.GetFullfilmentLastMonth()), true, 1);

			tooltip.AddSeparator();
			tooltip.AddBoldLabel(Localization.GetTasks("reward"));
			long _grant = GameTasks.GetGrantPerLevel(Math.Max(1, level / 5), scene);
			((IControl)tooltip.AddStatsLine(Localization.GetTasks("grant"), () => StrConversions.GetBalanceWithPlus(_grant, scene.currency))).Color = LabelPresets.Color_positive;

			PathArrow _route = new PathArrow(city, scene);
			_route.strength = 2f;
			tooltip.Main_control.OnUpdate += () => _route.Update(scene.UI.Frame_time, scene, 1f);
			tooltip.Main_control.OnClose += () => { _route.Destroy(scene); };
		}
		public void GetData(SavingHeader header, SavingStream stream)
		{
			// Type tag 3, then city id, level and finished in the order SetData reads them.
			// SetData also sets the player.
			stream += (byte)3;
			stream += city.City.City_id;
			stream += level;
			stream += finished;
		}
		void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			player = scene.Session.GetPlayer();

			city = scene.Cities[(ushort)stream].User;
			level = (int)stream;
			finished = (bool)stream;
		}
	}
}
