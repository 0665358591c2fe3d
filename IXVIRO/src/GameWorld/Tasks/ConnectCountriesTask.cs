/*
 * Checks whether two countries are connected and pays a level-4 grant at the next monthly turn.
 * Update sets progress to 1 the first time Country.ConnectedTo reports a link, and leaves it
 * there. NextMonth then either pays and finishes, or finishes without paying. Camera selection and
 * the tooltip arrow use each country's first city to represent it. Saving writes both country ids,
 * the progress and the finished flag.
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
/// Connect countries
/// Progress: connected and not connected
/// Rewards:
///    Connected + grant
/// </summary>
public class ConnectCountriesTask : ITask
{
    Company player;
    Country from;
    Country to;
    string name;

    bool finished;
    float prorgess = 0;

    public float Progress => prorgess;
    public string Header => name;
    /// <summary>
    /// Progress is only ever 0 or 1, so this reads 0 of 1 or 1 of 1.
    /// </summary>
    public string State => StrConversions.OutOf((int)Progress, 1);
    public bool Bonus => false;

    /// <summary>
    /// Create task from scratch
    /// </summary>
    public ConnectCountriesTask(Country from, Country to, Session session)
    {
        this.from = from;
        this.to = to;
        player = session.GetPlayer();
        GetName(session.Scene);
    }

    /// <summary>
    /// Read task
    /// </summary>
    public ConnectCountriesTask(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        player = scene.Session.GetPlayer();
        SetData(header, stream, scene);
        GetName(scene);
    }

    public void LanguageChange(Session session)
    {
        GetName(session.Scene);
    }
    private void GetName(GameScene scene)
    {
        name = "<!cicon_city> " + Localization.GetTasks("connect_cities").Replace("{x}", from.GetNameWithFlag());
        name = name.Replace("{y}", to.GetNameWithFlag());
    }

    public void Select(Session session)
    {
        // Alternates the camera between the first cities of the two countries.
        if (from.GetFirstCity() == session.Scene.tracking)
        {
            to.GetFirstCity().Select(session.Scene);
            session.Scene.tracking = to.GetFirstCity();
            return;
        }
        from.GetFirstCity().Select(session.Scene);
        session.Scene.tracking = from.GetFirstCity();
    }
    public void Update(Session session)
    {
        // Once progress is 1 the check is skipped, so a link that later breaks still counts.
        if (prorgess == 0)
            prorgess = from.ConnectedTo(to) ? 1 : 0;
    }
    public void NextMonth(Session session)
    {
        // If the countries are unconnected at the monthly turn, the task ends without a grant.
        finished |= prorgess >= 1;
        if (finished)
        {
            long _grant = GameTasks.GetLastGrantPerLevel(4, session.Scene);
            session.Commands.Add(new CommandGrant(player.ID, _grant));
            return;
        }
        finished = true;
    }
    public bool Finished(Session session) { return finished; }

    public void AddInfo(TooltipPreset tooltip, GameScene scene)
    {
        string _info = Localization.GetTasks("route_new_country_info");
        _info = _info.Replace("{x}", from.GetNameWithFlag());
        _info = _info.Replace("{y}", to.GetNameWithFlag());
        tooltip.AddDescription(_info);
        tooltip.AddSeparator();
        tooltip.AddBoldLabel(Localization.GetTasks("reward"));
        long _grant = GameTasks.GetGrantPerLevel(4, scene);
        tooltip.AddStatsLine(Localization.GetTasks("grant"), () => StrConversions.GetBalanceWithPlus(_grant, scene.currency))
            .Color = LabelPresets.Color_positive;
        // arrow
        PathArrow _route = new(from.GetFirstCity(), to.GetFirstCity(), new(-1), scene);
        // The arrow runs between the two first cities; it updates while the tooltip has a UI and
        // is destroyed on close.
        _route.strength = 2;
        tooltip.Main_control.OnUpdate += () => { if (tooltip.Main_control.Ui != null) _route.Update(tooltip.Main_control.Ui.Frame_time, scene); };
        tooltip.Main_control.OnClose += () => { _route.Destroy(scene); };
    }

    // save & load
    public void GetData(SavingHeader header, SavingStream stream)
    {
        stream += (byte)ETaskArgs.CONNECT_COUNTRIES;
        // SetData reads the country ids back as single bytes.
        stream += from.Id;
        stream += to.Id;
        stream += prorgess;
        stream += finished;
    }
    private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        from = scene.Countries[(byte)stream];
        to = scene.Countries[(byte)stream];
        prorgess = stream;
        finished = stream;
    }
}
