/*
 * Counts passengers waiting to go back to a home city and those ready to leave. AddWaiting queues
 * them, Update converts waiting into ready at a rate proportional to the number waiting, and
 * RemoveReady consumes ready ones. Waiting plus Ready is held to the configured maximum. GetData
 * and SetData write and read delta, home city id, Waiting and Ready in that order.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Utility;
using PriraVio.Utility;

namespace IXVIRO.GameWorld
{
	/// <summary>
	/// A destination cities need to return passengers to if there is no end game.
	/// </summary>
	public class ReturnDestination
	{
		int delta;
		public City Home { get; private set; }
		public int Waiting { get; private set; }
		public int Ready { get; private set; }

		public ReturnDestination(City home)
		{
			Home = home;
		}

		public ReturnDestination(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			SetData(header, stream, scene);
		}
		
		/// <summary>
		/// Scans the home city's destination list and returns int.MaxValue when the city is not
		/// listed.
		/// </summary>
		public int GetBestPath(City city)
		{
			for (int k = 0; k < Home.User.Destinations.Items.Count; k++)
			{
				if (Home.User.Destinations.Items[k].Destination == city)
				{
					return Home.User.Destinations.Items[k].Best_path;
				}
			}
			return int.MaxValue;			
		}

		// If amount is negative, then it a passenger should return home early.
		public void AddWaiting(int amount)
		{
			Waiting += amount;
			// Trims Waiting so the total fits; for example with a maximum of 100 and Ready 30,
			// Waiting 80 becomes 70.
			if (Waiting + Ready >= MainData.Defaults.Max_returning_passengers)
			{
				Waiting = MainData.Defaults.Max_returning_passengers - Ready;				
			}
		}

		public void Update(int delta)
		{
			if (Waiting == 0 || Ready >= MainData.Defaults.Max_returning_passengers)
			{
				return;
			}
			// The accumulator grows by Waiting * delta, and each full threshold turns one
			// passenger ready while the remainder is kept. Example: threshold 1000, Waiting 4,
			// delta 300 gives 1200, so 1 passenger and 200 carried over.
			this.delta += Waiting * delta;
			int add = this.delta / MainData.Defaults.Passenger_returnal_waiting_threshold;
			if (add == 0)
			{
				return;
			}
			this.delta -= add * MainData.Defaults.Passenger_returnal_waiting_threshold;
			if (add > Waiting)
			{
				add = Waiting;
			}
			Waiting-= add;
			Ready += add;
		}

		public void RemoveReady(int amount)
		{
			Ready -= amount;
		}

		public void GetData(SavingStream stream)
		{
			stream += delta;
			stream += Home.City_id;
			stream += Waiting;
			stream += Ready;
		}

		public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			// Must read in the same order that GetData writes.
			delta = (int)stream;
			Home = scene.Cities[(ushort)stream];
			Waiting = (int)stream;
			Ready = (int)stream;
			// Only Waiting is clamped on load; Ready is taken as stored.
			if (Waiting > MainData.Defaults.Max_returning_passengers)
			{
				Waiting = MainData.Defaults.Max_returning_passengers;
			}
		}
	}
}
