/*
 * Holds how many units of one vehicle type a client has in stock, counted down and up as vehicles
 * are taken and returned.
 */
using IXVIRO.Data.Entities;
using JALVOTRO.Engine;
using JALVOTRO.Utility;

namespace IXVIRO.GameWorld
{
    /// <summary>
    /// Client vehicles.
    /// </summary>
    public class VehiclesInventory
    {
        public VehicleBaseEntity Vehicle { get; private set; }
        public int Inventory { get; private set; }

        public VehiclesInventory(VehicleBaseEntity vehicle, int inventory)
        {
            Vehicle = vehicle;
            Inventory = inventory;
        }
        public VehiclesInventory(SavingHeader header, ReadingStream stream)
        {
            SetData(header, stream);
        }

        public void TakeOne()
        {
            Inventory--;
        }
        public void GiveBackOne()
        {
            Inventory++;
        }

        /// <summary>
        /// Saves the entity reference then the count; SetData reads them in this order.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            header.SaveEntity(stream, Vehicle);
            stream += Inventory;
        }
        private void SetData(SavingHeader header, ReadingStream stream)
        {
            Vehicle = header.LoadEntity<VehicleBaseEntity>(stream);
            Inventory = (int)stream;
        }
    }
}
