/*
 * Describes a vehicle manufacturer: its name, country, longitude region and the vehicles that
 * register themselves in VehicleBaseEntity.EndLoad. Loading a second definition with an existing
 * name merges it into the first entity. The save form holds the name, country ISO code and region
 * only.
 */
using IXVIRO.GameWorld;
using JALVOTRO.Engine;
using JALVOTRO.Utility;
using PriraVio.DefReader;
using PriraVio.Utility;
using Microsoft.Xna.Framework;

namespace IXVIRO.Data.Entities
{
  /// <summary>
  /// This class defines all vehicle companies
  /// </summary>
  public class VehicleCompanyEntity : ILoadData
  {
    public int ID { get; set; }
    public string Name { get; private set; }
    public CountryLink Country { get; private set; }
    public Point Region { get; private set; }
    public GrowArray<VehicleBaseEntity> Vehicles { get; private set; }
    public string Saving_section { get { return "VehicleCompanies"; } }
    public string Type_name { get { return "vehicle_company"; } }
    public string Translated_name { get { return Localization.GetEntities(Name); } }
    public void Load(DefValueArray definition, GameEngineData data)
    {
      Name = definition.Name;
      // If an entity with this name is already loaded, the definition goes into that one. This
      // instance's Name is nulled, and its Country, Region and Vehicles stay unset.
      if (data.load_data.Get<VehicleCompanyEntity>(d => ((INamedData)d).Name == Name) is VehicleCompanyEntity entity)
      {
        entity.Merge(definition);
        Name = null;
      }
      else
      {
        Country = new(definition);
        // The default range, -190 to 190, spans every longitude and is what GetRegionName reports
        // as the world.
        Region = definition.GetPoint("region", new Point(-190, 190));
        Vehicles = new(8);
      }
    }
    public void Merge(DefValueArray definition)
    {
      Country = new(definition, Country.ISO);
      Region = definition.GetPoint("region", Region);
    }
    public void EndLoad(DefValueArray definition, GameEngineData data) { }
    public void Dispose() { }
    /// <summary>
    /// Only the range start X decides the name, apart from the world default: X between -50 and 0
    /// (exclusive) is EU, any other negative X is America, and 0 or more is Asia, e.g. X = -120
    /// gives America.
    /// </summary>
    public string GetRegionName()
    {
      if (Region.X == -190 && Region.Y == 190) return Localization.GetEntities("region_world");
      else if (Region.X > -50 && Region.X < 0) return Localization.GetVehicle("region_eu");
      else if (Region.X < 0) return Localization.GetVehicle("region_america");
      else return Localization.GetVehicle("region_asia");
    }
    public void GetData(DataSavingHeader header, DataSavingSection section)
    {
      var stream = section.S_Stream;
      _ = stream
        + Name
        + Country.ISO
        + Region;
    }
    /// <summary>
    /// Vehicles are not saved, so the list starts empty and fills as vehicles run EndLoad.
    /// </summary>
    public void SetData(DataSavingHeader header, DataSavingSection section)
    {
      ReadingStream stream = section.R_Stream;
      Name = stream;
      Country = new CountryLink((string)stream);
      Region = stream;
      Vehicles = new(8);
    }
  }
}
