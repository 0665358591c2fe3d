/*
 * Records a vehicle purchase choice and fixes its Price once, at construction, from the entity's
 * GetPrice for the hub's owning company and the user data of the hub's city; later scene changes
 * do not update Price.
 */
using IXVIRO.Data.Entities;

namespace IXVIRO.GameWorld;

public class BuyVehicleSettings
{
    public GameScene Scene { get; private set; }
    public VehicleBaseEntity Entity { get; private set; }
    public Route Route { get; private set; }
    public Hub Hub { get; private set; }
    public long Price { get; private set; }

    public BuyVehicleSettings(VehicleBaseEntity entity, Route route, GameScene scene, Hub hub)
    {
        this.Entity = entity;
        this.Route = route;
        this.Scene = scene;
        this.Hub = hub;
        // Hub.Company and Hub.City serve as indexes into the session's companies and the scene's
        // cities.
        Price = this.Entity.GetPrice(scene, scene.Session.Companies[this.Hub.Company], scene.Cities[this.Hub.City].User);
    }
}
