/*
 * Asks the player to reach 4 vehicles and finishes, with no reward, once they do. Progress is the
 * vehicle count over 4. The tooltip reuses FirstRouteTask.GetBestDestination from the first hub's
 * city to suggest the next route.
 */
using IXVIRO.Data;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using System.Linq;

namespace IXVIRO.GameWorld.Tasks;

/// <summary>
/// Foothold task is about creating 4 new routes.
/// Progress: vehicles / 4
/// Rewards: nothing
/// </summary>
public class FootholdTask : ITask
{
    Company player;

    /// <summary>
    /// 2 vehicles give 0.5; the value is not capped, so more than 4 vehicles give over 1.
    /// </summary>
    public float Progress => player.Vehicles / 4f;
    public string Header => "<!cicon_new_route:38> " + Localization.GetTasks("foothold"); // Create 4 new routes!
    public string State => StrConversions.OutOf(player.Vehicles, 4);
    public bool Bonus => false;

    /// <summary>
    /// Create task from scratch
    /// </summary>
    public FootholdTask(Session session)
    {
        player = session.GetPlayer();
    }

    /// <summary>
    /// Read task
    /// </summary>
    public FootholdTask(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        SetData(header, stream, scene);
    }

    public void LanguageChange(Session session)
    {
    }

    public void Select(Session session)
    {
        // Without a hub, the tracked target is left unchanged; this sets tracking without calling
        // Select on the city.
        if (player.Hubs > 0)
            session.Scene.tracking = session.Scene.Cities[player.GetHub(0).City].User;
    }
    public void Update(Session session)
    { }

    public void NextMonth(Session session)
    { }

    public bool Finished(Session session)
    {
        return player.Vehicles >= 4;
    }

    public void AddInfo(TooltipPreset tooltip, GameScene scene)
    {
        tooltip.AddDescription(Localization.GetTasks("foothold_info"));
        tooltip.AddSeparator();
        // Without a hub, only the description is shown.
        if (player.Hubs == 0) return;
        CityUser _from = scene.Cities[player.GetHub(0).City].User;
        CityUser _to = FirstRouteTask.GetBestDestination(_from, scene);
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

    // save & load
    public void GetData(SavingHeader header, SavingStream stream)
    {
        stream += (byte)ETaskArgs.FOOTHOLD;
    }
    private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        // The player is taken from the session during loading; nothing is read from the stream.
        player = scene.Session.GetPlayer();
    }
}
