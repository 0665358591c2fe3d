/*
 * Tracks how much of one city's demand toward a second city is fulfilled, using the percentage
 * stored in the first city's matching destination entry. Update refreshes this progress on each
 * call. The task ends at the next month and pays no grant. Only the two city ids and the finished
 * flag are saved. After loading, the destination entry is looked up again, so SetData must run
 * before that lookup.
 */
using IXVIRO.Data;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.Utility;
using System;

namespace IXVIRO.GameWorld.Tasks
{
	public class IndirectTask : ITask
	{
		CityUser city, to;
		CityDestination track;
		Company player;
		string name;
		float progress;
		bool finished;

		public float Progress => progress;
		public string Header => name;
		public string State => StrConversions.Percent(Progress);
		public bool Bonus => false;

		public IndirectTask(CityUser city, CityUser to, Session session)
		{
			this.city = city;
			this.to = to;
			// Finds the destination entry of `city` whose target user is `to`. Update reads its
			// Percent on every call.
			track = city.Destinations.Items.Get(a => a.Destination.User == to);
			player = session.GetPlayer();
			GetName(session.Scene);
		}

		public IndirectTask(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			player = scene.Session.GetPlayer();
			SetData(header, stream, scene);
			GetName(scene);
			// This lookup comes after SetData because `city` and `to` are only filled in there.
			track = city.Destinations.Items.Get(a => a.Destination.User == to);
		}

		public void LanguageChange(Session session) => GetName(session.Scene);

		void GetName(GameScene scene)
		{
			name = "<!cicon_city> " + Localization.GetTasks("indirect").Replace("{city}", city.GetNameWithIcon(scene));
		}
		public void Select(Session session)
		{
			// Selecting again while the source city is tracked moves the camera to the
			// destination; otherwise it goes back to the source.
			if (session.Scene.tracking == city)
			{
				to.Select(session.Scene);
				session.Scene.tracking = to;
			}
			else
			{
				city.Select(session.Scene);
				session.Scene.tracking = city;
			}
		}
		public void Update(Session session)
		{
			GetName(session.Scene);
			// Percent is cast to float and shown as the State percentage, e.g. 0.45 gives the 45%
			// text.
			progress = (float)track.Percent;
		}
		/// <summary>
		/// The task lasts a single month whatever its progress, and no grant is issued.
		/// </summary>
		public void NextMonth(Session session) => finished = true;
		public bool Finished(Session session) => finished;
		public void AddInfo(TooltipPreset tooltip, GameScene scene)
		{
			tooltip.AddDescription(Localization.GetTasks("indirect_info"));
			tooltip.AddSeparator();
			tooltip.AddBoldLabel(city.GetNameWithIcon(scene) + " <!cicon_right> " + to.GetNameWithIcon(scene));
			tooltip.AddSpace();
			tooltip.AddStatsLine(Localization.GetCity("fulfillment"), () => StrConversions.Percent(Progress));

			// Draws a route arrow between the two cities while the tooltip is open. The update
			// handler skips frames when the control has no UI, and closing the tooltip destroys
			// the arrow.
			PathArrow _route = new PathArrow(city, to, new NewRouteSettings(-1), scene);
			_route.strength = 2f;
			tooltip.Main_control.OnUpdate += () => { if (tooltip.Main_control.Ui != null) { _route.Update(tooltip.Main_control.Ui.Frame_time, scene, 1f); } };
			tooltip.Main_control.OnClose += () => { _route.Destroy(scene); };
		}
		public void GetData(SavingHeader header, SavingStream stream)
		{
			// Type tag 7 comes first, then city id, target id and finished, in the order SetData
			// reads them.
			stream += (byte)7;
			stream += city.City.City_id;
			stream += to.City.City_id;
			stream += finished;
		}
		void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			city = scene.Cities[(ushort)stream].User;
			to = scene.Cities[(ushort)stream].User;
			finished = (bool)stream;
		}
	}
}
