/*
 * Holds a destination city, the cities on the route to it and a distance, and writes them to a
 * save stream and reads them back in one fixed order.
 */
using JALVOTRO.Utility;
using IXVIRO.GameWorld.Users;

namespace IXVIRO.GameWorld
{
	public struct CityPath
	{
		public City Destination { get; private set; }
		public City[] Path { get; private set; }

		public int Distance { get; private set; }

		public CityPath(City destination, City[] path, int distance = 0)
		{
			this.Destination = destination;
			this.Path = path;
			this.Distance = distance;
		}

		public CityPath(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			this.Destination = null;
			this.Path = null;
			this.Distance = 0;
			this.SetData(header, stream, scene);
		}
		
		/* Data Management */
		public void GetData(SavingHeader header, SavingStream stream)
		{
			stream += this.Destination.City_id;
			stream += this.Distance;
			// A flag is written before the path so that SetData knows whether a length and city
			// ids follow; null entries inside the path are stored as -1.
			if(this.Path != null)
			{
				stream += true;
				// Path can be null
				stream += this.Path.Length;
				for(int a = 0; a < this.Path.Length; a++)
				{
					stream += this.Path[a] != null ? this.Path[a].City_id : -1;
				}
			}
			else
			{
				stream += false;
			}
		}

		private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			// Fields must be read in the order GetData wrote them, and the destination is read as
			// a ushort index into scene.Cities.
			this.Destination = scene.Cities[(ushort)stream];
			this.Distance = (int)stream;
			
			if((bool)stream)
			{
				this.Path = new City[(int)stream];
				for(int a = 0; a < this.Path.Length; a++)
				{
					int c = (int)stream;
					// A -1 written for a null entry leaves that slot null.
					if(c >= 0)
					{
						this.Path[a] = scene.Cities[c];
					}
				}
			}
		}
	}
}
