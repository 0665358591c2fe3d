using System;
using PriraVio.DefReader;
using PriraVio.Utility;
using IXVIRO.GameWorld.Users;
using IXVIRO.GameWorld;

namespace IXVIRO.Data;

/// <summary>
/// This tells the game where cities should be initialized.
/// </summary>
public class CityAdd : CityFind
{
    /// <summary>
    /// Is this city a capital.
    /// </summary>
    public bool Capital { get; private set; }

    /// <summary>
    /// Is this a resort city where people only go for a vacation.
    /// </summary>
    public bool Resort { get; private set; }

    /// <summary>
    /// Is this city a big city.
    /// </summary>
    public bool Big { get; private set; }

    /// <summary>
    /// Should the text be drawn inverted?
    /// </summary>
    public bool Draw_inverted { get; private set; }

    public CityAdd(DefValueArray definition) : base(definition)
    {
        // Every flag is false when missing from the definition.
        Capital = definition.GetBool("capital", false);
        Resort = definition.GetBool("resort", false);
        Big = definition.GetBool("big", false);
        Draw_inverted = definition.GetBool("draw_inverted", false);
    }
}

/// <summary>
/// This tells the game how a city should be edited.
/// </summary>
public class CityEdit : CityAdd
{
    /// <summary>
    /// Move a city by a small degree on load/init.
    /// </summary>
    public DVector Move { get; private set; }

    public CityEdit(DefValueArray definition) : base(definition)
    {
        // Defaults to the clamped location when "move" is missing, then is clamped again.
        Move = GetClamped(definition.GetDVector("move", Location));
    }
}

/// <summary>
/// This is what is used to find a city.
/// </summary>
public class CityFind
{
    /// <summary>
    /// What is the name of the city.
    /// </summary>
    public string Name { get; private set; }

    /// <summary>
    /// Where is the city located.
    /// </summary>
    public DVector Location { get; private set; }

    /// <summary>
    /// Which country the city belongs to.
    /// </summary>
    public string Country { get; private set; }

    public CityFind(DefValueArray definition)
    {
        Name = definition.Name;
        // Clamped to longitude within ±180 and latitude within ±90; defaults to zero when missing.
        Location = GetClamped(definition.GetDVector("location", DVector.Zero));
        // The country code is trimmed so it compares equal to ISO3166_1 in Get.
        Country = definition.GetString("country", "").Trim();
    }

    /// <summary>
    /// Get the specified city.
    /// </summary>
    public City Get(GameScene scene)
    {
        // The closest city within 0.01 must also match both the original name and the country,
        // otherwise the result is null.
        CityUser user = scene.Chunks.GetClosest<CityUser>(Location, 0.01m);
        if (user != null && user.City.Name.Original == Name && user.City.GetCountry(scene).ISO3166_1 == Country)
        {
            return user.City;
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Return a clamped vector.
    /// </summary>
    public DVector GetClamped(DVector location)
    {
        return new DVector(
            Math.Clamp(location.X, -180, 180),
            Math.Clamp(location.Y, -90, 90));
    }

    public override string ToString()
    {
        return Name;
    }
}
