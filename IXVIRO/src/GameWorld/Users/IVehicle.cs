/*
 * Vehicle user with an optional route, yearly balance and entity, loaded from a scene with a
 * capacity modifier; it finds its company and indirect city paths.
 */
using IXVIRO.Data.Entities;
using IXVIRO.Data;
using IXVIRO.UI;
using JALVOTRO.Engine;

namespace IXVIRO.GameWorld.Users
{
    public interface IVehicle : IUser, IStaticUser
    {
        RouteInstance? Route { get; }
        YearlyMetrics Balance { get; }

        IVehicleEntity Entity { get; }

        void Load(GameScene scene, decimal capacity_mod);
        void LoadIndirect(GameScene scene);
        void ClearCityData();

        Company GetCompany(GameScene scene);
        /// <summary>
        /// When omitted, limit defaults to -1.
        /// </summary>
        CityPath GetIndirect(City city, int best_path, GameScene scene, int limit = -1);
    }
}
