/*
 * Counts down a deadline by which one more country must have visible cities than when the task
 * began. Update subtracts the elapsed time on each call. When time runs out in a game that can be
 * lost, Update records the loss reason. The task finishes once the visible-country count reaches
 * goal, or when Finish sets goal to zero.
 */
using IXVIRO.Data;
using IXVIRO.UI;
using JALVOTRO.Utility;
using System;

namespace IXVIRO.GameWorld.Tasks
{
	public class UnlockCountryTask : ITask
	{
		string name;
		byte goal;
		int timer, timer_total;

		/// <summary>
		/// This is the share of time used: with 1000 total and 250 left, it is 0.75.
		/// </summary>
		public float Progress => 1f - (float)timer / timer_total;
		public string Header => name;
		public string State => StrConversions.GetTimeNoSeconds(timer);
		public bool Bonus => Progress >= 1f;

		public UnlockCountryTask(Session session)
		{
			// The goal is one more than the number of countries visible now.
			timer_total = timer = GetTimer(session);
			goal = (byte)(GetUnlockedCountries(session.Scene) + 1);
			GetName(session.Scene);
		}

		public UnlockCountryTask(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			SetData(header, stream, scene);
			GetName(scene);
		}

		public void LanguageChange(Session session) => GetName(session.Scene);
		public void Finish() => goal = 0;

		int GetTimer(Session session)
		{
			int cities = 0;
			for (int i = 0; i < session.Scene.Countries.Length; i++)
			{
				if (session.Scene.Countries[i].HasVisibleCities(session.Scene))
				{
					cities += session.Scene.Countries[i].Cities.Length;
				}
			}

			// Multiplies a per-city allowance by the cities in visible countries. It then
			// subtracts the months elapsed since the start times 86400, and the session's current
			// second.
			return MainData.Defaults.Discover_timer_country_per_city * cities - ((session.Year - Session.Starting_year) * 12 - Session.Starting_month + session.Month) * 60 * 60 * 24 - session.Second;
		}

		void GetName(GameScene scene)
		{
			name = "<!cicon_country> " + Localization.GetTasks("unlock_country");
		}
		public void Select(Session session)
		{
		}
		public void Update(Session session)
		{
			timer -= session.Delta;
			if (timer <= 0 && session.Scene.Settings.Can_lose)
			{
				session.Scene.lose_reason = GameScene.LoseReason.DiscoverCountry;
			}
		}

		public static byte GetUnlockedCountries(GameScene scene)
		{
			byte count = 0;
			for (int i = 0; i < scene.Countries.Length; i++)
			{
				if (scene.Countries[i].HasVisibleCities(scene))
				{
					count++;
				}
			}

			return count;
		}

		public void NextMonth(Session session)
		{
		}
		public bool Finished(Session session) => GetUnlockedCountries(session.Scene) >= goal;
		public void AddInfo(TooltipPreset tooltip, GameScene scene)
		{
			tooltip.AddDescription(Localization.GetTasks("unlock_country_info"));
		}
		public void GetData(SavingHeader header, SavingStream stream)
		{
			stream += (byte)11;
			stream += goal;
			stream += timer;
		}
		void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			goal = (byte)stream;
			timer = (int)stream;
			// The saved remaining time becomes the new total, so Progress restarts from 0 after
			// loading.
			timer_total = timer;
		}
	}
}
