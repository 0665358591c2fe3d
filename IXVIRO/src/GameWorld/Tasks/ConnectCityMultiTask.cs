/*
 * Tracks how many cities a given city is connected to, and pays a grant if that count has reached
 * the target amount by the monthly turn. Update stores the ratio of connections to the amount,
 * capped at 1. NextMonth pays at most once and finishes the task whatever the ratio. While the
 * task is incomplete, the tooltip lists cities that have demand toward or from this city but no
 * served direct link. Save and load handle the city id, amount, progress and finished flag in one
 * order.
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
/// Connect city with many other cities
/// Progress: cities connected / amount
/// Rewards:
///     Connected      + grant
/// </summary>
public class ConnectCityMultiTask : ITask
{
    Company player;
    CityUser city;
    int amount;
    string name;

    bool finished;
    float prorgess = 0;

    public float Progress => prorgess;
    public string Header => name;
    /// <summary>
    /// The shown count is capped at the target, so 7 connections against an amount of 5 reads as 5
    /// of 5.
    /// </summary>
    public string State => StrConversions.OutOf(Math.Min(city.CalculateConnections(), amount), amount);
    public bool Bonus => false;

    /// <summary>
    /// Create task from scratch
    /// </summary>
    public ConnectCityMultiTask(CityUser city, int amount, Session session)
    {
        this.city = city;
        this.amount = amount;
        player = session.GetPlayer();
        GetName(session.Scene);
    }

    /// <summary>
    /// Read task
    /// </summary>
    public ConnectCityMultiTask(SavingHeader header, ReadingStream stream, GameScene scene)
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
        name = "<!cicon_city> " + Localization.GetTasks("connect_multi").Replace("{city}", city.GetNameWithIcon(scene));
    }

    public void Select(Session session)
    {
        city.Select(session.Scene);
        session.Scene.tracking = city;
    }
    public void Update(Session session)
    {
        // Example: 3 connections with an amount of 5 gives 0.6, and 6 connections gives 1.
        prorgess = Math.Min((float)city.CalculateConnections() / amount, 1f);
    }
    public void NextMonth(Session session)
    {
        // If progress is below 1 at the monthly turn, the task ends without paying.
        finished |= prorgess >= 1;
        if (finished)
        {
            long _grant = GameTasks.GetLastGrantPerLevel(1, session.Scene);
            session.Commands.Add(new CommandGrant(player.ID, _grant));
            return;
        }
        finished = true;
    }
    public bool Finished(Session session) { return finished; }

    public void AddInfo(TooltipPreset tooltip, GameScene scene)
    {
        string _info = Localization.GetTasks("connect_multi_info");
        _info = _info.Replace("{city}", city.GetNameWithIcon(scene));
        _info = _info.Replace("{x}", StrConversions.CleanNumber(amount));
        tooltip.AddDescription(_info);

        tooltip.AddSeparator();
        tooltip.AddBoldLabel(Localization.GetTasks("reward"));
        long _grant = GameTasks.GetGrantPerLevel(1, scene);
        tooltip.AddStatsLine(Localization.GetTasks("grant"), () => StrConversions.GetBalanceWithPlus(_grant, scene.currency))
            .Color = LabelPresets.Color_positive;
        // arrow
        PathArrow _route = new(city, scene);
        _route.strength = 2;
        tooltip.Main_control.OnUpdate += () => { if (tooltip.Main_control.Ui != null) _route.Update(tooltip.Main_control.Ui.Frame_time, scene); };
        tooltip.Main_control.OnClose += () => { _route.Destroy(scene); };

        // Once the task is complete, the list of unconnected cities is skipped.
        if (prorgess >= 1) return;
        // direct routes
        PriraVio.Utility.GrowArray<CityUser> _cities = new(8);
        // Collects destinations of this city that have no served share and no direct connection.
        for (int i = 0; i < city.Destinations.Items.Count; i++)
        {
            if (city.Destinations.Items[i].Percent <= 0 && !city.Connections_hash.Contains(city.Destinations.Items[i].Destination))
                _cities.Add(city.Destinations.Items[i].Destination.User);
        }
        // Collects cities that list this city as a destination yet have made no progress toward it
        // and have no connection to it.
        for (int i = 0; i < city.Cities_interest.Count; i++)
        {
            if (city.Cities_interest[i].Destinations.GetProgress(city) <= 0 && !city.Cities_interest[i].Connections_hash.Contains(city.City))
                _cities.Add(city.Cities_interest[i]);
        }
        // The section is left out when every candidate is already linked.
        if (_cities.Count == 0) return;
        tooltip.AddSeparator();
        tooltip.AddBoldLabel(Localization.GetCity("direct_not_exists"));
        for (int i = 0; i < _cities.Count; i++)
        {
            // The last argument alternates row shading.
            tooltip.AddStatsLine("<!cicon_right>" + _cities[i].GetNameWithIcon(scene), "", i % 2 == 1);
        }
    }

    // save & load
    public void GetData(SavingHeader header, SavingStream stream)
    {
        stream += (byte)ETaskArgs.CONNECT_CITY_MULTI;
        // The amount is written as an int; SetData reads the fields back in this same order, after
        // the tag byte.
        stream += city.City.City_id;
        stream += amount;
        stream += prorgess;
        stream += finished;
    }
    private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        city = scene.Cities[(ushort)stream].User;
        amount = stream;
        prorgess = stream;
        finished = stream;
    }
}
