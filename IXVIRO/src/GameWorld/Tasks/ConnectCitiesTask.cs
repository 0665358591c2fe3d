/*
 * Tracks whether the player has linked two given cities and pays a grant for it, doubled once the
 * route between them is fully served. The constructors look up the demand record between the pair
 * from either side. Update turns that record into a progress value: 0 means unconnected, and 1 to
 * 2 means connected plus the served fraction. NextMonth settles the reward once and ends the task.
 * GetData and SetData write and read the city ids, progress and finished flag in the same order,
 * so the two must change together.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using System;
using System.Linq;

namespace IXVIRO.GameWorld.Tasks;

/// <summary>
/// Connect cities task is about connecting 2 cities without need for hub.
/// Progress: progrss of connections or not
/// Rewards:
///     Connected      + grant
///     Connected very + grant*2
/// </summary>
public class ConnectCitiesTask : ITask
{
    Company player;
    CityUser from;
    CityUser to;
    /// <summary>
    /// Demand record linking the two cities, searched from the first city's side and then from the
    /// second's; null when neither lists the other.
    /// </summary>
    CityDestination? track;
    string name;

    bool finished;
    float prorgess = 0;

    public CityUser From => from;
    public CityUser To => to;
    public float Progress => prorgess;
    public string Header => name;
    /// <summary>
    /// Below 1 this shows 0 of 1; once connected it shows only the served part, so Progress 1.4
    /// shows the percent of 0.4.
    /// </summary>
    public string State => Progress < 1f ? StrConversions.OutOf(0, 1) : StrConversions.Percent(Progress - 1f);
    public bool Bonus => Progress >= 1f;

    /// <summary>
    /// Create task from scratch
    /// </summary>
    public ConnectCitiesTask(CityUser from, CityUser to, Session session)
    {
        this.from = from;
        this.to = to;
        track = from.Destinations.Items.Get(a => a.Destination.User == to) ?? to.Destinations.Items.Get(a => a.Destination.User == from);
        player = session.GetPlayer();
        GetName(session.Scene);
    }

    /// <summary>
    /// Read task
    /// </summary>
    public ConnectCitiesTask(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        player = scene.Session.GetPlayer();
        // SetData must run before GetName and the record lookup, because it is what fills from and
        // to.
        SetData(header, stream, scene);
        GetName(scene);
        track = from.Destinations.Items.Get(a => a.Destination.User == to) ?? to.Destinations.Items.Get(a => a.Destination.User == from);
    }

    public void LanguageChange(Session session)
    {
        GetName(session.Scene);
    }
    private void GetName(GameScene scene)
    {
        name = "<!cicon_city> " + Localization.GetTasks("connect_cities").Replace("{x}", from.GetNameWithIcon(scene));
        name = name.Replace("{y}", to.GetNameWithIcon(scene));
    }

    public void Select(Session session)
    {
        // Alternates the camera target: with the first city tracked it jumps to the second,
        // otherwise it goes to the first.
        if (from == session.Scene.tracking)
        {
            to.Select(session.Scene);
            session.Scene.tracking = to;
            return;
        }
        from.Select(session.Scene);
        session.Scene.tracking = from;
    }
    public void Update(Session session)
    {
        // With no demand record there is nothing to measure, so the task counts as connected and
        // finishes with the single grant.
        if (track == null) { finished = true; prorgess = 1; return; }
        // Before connecting, progress is 0 or 1: a direct connection or any served share of the
        // route makes it 1. After that it becomes 1 plus the served fraction and never returns to
        // 0. A value just under a whole step is capped at .99, so a share of 0.995 gives 1.995,
        // stored as 1.99. Only a full share reaches 2, the double-grant level.
        if (prorgess < 1)
            prorgess = from.Connections_hash.Contains(to.City) || track.Percent > 0 ? 1 : 0;
        else
            prorgess = 1 + (float)track.Percent;
        // save percent
        if (prorgess > 0.99f && prorgess < 1f)
            prorgess = 0.99f;
        else if (prorgess > 1.99f && prorgess < 2f)
            prorgess = 1.99f;
    }
    public void NextMonth(Session session)
    {
        // The value from the last Update decides the payout: 1.99 earns one grant and 2 earns two.
        // If the cities are still unconnected at this monthly turn, the task is marked finished
        // and ends without a grant.
        finished |= prorgess >= 1;
        if (finished)
        {
            long _grant = GameTasks.GetLastGrantPerLevel(1, session.Scene);
            if (prorgess >= 2)
                session.Commands.Add(new CommandGrant(player.ID, _grant * 2));
            else
                session.Commands.Add(new CommandGrant(player.ID, _grant));
            return;
        }
        finished = true;
    }
    public bool Finished(Session session) { return finished; }

    public void AddInfo(TooltipPreset tooltip, GameScene scene)
    {
        // Bonus text appears only once the cities are connected.
        if (prorgess >= 1)
        {
            tooltip.AddBoldLabel(Localization.GetTasks("bonus"), null, true, LabelPresets.Color_positive);
            tooltip.AddDescription(Localization.GetTasks("connect_cities_bonus"));
            tooltip.AddSeparator();
        }
        string _info = Localization.GetTasks("connect_cities_info");
        _info = _info.Replace("{x}", from.GetNameWithIcon(scene));
        _info = _info.Replace("{y}", to.GetNameWithIcon(scene));
        tooltip.AddDescription(_info);
        tooltip.AddSeparator();
        tooltip.AddBoldLabel(Localization.GetTasks("reward"));
        // The tooltip shows GetGrantPerLevel, while the payout in NextMonth uses
        // GetLastGrantPerLevel.
        long _grant = GameTasks.GetGrantPerLevel(1, scene);
        tooltip.AddStatsLine(Localization.GetTasks("grant"), () => StrConversions.GetBalanceWithPlus(_grant, scene.currency))
            .Color = LabelPresets.Color_positive;
        if (prorgess >= 1)
            tooltip.AddStatsLine(Localization.GetTasks("bonus"), () => StrConversions.GetBalanceWithPlus(_grant, scene.currency), true)
            .Color = LabelPresets.Color_positive;
        // arrow
        PathArrow _route = new(from, to, new(-1), scene);
        _route.strength = 2;
        // The arrow is animated on each tooltip update while a UI is attached, and is removed from
        // the scene when the tooltip closes.
        tooltip.Main_control.OnUpdate += () => { if (tooltip.Main_control.Ui != null) _route.Update(tooltip.Main_control.Ui.Frame_time, scene); };
        tooltip.Main_control.OnClose += () => { _route.Destroy(scene); };
    }

    // save & load
    public void GetData(SavingHeader header, SavingStream stream)
    {
        // The leading byte tags the task type; SetData does not read it and starts at the first
        // city id.
        stream += (byte)ETaskArgs.CONNECT_CITIES;
        stream += from.City.City_id;
        stream += to.City.City_id;
        stream += prorgess;
        stream += finished;
    }
    private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        // City ids are read back as ushort, in the order they were written, and resolved to their
        // users.
        from = scene.Cities[(ushort)stream].User;
        to = scene.Cities[(ushort)stream].User;
        prorgess = stream;
        finished = stream;
    }
}
