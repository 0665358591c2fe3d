/*
 * Asks every city of a country to reach a given level. A city already at that level counts as 1,
 * and any other city counts as its fulfilment fraction. Update recomputes this sum and keeps the
 * lowest whole value seen in min, so Progress measures growth from that floor rather than from
 * zero. At the next month the task ends. It pays a grant scaled by level and by the number of
 * cities that had to grow, but only if the sum reached the city count. Because min is saved, a
 * loaded task keeps its baseline.
 */
using IXVIRO.Data;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;

namespace IXVIRO.GameWorld.Tasks
{
	public class LevelCountryTask : ITask
	{
		Country country;
		Company player;
		int level;
		float progress;
		int min;
		bool min_set;
		bool finished;

		/// <summary>
		/// Rescales the sum from min up to the city count. With 5 cities, min 2 and progress 3.5,
		/// this gives 1.5 / 3 = 0.5. When min equals the count, the task reports full progress
		/// instead of dividing by zero.
		/// </summary>
		public float Progress => country.Cities.Length - min != 0 ? (progress - min) / (country.Cities.Length - min) : 1f;
		public string Header => "<!cicon_" + country.ISO3166_1 + ":28> " + Localization.GetTasks("level_nation");
		public string State => StrConversions.Percent(Progress);
		public bool Bonus => false;

		public LevelCountryTask(Country country, int level, Session session)
		{
			this.country = country;
			this.level = level;
			player = session.GetPlayer();
		}

		public LevelCountryTask(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			player = scene.Session.GetPlayer();
			SetData(header, stream, scene);
		}

		public void LanguageChange(Session session) { }
		public void Select(Session session)
		{
			// Collects the cities still below the target level, in country order.
			GrowArray<CityUser> cities = new GrowArray<CityUser>(8);
			for (int i = 0; i < country.Cities.Length; i++)
			{
				if (country.Cities[i].User.Level < level)
				{
					cities.Add(country.Cities[i].User);
				}
			}

			// There is nothing to select when every city has reached the level.
			if (cities.Count == 0)
				return;
			int index = 0;
			if (session.Scene.tracking != null)
			{
				for (int i = 0; i < cities.Count; i++)
				{
					if (cities[i] == session.Scene.tracking)
					{
						// Moves to the city after the tracked one, wrapping around with modulo. If
						// the tracked object is not in the list, index stays 0 and the first
						// lagging city is chosen.
						index = (i + 1) % cities.Count;
						break;
					}
				}
			}
			cities[index].Select(session.Scene);
			session.Scene.tracking = cities[index];
		}
		public void Update(Session session)
		{
			progress = 0;
			for (int i = 0; i < country.Cities.Length; i++)
			{
				// Cities at or above the level count fully. The others add their partial
				// fulfilment, so the sum reaches the city count once each city counts in full.
				if (country.Cities[i].User.Level >= level)
				{
					progress++;
				}
				else
				{
					progress += country.Cities[i].User.GetFullfilment();
				}
			}
			// min keeps the lowest whole count seen; the first update sets it.
			if (!min_set || (int)progress < min)
			{
				min = (int)progress;
				min_set = true;
			}
		}
		public void NextMonth(Session session)
		{
			// The grant needs the sum to have reached the city count; the task finishes this month
			// either way.
			if (progress >= country.Cities.Length)
			{
				// The reward basis is level times the cities not counted at the floor. For
				// example, level 3, 5 cities and min 2 give 3 × 3 = 9.
				long grant = GameTasks.GetLastGrantPerLevel(level * (country.Cities.Length - min), session.Scene);
				session.Commands.Add(new CommandGrant(session.Player, grant));
			}
			finished = true;
		}
		public bool Finished(Session session) => finished;
		public void AddInfo(TooltipPreset tooltip, GameScene scene)
		{
			string text = Localization.GetTasks("level_nation_info");
			text = text.Replace("{country}", "<!cicon_" + country.ISO3166_1 + ":28> " + country.Name.GetTranslation(Localization.Language));
			tooltip.AddDescription(text);

			GrowArray<CityUser> cities = new GrowArray<CityUser>(8);
			// The lagging cities and their arrows appear only while the task is open. Once it is
			// finished, the list stays empty and no arrows are created.
			if (!finished)
			{
				tooltip.AddSeparator();
				tooltip.AddBoldLabel(Localization.GetCity("needs_more_growth"));
				bool toggle = false;
				for (int i = 0; i < country.Cities.Length; i++)
				{
					if (country.Cities[i].User.Level < level)
					{
						tooltip.AddStatsLine(country.Cities[i].User.GetNameWithIcon(scene), "", toggle);
						cities.Add(country.Cities[i].User);
						toggle = !toggle;
					}
				}
			}

			tooltip.AddSeparator();
			tooltip.AddBoldLabel(Localization.GetTasks("reward"));
			// Uses the same level × (cities − min) basis as NextMonth, so the reward can be shown
			// before it is paid.
			long _grant = GameTasks.GetGrantPerLevel(level * (country.Cities.Length - min), scene);
			((IControl)tooltip.AddStatsLine(Localization.GetTasks("grant"), () => StrConversions.GetBalanceWithPlus(_grant, scene.currency))).Color = LabelPresets.Color_positive;

			PathArrow[] _paths = new PathArrow[cities.Count];
			for (int i = 0; i < _paths.Length; i++)
			{
				_paths[i] = new PathArrow(cities[i], scene);
				_paths[i].strength = 2f;
			}
			tooltip.Main_control.OnUpdate += () => { for (int i = 0; i < _paths.Length; i++) { _paths[i].Update(scene.UI.Frame_time, scene, 1f); } };
			tooltip.Main_control.OnClose += () => { for (int i = 0; i < _paths.Length; i++) { _paths[i].Destroy(scene); } };
		}
		public void GetData(SavingHeader header, SavingStream stream)
		{
			// Type tag 9, then country id, finished, min and level in SetData's order. SetData
			// marks min as already set, so the first Update after loading cannot replace it with a
			// higher value.
			stream += (byte)9;
			stream += country.Id;
			stream += finished;
			stream += min;
			stream += level;
		}
		void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			country = scene.Countries[(byte)stream];
			finished = (bool)stream;
			min = (int)stream;
			min_set = true;
			level = (int)stream;
		}
	}
}
