/*
 * Holds one pickable region: the static user it belongs to, its bounds, and a layer number, which
 * city drawing sets to 1 for dots and -1 for names. Set refills every field, so an existing
 * instance can be reused.
 */
using IXVIRO.GameWorld.Users;
using PriraVio.Utility;

namespace IXVIRO.GameWorld
{
    public class CollisionUser
    {
        public VectorRectangle Bounds { get; private set; }
        public IStaticUser User { get; private set; }
        public int Layer { get; private set; }

        public CollisionUser()
        {

        }
        public CollisionUser(IStaticUser user, VectorRectangle bounds, int layer = 0)
        {
            Set(user, bounds, layer);
        }

        public void Set(IStaticUser user, VectorRectangle bounds, int layer = 0)
        {
            User = user;
            Bounds = bounds;
            Layer = layer;
        }

        /// <summary>
        /// Returns true when a's user has a larger Location.Y, meaning it lies further north; equal
        /// values return false.
        /// </summary>
        public static bool Smaller(CollisionUser a, CollisionUser b)
        {
            return a.User.Location.Y > b.User.Location.Y;
        }
    }
}
