/*
 * Pairs an item with an integer weight; FindAVehicle uses it to rank vehicle companies by loyalty,
 * and Compare reports whether a outweighs b.
 */
namespace IXVIRO.GameWorld
{
    public class ItemWeight<T> where T : class
    {
        public T Item { get; private set; }
        public int Weight { get; private set; }

        public ItemWeight(T item, int weight)
        {
            Item = item;
            Weight = weight;
        }

        public static bool Compare<T0>(ItemWeight<T0> a, ItemWeight<T0> b) where T0 : class
        {
            return a.Weight > b.Weight;
        }
    }
}
