/*
 * Finds, for every city, how many connection steps it lies from one starting city, using a
 * breadth-first walk over City.User.Connections that also fills the caller's list with the reached
 * city ids in visit order. Each result is built in steps_alt and becomes visible to GetReach only
 * after a swap on a later frame, so readers see the last finished search. Generate searches at
 * most once every 240 frames unless the session is paused.
 */
using IXVIRO.Data;
using PriraVio.Utility;

namespace IXVIRO.GameWorld
{
    /// <summary>
    /// Search a city's next connection list.
    /// </summary>
    public class CityReachList
    {
		private long frame;
		private byte[] steps;
		private byte[] steps_alt;
		
        // The search is written into steps_alt and swapped into steps on a later frame; the
        // search and the swap run under the one lock in Generate
        private long steps_switch_frame;

		public CityReachList(GameScene scene)
		{
			this.steps = new byte[scene.Cities.Count];
			this.steps_alt = new byte[scene.Cities.Count];

            this.frame = -1000000;
            // long.MaxValue means that no swap is pending.
            this.steps_switch_frame = long.MaxValue;
		}
		
		public void Generate(City city, GameScene scene, GrowArray<ushort> list)
		{
            lock(this)
            {
                if(steps_switch_frame <= scene.Session.Frame)
                {
                    var a = this.steps_alt;
                    var b = this.steps;
                    this.steps = a;
                    this.steps_alt = b;
                    this.steps_switch_frame = long.MaxValue;
                }

                // Don't search so often
                if(this.frame >= scene.Session.Frame && scene.Session.Speed != Session.PlaySpeed.Pause)
                {
                    return;
                }

                this.frame = scene.Session.Frame + 240;

                // Enqueues for the next frame the end of this search
                steps_switch_frame = scene.Session.Frame + 1;

				this.Invalidate();
				list.Clear();
				list.Add(city.City_id);
				steps_alt[city.City_id] = 0;
			
				for(int a = 0; a < city.User.Connections.Count; a++)
				{
					steps_alt[city.User.Connections[a].City_id] = 1;
					list.Add(city.User.Connections[a].City_id);
				}
			
				byte deep = 0;
				int p = 1;
				while(deep <= MainData.Defaults.Passenger_max_search_connections)
				{
					deep++;
				
					// n is fixed at the list size when the level starts, so cities that Mark
					// appends are handled on the next pass, and p keeps its place across passes.
					for(int n = list.Count; p < n; p++)
					{
						Mark(scene.Cities[(int)list[p]], deep, list);
					}
				}
            }
		}
		
		private void Mark(City city, byte step, GrowArray<ushort> list)
		{
			steps_alt[city.City_id] = step;
			if(step < MainData.Defaults.Passenger_max_search_connections)
			{
				for(int a = 0; a < city.User.Connections.Count; a++)
				{
					// After Invalidate, byte.MaxValue marks an unvisited city, so each city is
					// added to the list only once.
					if(this.steps_alt[city.User.Connections[a].City_id] == byte.MaxValue)
					{
						this.steps_alt[city.User.Connections[a].City_id] = (byte)(step + 1);
						list.Add(city.User.Connections[a].City_id);
					}
				}
			}
		}
		
		public byte GetReach(City city)
		{
			return steps[city.City_id];
		}
		
		private void Invalidate()
		{
			for(int a = 0; a < steps_alt.Length; a++)
			{
				steps_alt[a] = byte.MaxValue;
			}
		}
	}
}
