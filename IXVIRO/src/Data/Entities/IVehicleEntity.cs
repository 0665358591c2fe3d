/*
 * Loadable data exposing the Speed_move and Cost_per_km values of a vehicle entity.
 */
using JALVOTRO.Engine;
using PriraVio.DefReader;

namespace IXVIRO.Data.Entities
{
    public interface IVehicleEntity : ILoadData
    {
        int Speed_move { get; }
        long Cost_per_km { get; }
    }
}
