/*
 * Holds the shared data and rules of one vehicle type, while subclasses supply the type-specific
 * cost, load speed, profit and trip figures. Load or SetData fills the fields. Merge lays a later
 * definition over them, keeping the current value for any key it lacks. EndLoad must follow,
 * because it resolves the company and graphics references, registers the vehicle with its company
 * and sets up sounds and the achievement. Pricing, buy checks and region checks then read the
 * resolved company, and GetData and SetData write and read the same fields in one fixed order.
 */
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Engine;
using JALVOTRO.Utility;
using PriraVio.DefReader;
using PriraVio.Utility;
using System;
using Microsoft.Xna.Framework;

namespace IXVIRO.Data.Entities;

/// <summary>
/// This class defines all vehicles
/// </summary>
public abstract class VehicleBaseEntity : IVehicleEntity
{
  /// <summary>
  /// Static, so one value scales the passenger pay of every vehicle at once.
  /// </summary>
  public static decimal price_adjust;

  public int ID { get; set; }
  public byte Tier { get; private set; }
  public string Name { get; private set; }
  public long Price { get; private set; }
  public bool Passenger { get; private set; }
  public int Capacity { get; private set; }
  protected int Min_passengers { get; private set; }
  /// <summary>
  /// Set by AdjustMinPassengers from Min_passengers and Capacity through the scene's economy
  /// settings, or by a subclass.
  /// </summary>
  public int Real_min_passengers { get; protected set; }
  public int Speed { get; private set; }
  public int Inventory { get; private set; }
  public long Spent_company { get; private set; }
  public long Spent_category { get; private set; }
  private int passenger_pay_per_km;
  /// <summary>
  /// The cast drops the fraction, so with price_adjust 1.25 and a raw pay of 99 the result is 123,
  /// not 123.75.
  /// </summary>
  public long Passenger_pay_per_km { get { return (long)(price_adjust * passenger_pay_per_km); } }
  public abstract byte Vehicle_flag { get; }
  public Achievement Achievement { get; private set; }
  public SoundLink Sound_open { get; private set; }
  public string Sound_track { get; private set; }
  public string Sound_ambience { get; private set; }
  /// <summary>
  /// Value that determines if the vehicle should play music
  /// </summary>
  public bool Sound_no_music { get; private set; }

  public EntityReference<VehicleCompanyEntity> Company { get; private set; }
  public EntityReference<VehicleGraphicsEntity> Graphics { get; private set; }

  public abstract string Saving_section { get; }
  public abstract string Type_name { get; }
  public int Min_passengers_mod { get { return Min_passengers; } }
  public int Speed_move { get { return Speed; } }
  public bool Cargo { get { return !Passenger; } }
  public abstract long Cost_per_km { get; }
  /// <summary>
  /// The string shown on the UI
  /// </summary>
  public string Translated_name { get { return Localization.GetEntities(Name); } }


  public abstract int GetLoadSpeed();

  public abstract long GetEstimatedProfit();
  public abstract int TripsPerYear(int distance);

  protected VehicleBaseEntity() { }

  /// <summary>
  /// Money values are stored times 100, so price 250 becomes 25000. Capacity, min_passengers and
  /// speed default to 0 but are clamped to at least 1, and tier is clamped to 1..6, so 9 becomes 6.
  /// Company and graphics are kept only as names until EndLoad resolves them.
  /// </summary>
  public virtual void Load(DefValueArray definition, GameEngineData data)
  {
    Name = definition.Name;
    Tier = (byte)Math.Clamp(definition.GetInt("tier", 1), 1, 6);
    // Multiplying by 100L does the product in long, so a large int price does not overflow.
    Price = Math.Clamp(definition.GetInt("price", 0) * 100L, 0, long.MaxValue);
    Passenger = definition.GetBool("passenger", true);
    Capacity = Math.Clamp(definition.GetInt("capacity", 0), 1, int.MaxValue);
    Min_passengers = Math.Clamp(definition.GetInt("min_passengers", 0), 1, int.MaxValue);
    Speed = Math.Clamp(definition.GetInt("speed", 0), 1, int.MaxValue);
    Inventory = Math.Clamp(definition.GetInt("inventory", 1), 1, int.MaxValue);
    Sound_no_music = definition.GetBool("sound_no_music", false);

    Spent_company = Math.Clamp(definition.GetInt("spent_company", 0) * 100L, 0, long.MaxValue);
    Spent_category = Math.Clamp(definition.GetInt("spent_category", 0) * 100L, 0, long.MaxValue);
    passenger_pay_per_km = Math.Clamp(definition.GetInt("passenger_pay_per_km", 100), 0, int.MaxValue);

    Company = new EntityReference<VehicleCompanyEntity>(definition.GetString("company", "vehicle_company_cloudsurfer"));
    Graphics = new EntityReference<VehicleGraphicsEntity>(definition.GetString("graphics", "graphics_230"));
  }
  public virtual void Merge(DefValueArray definition)
  {
    Tier = (byte)Math.Clamp(definition.GetInt("tier", Tier), 1, 6);
    // The default is the stored price divided back by 100, so a missing key keeps the price. The
    // lower bound here is 1 rather than 0.
    Price = Math.Clamp(definition.GetInt("price", (int)(Price / 100)) * 100L, 1, long.MaxValue);
    Passenger = definition.GetBool("passenger", Passenger);
    Capacity = Math.Clamp(definition.GetInt("capacity", Capacity), 1, int.MaxValue);
    Min_passengers = Math.Clamp(definition.GetInt("min_passengers", Min_passengers), 1, int.MaxValue);
    Speed = Math.Clamp(definition.GetInt("speed", Speed), 1, int.MaxValue);
    Inventory = Math.Clamp(definition.GetInt("inventory", Inventory), 1, int.MaxValue);
    Sound_no_music = definition.GetBool("sound_no_music", Sound_no_music);

    Spent_company = Math.Clamp(definition.GetInt("spent_company", (int)(Spent_company / 100)) * 100L, 0, long.MaxValue);
    Spent_category = Math.Clamp(definition.GetInt("spent_category", (int)(Spent_category / 100)) * 100L, 0, long.MaxValue);
    passenger_pay_per_km = Math.Clamp(definition.GetInt("passenger_pay_per_km", passenger_pay_per_km), 0, int.MaxValue);

    // The current reference name is the default, so a definition without "company" or "graphics"
    // keeps the earlier target as a fresh, unresolved reference.
    Company = new EntityReference<VehicleCompanyEntity>(definition.GetString("company", Company.Name));
    Graphics = new EntityReference<VehicleGraphicsEntity>(definition.GetString("graphics", Graphics.Name));
  }
  /// <summary>
  /// The company must be found by Load(data) before Entity is used to register this vehicle. On the
  /// first call, Sound_open is still null, so every sound field and the achievement come from the
  /// definition. Later calls change only the keys that are present, and a null definition, as after
  /// SetData, only re-resolves the existing sound link.
  /// </summary>
  public virtual void EndLoad(DefValueArray definition, GameEngineData data)
  {
    Company.Load(data);
    Company.Entity.Vehicles.Add(this);
    Graphics.Load(data);

    if (Sound_open == null)
    {
      Sound_open = new SoundLink(data, definition.GetString("sound_open", null));
      Sound_track = definition.GetString("sound_track", null);
      Sound_ambience = definition.GetString("sound_ambience", null);
      GetAchievement(definition.GetString("achievement", null));
    }
    else
    {
      if (definition is not null)
      {
        if (definition.ContainsValue("sound_open"))
        {
          Sound_open = new SoundLink(data, definition.GetString("sound_open", null));
        }
        Sound_track = definition.GetString("sound_track", Sound_track);
        Sound_ambience = definition.GetString("sound_ambience", Sound_ambience);
        GetAchievement(definition.GetString("achievement", null));
      }
      else Sound_open.Find(data);
    }
  }
  public virtual void Dispose() { }
  /// <summary>
  /// When a company-spend threshold is set and the company is not cheating, the buyer's recorded
  /// spending with this vehicle's manufacturer must reach it, on top of the AI check.
  /// </summary>
  public virtual bool CanBuy(Company company, long longitude)
  {
    if (Spent_company > 0 && !company.Cheats)
    {
      return company.AICanBuyVehicle(this)
        && company.Loyalty.GetSpent(Company.Entity) >= Spent_company;
    }
    return company.AICanBuyVehicle(this);
  }
  /// <summary>
  /// The manufacturer's Region is read as an inclusive longitude range X..Y. A longitude of -1000
  /// or less always passes. Otherwise, it passes if the given longitude or any hub's longitude is
  /// in range, e.g. region (-50, 0) with a hub at -10 gives true.
  /// </summary>
  public bool HubIsInRegion(Company company, long longitude)
  {
    if (company.Cheats || longitude <= -1000) return true;
    var region_vehicle = Company.Entity.Region;

    if (longitude >= region_vehicle.X && longitude <= region_vehicle.Y) return true;

    for (int i = 0; i < company.Hubs; i++)
    {
      var hub = company.GetHub(i);
      if (hub.Longitude >= region_vehicle.X && hub.Longitude <= region_vehicle.Y) return true;
    }
    return false;
  }
  /// <summary>
  /// The loyalty percent is the step times the number of vehicles counted for this manufacturer,
  /// capped at the default maximum, e.g. step 2 and 3 vehicles give 6.
  /// </summary>
  public int GetLoyalty(Company company)
  {
    int count = company.Loyalty.GetVehicles(Company.Entity);
    return Math.Min(MainData.Defaults.VC_Loyalty_step * count, MainData.Defaults.VC_Max_loyalty);
  }
  /// <summary>
  /// The loyalty percent is taken off and the session adjustment above 1 is added, e.g. Price
  /// 10000, loyalty 6 and adjust 1.2 give 10000 - 600 + 2000 = 11400. The loyalty part uses integer
  /// division.
  /// </summary>
  public virtual long GetPrice(GameScene scene, Company company, CityUser city)
  {
    return (long)(Price - (Price * GetLoyalty(company) / 100)
      + (Price * (scene.Session.GetPriceAdjust() - decimal.One)));
  }

  /// <summary>
  /// The X gap is folded around 180, so X 170 and -170 give a gap of 340, which becomes 20.
  /// </summary>
  public static decimal GetHorizontalDistance(DVector a, DVector b)
  {
    decimal distance = Math.Abs(a.X - b.X);

    if (distance > 180)
      return 180 - (distance - 180);

    return distance;
  }
  public int GetInventory(Company company, Country country, GameScene scene)
  {
    return company.GetInventory(this, country, scene);
  }
  /// <summary>
  /// Any type that is not road, train or plane gets the ship icon. The tier icon goes outermost,
  /// e.g. "&lt;!cicon_tier_3&gt;&lt;!cicon_train&gt;" followed by the name.
  /// </summary>
  public string GetNameWithIcons()
  {
    string str = Translated_name;
    if (this is RoadVehicleEntity)
      str = "<!cicon_road_vehicle>" + str;
    else if (this is TrainEntity)
      str = "<!cicon_train>" + str;
    else if (this is PlaneEntity)
      str = "<!cicon_plane>" + str;
    else
      str = "<!cicon_ship>" + str;

    return $"<!cicon_tier_{Tier}>" + str;
  }
  public virtual void AdjustMinPassengers(GameScene scene)
  {
    Real_min_passengers = scene.Settings.AdjustMinPassengersEconomy(Min_passengers, Capacity);
  }
  #region Save
  /// <summary>
  /// The write order must match the read order in SetData exactly. Missing graphics, sound and
  /// achievement are written as empty strings. Company.Entity must already be resolved.
  /// </summary>
  public virtual void GetData(DataSavingHeader header, DataSavingSection section)
  {
    var stream = section.S_Stream;
    _ = stream
      + Name
      + Tier
      + Price
      + Passenger
      + Capacity
      + Min_passengers
      + Speed
      + Inventory
      + Sound_no_music
      + Company.Entity.Name
      + (Graphics.Entity == null ? "" : Graphics.Entity.Name)
      + Spent_category
      + Spent_company
      + passenger_pay_per_km
      + (Sound_open.Sound == null ? "" : Sound_open.Sound.Name)
      + (Sound_track ?? "")
      + (Sound_ambience ?? "")
      + (Achievement == null ? "" : Achievement.Name);
  }
  /// <summary>
  /// Reads follow the write order of GetData. Empty strings become null again, and the references
  /// hold names only. Sound_open is built with null data, so a later EndLoad with a null definition
  /// takes the Find branch to resolve it.
  /// </summary>
  public virtual void SetData(DataSavingHeader header, DataSavingSection section)
  {
    ReadingStream stream = section.R_Stream;
    Name = stream;
    Tier = stream;
    Price = stream;
    Passenger = stream;
    Capacity = stream;
    Min_passengers = stream;
    Speed = stream;
    Inventory = stream;
    Sound_no_music = stream;
    Company = new(stream);
    string graphics_save_name = stream;
    Graphics = new(graphics_save_name == "" ? null : graphics_save_name);
    Spent_category = stream;
    Spent_company = stream;
    passenger_pay_per_km = stream;
    string sound = stream;
    if (sound == "")
      Sound_open = new(null, null);
    else
      Sound_open = new(null, sound);
    Sound_track = stream;
    if (Sound_track == "") Sound_track = null;
    Sound_ambience = stream;
    if (Sound_ambience == "") Sound_ambience = null;

    GetAchievement(stream);
  }
  /// <summary>
  /// A null or empty name leaves the achievement as it is. An unknown name keeps the previous
  /// achievement. The result is linked back to this vehicle.
  /// </summary>
  private void GetAchievement(string name)
  {
    if (name == null || name == "") return;
    Achievement = Main.Achievements.Get(name) ?? Achievement;
    if (Achievement != null) Achievement.entity = this;
  }
  #endregion
}
