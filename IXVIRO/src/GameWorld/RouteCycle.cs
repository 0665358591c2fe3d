/*
 * Holds a vehicle's current and previous city indices on a route and steps them forward or back.
 * GetNext picks the next index: cyclic routes wrap to 0, while non-cyclic ones read direction from
 * Last versus Current and bounce at either end. GetData writes Current then Last, the order
 * SetData reads them.
 */
namespace IXVIRO.GameWorld
{
    using JALVOTRO.Utility;
    /// <summary>
    /// Tracks the city index now and the one before it; their order gives the direction on a
    /// back-and-forth route.
    /// </summary>
    public struct RouteCycle
    {
        public int Current
        {
            get; private set;
        }
        public int Last
        {
            get; private set;
        }

        public RouteCycle(int current, int last)
        {
            this.Current = current;
            this.Last = last;
        }
        public RouteCycle(SavingHeader header, ReadingStream stream)
        {
            // Set first because a struct constructor has to assign its fields before calling an
            // instance method such as SetData.
            this.Current = this.Last = 0;
            this.SetData(header, stream);
        }

        public void Move(Route route)
        {
            // Saved before GetNext runs, since GetNext reads both indices.
            int last = this.Current;  
            this.Current = this.GetNext(route);
            this.Last = last;
        }
        public void MoveBack(Route route)
        {
            int last = this.Last;
            //First find forward equivalent to last
            if (route.Cyclic)
            {
                // Steps Last back one with wraparound, e.g. Last 0 on 4 cities becomes 3.
                if (this.Last == 0)
                    this.Last = route.Cities.Length;
                this.Last -= 1;
            }
            else if (this.Last >= this.Current)
            {
                if (this.Current == route.Cities.Length - 1)
                    this.Last -= 1;
                this.Last += 1;
            }
            else
            {
                // Forward travel: Last steps back one, held at 0, e.g. Current 3, Last 2 gives
                // Current 2, Last 1.
                if (this.Last == 0)
                    this.Last = 1;
                this.Last -= 1;
            }

            this.Current = last;
        }
        public int GetNext(Route route)
        {
            if(route.Cyclic)
            {
                if (this.Current + 1 >= route.Cities.Length)
                    return 0;
                return this.Current + 1;
            }

            //Non cyclic - go back the same way
            if(this.Last >= this.Current)
            {
                // At index 0 the route bounces, so a new cycle with both indices 0 heads to 1.
                if (this.Current == 0)
                    return 1;
                return this.Current - 1;
            }
            // At the end index travel turns back, e.g. Current 2, Last 1 on 3 cities gives 1.
            if(this.Current == route.Cities.Length - 1)
                return this.Current - 1;
            return this.Current + 1;
        }

        public void GetData(SavingStream stream)
        {
            stream += this.Current;
            stream += this.Last;
        }
        private void SetData(SavingHeader header, ReadingStream stream)
        {
            this.Current = (int)stream;
            this.Last = (int)stream;
        }
    }
}
