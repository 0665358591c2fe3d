/*
 * Tracks how many cities of a country have a served link to another city of the same country. If
 * all do by the monthly turn, it pays a level-5 grant plus a subsidy change. Update recounts
 * connected cities through ConnectsToCountry, which caches each city it finds connected in
 * were_connected, so that city keeps counting even if its link later lapses. The progress bar is
 * measured from min, a baseline count, so cities already linked at the start do not fill the bar.
 * Select cycles through unlinked cities, and the tooltip lists them with arrows. Only the country
 * id, finished flag and min are saved; the cache is rebuilt after loading.
 */
using IXVIRO.Data;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using System.Linq;

namespace IXVIRO.GameWorld.Tasks;

/// <summary>
/// Connect country task is about connecting every city of a country to another city of the same country.
/// Progress: 1 bar per connected city
/// Rewards:
///     subsidies + grant
/// </summary>
public class ConnectCountryTask : ITask
{
    Country country;
    Company player;

    /// <summary>
    /// Number of cities currently counted as connected; it is recomputed on every Update and is not
    /// saved.
    /// </summary>
    int progress;
    /// <summary>
    /// Baseline count for the progress bar; 0 means it is not yet set.
    /// </summary>
    int min;

    bool finished;

    /// <summary>
    /// Cities already found connected; it is never cleared, so a city counted once stays counted
    /// for the life of this object.
    /// </summary>
    GrowArray<CityUser> were_connected;

    /// <summary>
    /// Example: with 10 cities, min 4 and progress 7, the bar is 3 / 6 = 0.5.
    /// </summary>
    public float Progress => (float)(progress - min) / (country.Cities.Length - min);
    public string Header => "<!cicon_" + country.ISO3166_1 + ":28> " + Localization.GetTasks("connect_country");
    public string State => StrConversions.OutOf((progress - min), (country.Cities.Length - min));
    public bool Bonus => false;

    /// <summary>
    /// Create task from scratch
    /// </summary>
    public ConnectCountryTask(Country country, Session session)
    {
        this.country = country;
        player = session.GetPlayer();
        were_connected = new(8);
    }

    /// <summary>
    /// Read task
    /// </summary>
    public ConnectCountryTask(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        player = scene.Session.GetPlayer();
        were_connected = new(8);
        SetData(header, stream, scene);
    }

    public void LanguageChange(Session session)
    { }

    public void Select(Session session)
    {
        // select next city that is not connected
        GrowArray<CityUser> cities = new(8);
        for (int i = 0; i < country.Cities.Length; i++)
        {
            if (!ConnectsToCountry(country.Cities[i].User))
                cities.Add(country.Cities[i].User);
        }
        // There is nothing to select when every city is linked.
        if (cities.Count == 0) return;
        // Selection starts at the first unlinked city. If the tracked city is in the list, it
        // moves to the next one and wraps, so with 3 unlinked cities and the third tracked, index
        // 0 is chosen.
        int _changed = 0;
        if (session.Scene.tracking != null)
        {
            for (int i = 0; i < cities.Count; i++)
            {
                if (session.Scene.tracking == cities[i])
                {
                    _changed = (i + 1) % cities.Count;
                    break;
                }
            }
        }
        cities[_changed].Select(session.Scene);
        session.Scene.tracking = cities[_changed];
    }
    public void Update(Session session)
    {
        progress = 0;
        for (int i = 0; i < country.Cities.Length; i++)
        {
            if (ConnectsToCountry(country.Cities[i].User)) progress++;
        }
        // While min is 0 it follows progress; once it is nonzero it only moves down.
        if (min == 0 || progress < min) min = progress;
    }
    private bool ConnectsToCountry(CityUser city)
    {
        // A city with no destination data counts as connected.
        if (were_connected.Contains(city) || city.Destinations == null) return true;
        bool _connected_internaly = false;
        for (int i = 0; i < city.Destinations.Items.Count; i++)
        {
            // A same-country destination connects the city if any share of it is served or there
            // is a direct connection.
            if (city.Destinations.Items[i].Destination.Country_id == city.City.Country_id)
            {
                if (city.Destinations.Items[i].Percent > 0 || city.Connections_hash.Contains(city.Destinations.Items[i].Destination))
                {
                    were_connected.AddSingle(city);
                    return true;
                }
                // Marks that the city has at least one same-country destination, which skips the
                // fallback check over cities of interest.
                _connected_internaly = true;
            }
        }
        // Only when the city has no same-country destination does the fallback apply: a
        // same-country city with progress toward this city then counts as a link.
        if (!_connected_internaly)
        for (int i = 0; i < city.Cities_interest.Count; i++)
        {
                if (city.Cities_interest[i].City.Country_id == city.City.Country_id &&
                    city.Cities_interest[i].Destinations.GetProgress(city) > 0f)
                {
                    were_connected.AddSingle(city);
                    return true;
                }
        }
        return false;
    }

    public void NextMonth(Session session)
    {
        // Both rewards require every city of the country to be connected; the task ends at this
        // turn either way.
        if (progress >= country.Cities.Length)
        {
            session.Commands.Add(new CommandSubsidies(session.Player, -MainData.Defaults.Subsidy_change * 2));
            long _grant = GameTasks.GetLastGrantPerLevel(5, session.Scene);
            session.Commands.Add(new CommandGrant(player.ID, _grant));
        }
        finished = true;
    }
    public bool Finished(Session session) { return finished; }

    public void AddInfo(TooltipPreset tooltip, GameScene scene)
    {
        string _info = Localization.GetTasks("connect_country_info");
        _info = _info.Replace("{country}", "<!cicon_" + country.ISO3166_1 + ":28> " + country.Name.GetTranslation(Localization.Language));
        tooltip.AddDescription(_info);
        GrowArray<CityUser> _missing = new(8);
        // The missing-city list and its arrows are built only while the task is running.
        if (!finished)
        {
            tooltip.AddSeparator();
            tooltip.AddBoldLabel(Localization.GetCity("missing_connections"));
            bool _style = false;
            for (int i = 0; i < country.Cities.Length; i++)
            {
                if (!ConnectsToCountry(country.Cities[i].User))
                {
                    tooltip.AddStatsLine(country.Cities[i].User.GetNameWithIcon(scene), "", _style);
                    _missing.Add(country.Cities[i].User);
                    _style = !_style;
                }
            }
        }
        tooltip.AddSeparator();
        tooltip.AddBoldLabel(Localization.GetTasks("reward"));
        tooltip.AddStatsLine("<!cl:subsidies:" + Localization.GetGeneral("investment_subsidies") + ">", () => StrConversions.PercentChange(-MainData.Defaults.Subsidy_change / 50f))
            .Color = LabelPresets.Color_positive;
        long _grant = GameTasks.GetGrantPerLevel(5, scene);
        tooltip.AddStatsLine(Localization.GetTasks("grant"), () => StrConversions.GetBalanceWithPlus(_grant, scene.currency))
            .Color = LabelPresets.Color_positive;
        // arrows
        PathArrow[] _paths = new PathArrow[_missing.Count];
        for (int i = 0; i < _paths.Length; i++)
        {
            _paths[i] = new PathArrow(_missing[i], scene);
            _paths[i].strength = 2;
        }
        // These arrows use the scene UI's frame time and are removed when the tooltip closes.
        tooltip.Main_control.OnUpdate += () => { for (int i = 0; i < _paths.Length; i++) _paths[i].Update(scene.UI.Frame_time, scene); };
        tooltip.Main_control.OnClose += () => { for (int i = 0; i < _paths.Length; i++) _paths[i].Destroy(scene); };
    }

    // save & load
    public void GetData(SavingHeader header, SavingStream stream)
    {
        stream += (byte)ETaskArgs.CONNECT_COUNTRY;
        stream += country.Id;
        stream += finished;
        // progress is not saved because Update recomputes it; min is kept so the bar keeps its
        // baseline after loading.
        stream += min;
    }
    private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        // Countries are indexed by a single-byte id, matching what GetData writes.
        country = scene.Countries[(byte)stream];
        finished = (bool)stream;
        min = stream;
    }
}
