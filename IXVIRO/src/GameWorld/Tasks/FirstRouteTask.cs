/*
 * Asks for a first vehicle and finishes, with no reward, once the player has one. Selection and
 * the tooltip both start from the city of the player's first hub. GetBestDestination picks the
 * city with the most mutual demand with it that is not already connected, and the tooltip draws an
 * arrow there. GetBestDestination is public and static, and FootholdTask uses it too.
 */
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
/// First route task is about creating your first route.
/// Progress: vehicles / 1
/// Rewards: nothing
/// </summary>
public class FirstRouteTask : ITask
{
    Company player;

    public float Progress => player.Vehicles <= 0 ? 0 : 1;
    public string Header => "<!cicon_new_route:38> " + Localization.GetTasks("first_route"); // Create your first route!
    public string State => StrConversions.OutOf(player.Vehicles, 1);
    public bool Bonus => false;

    /// <summary>
    /// Create task from scratch
    /// </summary>
    public FirstRouteTask(Session session)
    {
        player = session.GetPlayer();
    }

    /// <summary>
    /// Read task
    /// </summary>
    public FirstRouteTask(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        SetData(header, stream, scene);
    }

    public void LanguageChange(Session session)
    {
    }
    public void Select(Session session)
    {
        // The camera goes to the city of the player's first hub.
        CityUser _city = session.Scene.Cities[player.GetHub(0).City].User;
        _city.Select(session.Scene);
        session.Scene.tracking = _city;
    }
    public void Update(Session session)
    { }

    public void NextMonth(Session session)
    { }

    public bool Finished(Session session)
    {
        return player.Vehicles > 0;
    }

    public void AddInfo(TooltipPreset tooltip, GameScene scene)
    {
        tooltip.AddDescription(Localization.GetInfo("create_a_route"));
        tooltip.AddSeparator();
        CityUser _from = scene.Cities[player.GetHub(0).City].User;
        CityUser _to = GetBestDestination(_from, scene);
        // There is no candidate only when the hub city has no destinations and no cities of
        // interest.
        if (_to == null)
            return;
        string _info = Localization.GetTasks("management_connect");
        _info = _info.Replace("{x}", _from.GetNameWithIcon(scene));
        _info = _info.Replace("{y}", _to.GetNameWithIcon(scene));
        tooltip.AddDescription(_info);
        // arrow
        PathArrow _route = new(_from, _to, new(-1), scene);
        _route.strength = 2;
        tooltip.Main_control.OnUpdate += () => { if (tooltip.Main_control.Ui != null) _route.Update(tooltip.Main_control.Ui.Frame_time, scene); };
        tooltip.Main_control.OnClose += () => { _route.Destroy(scene); };
    }

    /// <summary>
    /// Scores each candidate by its demand levels in both directions and returns the highest
    /// scorer.
    /// </summary>
    public static CityUser GetBestDestination(CityUser from, GameScene scene)
    {
        CityUser _to = null;
        int _to_level = 0;
        for (int i = 0; i < from.Destinations.Items.Count; i++)
        {
            CityDestination _dest = from.Destinations.Items[i];
            CityUser _dest_city = _dest.Destination.User;
            // The score starts with the demand level from the origin and adds the candidate's
            // demand level back toward the origin.
            int _level = _dest.Level;
            for (int j = 0; j < _dest_city.Destinations.Items.Count; j++)
            {
                if (_dest_city.Destinations.Items[j].Destination.User == from)
                {
                    _level += _dest_city.Destinations.Items[j].Level;
                    break;
                }
            }
            // Cities already connected to the origin score 0, so they win only if nothing scores
            // higher.
            if (_dest_city.Connections_hash.Contains(from.City))
                _level = 0;
            // Using >= lets a later candidate win ties, and the null check means the first
            // candidate is always taken: A scoring 3+2=5 and then B scoring 4+1=5 gives B.
            if (_level >= _to_level || _to == null)
            {
                _to = _dest_city;
                _to_level = _level;
            }
        }
        // Cities of interest contribute only their own demand toward the origin.
        for (int i = 0; i < from.Cities_interest.Count; i++)
        {
            CityUser _dest_city = from.Cities_interest[i];
            int _level = 0;
            for (int j = 0; j < _dest_city.Destinations.Items.Count; j++)
            {
                if (_dest_city.Destinations.Items[j].Destination.User == from)
                {
                    _level += _dest_city.Destinations.Items[j].Level;
                    break;
                }
            }
            if (_dest_city.Connections_hash.Contains(from.City))
                _level = 0;
            if (_level >= _to_level || _to == null)
            {
                _to = _dest_city;
                _to_level = _level;
            }
        }
        return _to;
    }

    // save & load
    public void GetData(SavingHeader header, SavingStream stream)
    {
        // Only the type tag is saved.
        stream += (byte)ETaskArgs.FIRST_ROUTE;
    }
    private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        player = scene.Session.GetPlayer();
    }
}
