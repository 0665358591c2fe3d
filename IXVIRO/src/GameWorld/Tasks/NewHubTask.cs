/*
 * Asks the player to own the first hub of a city, then offers a bonus for covering the city's
 * destinations. Progress runs from 0 to 1 for the hub stage and from 1 to 2 for the share of
 * destinations that are connected or partly served. Values just below 2 are held at 1.99 so that
 * rounding cannot show the bonus as done early. At the next month the task ends, paying a grant
 * only if progress has reached 2.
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
	public class NewHubTask : ITask
	{
		Company player;
		CityUser city;
		string name;
		bool finished;
		float progress;

		public CityUser City => city;
		public float Progress => progress;
		public string Header => name;
		public string State
		{
			get
			{
				if (progress >= 1)
				{
					// After the hub stage, shows the counted destinations out of all destinations.
					// Before it, shows 1 of 1 once the player owns the first hub.
					return StrConversions.OutOf(GetBonusDestinations(), city.Destinations.Items.Count);
				}

				return StrConversions.OutOf(city.Hubs.Count > 0 && city.Hubs[0].Company == player.ID ? 1 : 0, 1);
			}
		}
		/// <summary>
		/// The bonus display starts once the hub stage is done.
		/// </summary>
		public bool Bonus => Progress >= 1f;

		public NewHubTask(CityUser city, Session session)
		{
			this.city = city;
			player = session.GetPlayer();
			GetName(session.Scene);
		}

		public NewHubTask(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			player = scene.Session.GetPlayer();
			SetData(header, stream, scene);
			GetName(scene);
		}

		public void LanguageChange(Session session) => GetName(session.Scene);

		void GetName(GameScene scene)
		{
			name = "<!cicon_storage> " + Localization.GetTasks("new_hub").Replace("{city}", city.GetNameWithIcon(scene));
		}
		public void Select(Session session)
		{
			city.Select(session.Scene);
			session.Scene.tracking = city;
		}
		public void Update(Session session)
		{
			GetName(session.Scene);

			if (progress < 1)
			{
				// Only the hub at index 0 is checked, and only ownership by the player's id
				// counts.
				progress = city.Hubs.Count > 0 && city.Hubs[0].Company == player.ID ? 1 : 0;
			}
			else
			{
				// For example, 3 of 4 counted destinations give 1.75.
				progress = 1f + (float)GetBonusDestinations() / city.Destinations.Items.Count;
			}

			// Clamps near-complete values, e.g. 1.995 becomes 1.99, so only an exact 2 completes
			// the bonus.
			if (progress > 0.99f && progress < 1f)
				progress = 0.99f;
			else if (progress > 1.99f && progress < 2f)
				progress = 1.99f;
		}

		private int GetBonusDestinations()
		{
			int i = 0;
			for (int j = 0; j < city.Destinations.Items.Count; j++)
			{
				// A destination counts if the city is already connected to it or its fulfilment
				// percent is above zero.
				if (city.Connections_hash.Contains(city.Destinations.Items[j].Destination) || city.Destinations.Items[j].Percent > 0)
				{
					i++;
				}
			}

			return i;
		}

		public void NextMonth(Session session)
		{
			// Refreshes progress first so the month-end decision uses current data.
			Update(session);
			finished |= progress >= 1f;
			// The grant needs the hub and full destination coverage; otherwise the task still
			// closes.
			if (finished && progress >= 2f)
			{
				long grant = GameTasks.GetLastGrantPerLevel(1, session.Scene);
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
			// The bonus text and reward are shown only after the hub stage.
			if (progress >= 1)
			{
				tooltip.AddBoldLabel(Localization.GetTasks("bonus"), null, true, LabelPresets.Color_positive);
				tooltip.AddDescription(Localization.GetTasks("new_hub_bonus").Replace("{city}", city.GetNameWithIcon(scene)));
				tooltip.AddSeparator();
			}
			tooltip.AddDescription(Localization.GetTasks("new_hub_info").Replace("{city}", city.GetNameWithIcon(scene)));
			tooltip.AddSpace();
			tooltip.AddDescription(Localization.GetInfo("buy_hub"));

			if (progress >= 1f)
			{
				tooltip.AddSeparator();
				tooltip.AddBoldLabel(Localization.GetTasks("reward"));
				long _grant = GameTasks.GetGrantPerLevel(1, scene);
				((IControl)tooltip.AddStatsLine(Localization.GetTasks("bonus"), () => StrConversions.GetBalanceWithPlus(_grant, scene.currency))).Color = LabelPresets.Color_positive;
			}

			PathArrow _route = new PathArrow(city, scene);
			_route.strength = 2f;
			tooltip.Main_control.OnUpdate += () => { _route.Update(scene.UI.Frame_time, scene, 1f); };
			tooltip.Main_control.OnClose += () => { _route.Destroy(scene); };
		}
		public void GetData(SavingHeader header, SavingStream stream)
		{
			// Type tag 5, then city id, progress and finished. Progress is saved, so a loaded task
			// keeps its stage.
			stream += (byte)5;
			stream += city.City.City_id;
			stream += progress;
			stream += finished;
		}
		void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			city = scene.Cities[(ushort)stream].User;
			progress = (float)stream;
			finished = (bool)stream;
		}
	}
}
