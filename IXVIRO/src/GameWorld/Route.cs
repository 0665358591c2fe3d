/*
 * Holds an ordered list of CityUser stops and a Cyclic flag, which makes the last city link back
 * to the first. A route is built from NewRouteSettings or read from a stream, compared stop by
 * stop through Same, and saved as city IDs.
 */
namespace IXVIRO.GameWorld
{
    using IXVIRO.GameWorld.Users;
    using JALVOTRO.Utility;
    public class Route
    {
        public bool Cyclic
        {
            get; private set;
        }
        public CityUser[] Cities
        {
            get; private set;
        }

        public Route(NewRouteSettings settings)
        {
            this.Cities = settings.Cities.ToArray();
            this.Cyclic = settings.cyclic;
        }
        public Route(ReadingStream stream, GameScene scene)
        {
            this.SetData(stream, scene);
        }

        /// <summary>
        /// Returns the first position whose element == city, or -1 when the city is not on the
        /// route.
        /// </summary>
        public int GetID(CityUser city)
        {
            for (int i = 0; i < this.Cities.Length; i++)
                if (this.Cities[i] == city)
                    return i;

            return -1;
        }
        /// <summary>
        /// Order matters, so a reversed or rotated list of the same cities counts as a different
        /// route, as does a different Cyclic flag.
        /// </summary>
        public bool Same(Route route)
        {
            if (this.Cities.Length != route.Cities.Length)
                return false;

            for (int i = 0; i < this.Cities.Length; i++)
                if (this.Cities[i] != route.Cities[i])
                    return false;

            return this.Cyclic == route.Cyclic;
        }
        public bool Contains(CityUser city)
        {
            for (int i = 0; i < this.Cities.Length; i++)
                if (this.Cities[i] == city)
                    return true;

            return false;
        }
        public override string ToString()
        {
            // Produces, for example, "cyclic A>B>", with a trailing '>' after every city.
            string instructions = (this.Cyclic ? "cyclic " : "non-cyclic ");

            for (int i = 0; i < this.Cities.Length; i++)
                instructions += this.Cities[i].ToString() + ">";

            return instructions;
        }
        /// <summary>
        /// Takes the largest GameScene.GetDistance between consecutive cities and includes the
        /// closing leg back to the first city only when cyclic; fewer than two cities give 0.
        /// </summary>
        public double GetLongestDistance()
        {
            if (Cities.Length < 2)
                return 0;
            double longest = 0;
            for (int i = 1; i < Cities.Length; i++)
            {
                var distance = GameScene.GetDistance((IUser)Cities[i - 1], (IUser)Cities[i]);
                if (distance > longest)
                    longest = distance;
            }
            if(Cyclic)
            {
                var distance = GameScene.GetDistance((IUser)Cities[Cities.Length - 1], (IUser)Cities[0]);
                if (distance > longest)
                    longest = distance;
            }
            return longest;
        }

        /// <summary>
        /// Each city is written as its City_id; SetData reads it back as a ushort index into
        /// scene.Cities.
        /// </summary>
        public void GetData(SavingStream stream)
        {
            stream += this.Cyclic;
            stream += this.Cities.Length;
            for (int i = 0; i < this.Cities.Length; i++)
                stream += this.Cities[i].City.City_id;
        }
        /// <summary>
        /// Cities are restored by indexing scene.Cities with the saved ID, so the scene's city list
        /// must already be loaded.
        /// </summary>
        private void SetData(ReadingStream stream, GameScene scene)
        {
            this.Cyclic = (bool)stream;
            this.Cities = new CityUser[(int)stream];
            for (int i = 0; i < this.Cities.Length; i++)
                this.Cities[i] = scene.Cities[(int)(ushort)stream].User;
        }
    }
}
