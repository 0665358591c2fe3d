/*
 * Asks the player to buy a first hub and finishes, with no reward, as soon as the player owns one.
 * Selecting the task moves the camera to a city picked by SelectRandomCity. That method scans a
 * run of cities from a seeded start and prefers the highest average demand value, or an important
 * city over a non-important one. Only the type tag is saved; on loading, the player is taken from
 * the scene's session.
 */
using IXVIRO.Data;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using System.Linq;

namespace IXVIRO.GameWorld.Tasks;

/// <summary>
/// First hub task is about buying your first hub.
/// Progress: hub / 1
/// Rewards: nothing
/// </summary>
public class FirstHubTask : ITask
{
    Company player;

    public float Progress => player.Hubs <= 0 ? 0 : 1;
    public string Header => "<!cicon_storage> " + Localization.GetTasks("first_hub"); // Buy your first storage!
    public string State => StrConversions.OutOf(player.Hubs, 1);
    public bool Bonus => false;

    /// <summary>
    /// Create task from scratch
    /// </summary>
    public FirstHubTask(Session session)
    {
        player = session.GetPlayer();
    }

    /// <summary>
    /// Read task
    /// </summary>
    public FirstHubTask(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        SetData(header, stream, scene);
    }

    public void LanguageChange(Session session)
    {
    }

    public void Select(Session session)
    {
        SelectRandomCity(session);
    }
    public static void SelectRandomCity(Session session)
    {
        CityUser _selected = null;
        float _best_demand = 0;
        // The start index comes from a seed built from the current time's hash, so the choice
        // varies between calls.
        int _last_city_seed = session.GetSeed(System.DateTime.Now.GetHashCode().ToString(), session.Scene.Cities.Count);
        // Checks 20 cities in a row, wrapping to the first city; in Discover mode it keeps going
        // until some city with a level above 0 is found.
        for (int i = 0; i < 20 || (_selected == null && session.Scene.Settings.Game_mode == GameMode.Discover); i++)
        {
            _last_city_seed++;
            if (_last_city_seed >= session.Scene.Cities.Count)
                _last_city_seed = 0;
            CityUser _city = session.Scene.Cities[_last_city_seed].User;
            if (_city.Level > 0)
            {
                float _demand = 0f;
                for (int j = 0; j < _city.Destinations.Items.Count; j++)
                {
                    _demand += _city.Destinations.Items[j].Level * _city.Destinations.Items[j].Demand_price;
                }
                // Averages level times demand price over the city's destinations: levels 2 and 4
                // at prices 10 and 5 give (20 + 20) / 2 = 20.
                _demand /= _city.Destinations.Items.Count;
                // An important city replaces a non-important pick even when its demand is lower.
                if (_selected == null || _demand > _best_demand || (_city.Important && !_selected.Important))
                {
                    _selected = _city;
                    _best_demand = _demand;
                }
            }
        }
        _selected.Select(session.Scene);
        session.Scene.tracking = _selected;
        // A camera zoom above 5 is brought down to 5.
        if (session.Scene.Camera.Zoom > 5)
            session.Scene.Camera.SetZoom(5);
    }
    public void Update(Session session)
    { }
    public void NextMonth(Session session)
    { }
    public bool Finished(Session session) { return player.Hubs > 0; }

    public void AddInfo(TooltipPreset tooltip, GameScene scene)
    {
        tooltip.AddDescription(Localization.GetTasks("first_hub_info"));
        tooltip.AddSeparator();
        tooltip.AddDescription(Localization.GetInfo("buy_hub"));
    }

    // save & load
    public void GetData(SavingHeader header, SavingStream stream)
    {
        stream += (byte)ETaskArgs.FIRST_HUB;
    }
    private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        // The player is resolved here, since the loading constructor only calls SetData.
        player = scene.Session.GetPlayer();
    }
}
