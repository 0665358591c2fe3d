using System;
using IXVIRO.Data;
using IXVIRO.UI;
using JALVOTRO.Utility;
using PriraVio.Utility;
using IXVIRO.GameWorld.Users;

namespace IXVIRO.GameWorld
{
	// These Destinations are what manage the connections and the player's happiness in one city
	// The City has a List of it for the CityUser to use to update the people connections
    public class CityDestinationCollection
    {
		/// <summary>
		/// Average Percent over all destinations, taken in NextMonth before each destination rolls
		/// over its own month; CanShrink compares it against the shrink threshold.
		/// </summary>
		private decimal progress_last;
		
		public GrowArray<CityDestination> Items { get; private set; }

        public CityDestinationCollection(CityUser city, GameScene scene)
		{
			this.Items = new GrowArray<CityDestination>(4);
            this.GetStartingDestinations(city, scene);
		}

		public CityDestinationCollection(CityUser city, SavingHeader header, ReadingStream stream, GameScene scene)
		{
			this.Items = new GrowArray<CityDestination>(4);
			this.SetData(city, header, stream, scene);
		}
        
        public void Update(int delta, bool limit, bool month_end)
		{
			for(int a = 0; a < this.Items.Count; a++)
			{
				this.Items[a].Update(delta, limit, month_end);
			}
        }

        // Returns demand price for the specified city
        public decimal GetDemandPrice(CityUser city)
		{
			for(int a = 0; a < this.Items.Count; a++)
			{
				if(this.Items[a].Destination == city.City)
				{
					// Demand_price is stored as a percentage, so 120 gives a multiplier of 1.2; a
					// city not in the list gives the neutral 1.
					return (decimal)this.Items[a].Demand_price / 100;
				}
			}

			return 1;
		}
		
		public void NextMonth()
		{
			this.progress_last = 0;

			for(int a = 0; a < this.Items.Count; ++a)
			{
				this.progress_last += Items[a].Percent;
			}

			// Max(Count, 1) keeps an empty list at 0 instead of dividing by zero.
			this.progress_last /= Math.Max(this.Items.Count, 1);

			for(int a = 0; a < this.Items.Count; a++)
			{
				this.Items[a].NextMonth();
			}
		}

		public void Mark(CityUser city)
		{
			for(int a = 0; a < this.Items.Count; a++)
			{
				if(this.Items[a].Destination == city.City)
				{
					this.Items[a].Mark();
					break;
				}
			}
		}

		public bool Marked(CityUser city)
		{
			for(int a = 0; a < this.Items.Count; a++)
			{
				if(this.Items[a].Destination == city.City)
				{
					return this.Items[a].Vehicle_bought;
				}
			}

			return false;
		}

		public int GetLevel(City city)
		{
			for(int a = 0; a < this.Items.Count; a++)
			{
				if(this.Items[a].Destination == city)
				{
					return this.Items[a].Level;
				}
			}

			return 0;
		}

		public decimal GetLevelWithPrice(City city)
		{
			for(int a = 0; a < this.Items.Count; a++)
			{
				if(this.Items[a].Destination == city)
				{
					// Level times price is scaled by the share of progress still missing, e.g.
					// level 3, price 120 and Percent 0.25 give 3 * 1.2 * 0.75 = 2.7.
					return (decimal)(this.Items[a].Level * this.Items[a].Demand_price) / 100 * (1 - this.Items[a].Percent);
				}
			}

			return 0;
		}

		public int GetCapacity()
		{
			int capacity = 0;

			for(int a = 0; a < this.Items.Count; a++)
			{
				capacity += this.Items[a].Capacity;
			}

			return capacity;
		}

		public void GetTourism(City city, GameScene scene)
		{
			for(int a = 0; a < this.Items.Count; a++)
			{
				this.Items[a].GetTourism(city, scene);
			}
		}

		public bool CanGrow()
		{
			for(int a = 0; a < this.Items.Count; a++)
			{
				if(!this.Items[a].Can_grow)
				{
					return false;
				}
			}

			return true;
		}

		/* City progress calculators */
		// Player's progress in this city
		public float GetProgress(CityUser city)
		{
			for(int a = 0; a < this.Items.Count; a++)
			{
				if(this.Items[a].Destination == city.City)
				{
					return (float)this.Items[a].Percent;
				}
			}

			return 0;
		}

		// City's average progress
		public float GetProgress()
		{
			float total = 0;

			for(int a = 0; a < this.Items.Count; a++)
			{
				total += (float)this.Items[a].Percent;
			}

			// An empty list divides 0 by 0 here and returns NaN.
			return total / this.Items.Count;
		}
		
		public float GetProgressLast()
		{
			return (float)this.progress_last;
		}

		// Can shrink a city only if the city progress was already in the lowest
		// Can shrink a city only if it's above the lowest level
		public bool CanShrink(CityUser city)
		{
			return this.progress_last <= MainData.Defaults.City_shrink_threshold && city.Level > MainData.Defaults.City_shrink_level;
		}

		/* City level-ups and level-downs */
		public void UpdateLastDestination(CityUser city, GameScene scene, bool force = false)
		{
			// Only change the last destination when it's due or when forced
			if(this.Items.Last.Last <= MainData.Defaults.City_destination_change || force)
			{
				// The old destination is read before removal so a change can be detected and both
				// cities notified.
				City last = this.Items.Last.Destination;
				this.RemoveLast(city);
				// FindNew may pick the same city again, in which case no notification is sent.
				this.FindNew(city, scene);
				
				if(last != this.Items.Last.Destination && city.PlayerCity(scene))
				{
					NotificationPresets.Destination_change.Add(city);
					NotificationPresets.Destination_change.Add(last.User);
					NotificationPresets.Destination_change.Add(this.Items.Last.Destination.User);
				}
			}
		}

		public void LevelDown(CityUser city, GameScene scene)
		{
			// Removes last destination
			this.RemoveLast(city);

			// Removes one level from all destinations
			for(int a = 0; a < this.Items.Count; a++)
			{
				this.Items[a].DecreaseLevel(1);
			}
		}

		private void RemoveLast(CityUser city)
		{
			CityDestination last = this.Items.Last;
			// Cities_interest belongs to the other city and is locked wherever it is changed,
			// since FindNew can run threaded from LevelUp.
			lock(last.Destination.User.Cities_interest)
			{
				last.Destination.User.Cities_interest.Remove(city);
			}

			this.Items.RemoveAt(this.Items.Count - 1);
		}

		public void LevelUp(CityUser city, GameScene scene, bool threaded)
		{
			for(int a = 0; a < this.Items.Count; a++)
			{
				this.Items[a].IncreaseLevel(1);
			}

			// Only asks for a new destination while some other city is still unused; a list as
			// long as the number of other cities cannot grow.
			if(this.Items.Count < scene.Cities.Count - 1)
			{
				// The search is deferred to the end of the frame, so Items gains its new entry
				// after LevelUp returns.
				scene.Session.AddEndOfFrameAction(() =>
				{
					this.FindNew(city, scene);
				}, threaded);
			}
		}

		private void FindNew(CityUser city, GameScene scene)
		{
			// Every 5 levels a city has to connect to a Resort
			if(city.Level % 5 == 0)
			{
				this.GetResort(city.City, scene);
			}
			// Every 2 levels a city has to connect to a main city
			else if(city.Level % 2 == 0 || city.Level > 2)
			{
				this.GetMainCity(city.City, scene);
			}
			// Cities can always have near city
			else
			{
				this.GetNearCity(city.City, scene);
			}

			// Each search helper appends at most once, so Last is the new entry; if a chain finds
			// nothing, this acts on the previous last entry.
			this.Items.Last.GetStartingPeople();
		}
		
		/* Initializers */
		public void ResetProgress(bool full)
		{
			for(int a = 0; a < this.Items.Count; a++)
			{
				this.Items[a].ResetProgress(full);
			}
		}

		private void GetStartingDestinations(CityUser city, GameScene scene)
		{
			// A capital city starts with access to a Resort city
			Country country = city.City.GetCountry(scene);
			if(city.City.Capital)
			{
				this.GetResort(city.City, scene);
			}
			else if(country.Capitals > 0 || country.Big > 0)
			{
				this.GetBestFirstCity(city, scene);
			}
			
			// If for some reason, there's still no destination
			if(this.Items.Count == 0)
			{
				this.GetMainCity(city.City, scene);
			}
			
			// In Discover mode with fewer than 2 available cities, the second starting destination
			// is skipped.
			if(scene.Settings.Game_mode == GameMode.Discover && scene.available_cities < 2)
			{
				return;
			}

			// A city has a second near city to connect to, so to expand the range
			this.AddASecondStartingCity(city, scene);
		}

		public void AddASecondStartingCity(CityUser city, GameScene scene)
		{
			// The first destination gains a level before the second is added, so it is level 2
			// while the new one starts at 1.
			this.Items[0].IncreaseLevel(1);
			this.GetNearCity(city.City, scene);
		}

		// Calls people routine on valid destinations
		public void GetStartingPeople()
		{
			for(int a = 0; a < this.Items.Count; a++)
			{
				this.Items[a].GetStartingPeople();
			}
		}

		/* City destinations routines */
		private void GetBestFirstCity(CityUser city, GameScene scene)
		{
			Country country = city.City.GetCountry(scene);
			// Starting limit in the same scale as the distance below, so only important cities
			// closer than 200 are candidates.
			int max_distance = 200;
			City best = null;
			for(int a = 0; a < country.Cities.Length; a++)
			{
				City b = country.Cities[a];
				if(b.User.Important && b.User.Level >= 1)
				{
					// Scaled by 10 and cut to int, so a raw distance of 12.34 becomes 123.
					int distance = (int)(DVector.DistanceSimple(city.Location, b.Location) * 10);
					if(distance < max_distance && b != city.City)
					{
						max_distance = distance;
						best = b;
					}
				}
			}
			
			if(best != null)
			{
				byte price = 100;
				if(scene.Settings.Game_mode != GameMode.Discover)
				{
					// Seeded by the city name, so one city gets the same price every time, in 60
					// plus the seed's range.
					price = (byte)(scene.Session.GetSeed(city.City.Name.Original, 50) + 60);
				}

				// The price is raised to at least the lowest demand price this city allows.
				price = Math.Max(price, city.GetLowestDemandPrice(scene));
				this.AddNewDestination(city, new CityDestination(best, price, 1));
			}
		}

		private void GetNearCity(City city, GameScene scene)
		{
			// Above level 30 the chunk range is skipped and every city is searched.
			if(city.User.Level > 30)
			{
				this.GetNearCityFull(city, scene);
				return;
			}

			int best_distance = -1;
			City best = null;
			// Seed mixes name and month, so the draws repeat within a month and change the next.
			CHash16Bit randomizer = new CHash16Bit(scene.Session.GetSeed(city.Name.Original + scene.Session.Month.ToString(), 0x10000));
			GrowArrayRead<Chunk> chunks = scene.Chunks.GetRangeToCheck(city.Location, city.User.Level);

			// Searches for chunks in range
			for(int b = 0; b < chunks.Count; b++)
			{
				for(int i = 0; i < chunks[b].Users.Count; i++)
				{
					if(chunks[b].Users[i] is CityUser user && user.City != city && user.Level >= 1)
					{
						// Calculates distance between cities
						int distance = GetDistance(city, user.City);

						// Randomizes
						distance += randomizer.NextInt(1000 * user.Level);

						// Sea cities have less distance between them
						if(user.Sea != null && city.User.Sea != null)
						{
							distance -= 200;
						}

						if(city.Country_id == user.City.Country_id)
						{
							distance -= distance / 10;
						}

						// Ties go to the later candidate because of >=; cities already in Items
						// are skipped.
						if(best == null || best_distance >= distance) // If it's close to the user
						{
							if(!this.Contains(user.City))
							{
								best = user.City;
								best_distance = distance;
							}
						}
					}
				}
			}

			if(best != null)
			{
				// Creates connection
				byte density = 100;
				if(scene.Settings.Game_mode != GameMode.Discover)
				{
					// The byte cast is only lossless because the upper bound 110 is below 256.
					density = (byte)randomizer.NextInt(60, 110);
				}
				else
				{
					density = (byte)randomizer.NextInt(80, 110);
				}

				density = Math.Max(density, city.User.GetLowestDemandPrice(scene));
				this.AddNewDestination(city.User, new CityDestination(best, density, 1));
			}
			else
			{
				// Doing a full search
				this.GetNearCityFull(city, scene);
			}
		}
		
		// This is for cities that have more than their chunks + Range cities
		private void GetNearCityFull(City city, GameScene scene)
		{
			int best_distance = -1;
			City best = null;

			CHash16Bit randomizer = new CHash16Bit(scene.Session.GetSeed(city.Name.Original + scene.Session.Month.ToString(), 0x10000));
			for(int a = 0; a < scene.Cities.Count; a++)
			{
				City c = scene.Cities[a];
				if(c != city && c.User.Level >= 1)
				{
					// Calculates distance between cities
					int distance = GetDistance(city, c);

					// Randomizes
					distance += randomizer.NextInt(1000 * c.User.Level);

					// Sea cities have less distance between them
					if(c.User.Sea != null && city.User.Sea != null)
					{
						distance -= 200;
					}

					if(city.Country_id == c.Country_id)
					{
						distance -= distance / 10;
					}

					if(best == null || best_distance >= distance) // If it's close to the user
					{
						if(!this.Contains(c))
						{
							best = c;
							best_distance = distance;
						}
					}
				}
			}

			if(best != null)
			{
				// Creates connection
				byte density = 100;
				if(scene.Settings.Game_mode != GameMode.Discover)
				{
					density = (byte)randomizer.NextInt(60, 110);
				}
				else
				{
					density = (byte)randomizer.NextInt(80, 110);
				}

				density = Math.Max(density, city.User.GetLowestDemandPrice(scene));
				this.AddNewDestination(city.User, new CityDestination(best, density, 1));
			}
		}

		// This searches for Resort cities with:
		// Has less than 5 connections per level
		// Search range @ city level * 1000 distance
		private void GetResort(City city, GameScene scene)
		{
			int best_distance = -1;
			City best = null;

			CHash16Bit randomizer = new CHash16Bit(scene.Session.GetSeed(city.Name.Original + scene.Session.Month.ToString(), 0x10000));
			
			// Connects to cities in the distance range
			int max_distance = 1000 * city.User.Level;
			if(city.User.Level > 5)
			{
				// Only the first branch can run, since any level above 10 is also above 5; levels
				// 6 and up get double range.
				max_distance *= 2;
			}
			else if(city.User.Level > 10)
			{
				max_distance *= 2;
			}


			for(int a = 0; a < scene.Cities.Count; a++)
			{
				City c = scene.Cities[a];
				// A resort is only a candidate while its interest list holds at most five cities
				// per level of the resort.
				if(c != city && c.Resort && c.User.Level >= 1 && c.User.Level * 5 >= c.User.Cities_interest.Count)
				{
					// Calculates distance between cities
					int distance = GetDistance(city, c);

					if(distance <= max_distance)
					{
						// Randomizes
						distance += randomizer.NextInt() % 1000;
						// Higher-level resorts are penalised, so with the lowest score winning,
						// smaller resorts are preferred.
						distance += c.User.Level * 1000;

						if(best == null || best_distance >= distance)
						{
							if(!this.Contains(c))
							{
								best = c;
								best_distance = distance;
							}
						}
					}
				}
			}

			if(best != null)
			{
				// Creates connection
				byte density = 100;
				if(scene.Settings.Game_mode != GameMode.Discover)
				{
					density = (byte)randomizer.NextInt(60, 110);
				}
				else
				{
					density = (byte)randomizer.NextInt(80, 110);
				}
				
				density = Math.Max(density, city.User.GetLowestDemandPrice(scene));
				this.AddNewDestination(city.User, new CityDestination(best, density, 1));
			}
			else
			{
				// Goes for a main city instead
				this.GetMainCity(city, scene);
			}
		}

		// Searches for important cities in the area
		private void GetMainCity(City city, GameScene scene)
		{
			int best_distance = -1;
			City best = null;

			// primary_city is the city looking for a destination
			// A city that isn't important searches from its first destination instead
			City primary_city = city;
			if(!city.User.Important && this.Items.Count > 0)
			{
				// From here on city is the search origin and primary_city the asking city; the new
				// destination is recorded under primary_city.User.
				city = this.Items[0].Destination;
			}

			// Distances are negated so the test becomes distance >= -limit; level 4 gives -1200,
			// doubled above level 5.
			int max_distance = -600 * Math.Max(city.User.Level - 2, 1);
			if(city.User.Level > 5)
			{
				max_distance *= 2;
			}
			else if(city.User.Level > 10)
			{
				max_distance *= 2;
			}

			CHash16Bit randomizer = new CHash16Bit(scene.Session.GetSeed(city.Name.Original + scene.Session.Month.ToString(), 0x10000));
			for(int a = 0; a < scene.Important_cities.Count; a++)
			{
				City c = scene.Important_cities[a];
				if(c != primary_city && c.User.Level >= 1)
				{
					// Calculates distance between cities
					int distance = -GetDistance(city, c);
					
					if(distance >= max_distance)
					{
						// Randomizes
						distance = randomizer.NextInt() % 1000;
						distance += c.User.Level * 1000;

						// Capitals are prioritized
						if(c.Capital)
						{
							if(c.Country_id == city.Country_id)
							{
								distance += 1000; // An extra boost for capitals from the same country
							}

							distance += 1000; // A boost for capital cities
						}

						// Unlike the other searches, the highest score wins here, favouring
						// higher-level cities and capitals.
						if(best == null || best_distance <= distance)
						{
							if(!this.Contains(c))
							{
								best = c;
								best_distance = distance;
							}
						}
					}
				}
			}

			if(best != null)
			{
				// Creates connection
				byte density = 100;
				if(scene.Settings.Game_mode != GameMode.Discover)
				{
					density = (byte)randomizer.NextInt(60, 110);
				}
				else
				{
					density = (byte)randomizer.NextInt(80, 110);
				}

				density = Math.Max(density, primary_city.User.GetLowestDemandPrice(scene));
				this.AddNewDestination(primary_city.User, new CityDestination(best, density, 1));
			}
			else
			{
				// Goes for a near city instead
				this.GetNearCity(primary_city, scene);
			}
		}

		// Sum of the X and Y coordinate differences, multiplied by 100
		public static int GetDistance(City a, City b)
		{
			// First checks X, so because of the planet, when the cities are near the 180 x axis cutoff
			decimal dx = Math.Abs(a.Location.X - b.Location.X);
			// Longitude wraps at 180, so 170 and -170 are 20 apart instead of 340.
			if(dx > 180)
			{
				dx = 360 - dx;
			}

			decimal dy = Math.Abs(a.Location.Y - b.Location.Y);
			// Coordinate units times 100, e.g. dx 3 and dy 4 give 700.
			return (int)((dx + dy) * 100);
		}

		private bool Contains(City city)
		{
			for(int a = 0; a < this.Items.Count; a++)
			{
				if(this.Items[a].Destination == city)
				{
					return true;
				}
			}

			return false;
		}
		
		private void AddNewDestination(CityUser city, CityDestination destination)
		{
			this.Items.Add(destination);
			lock(destination.Destination.User.Cities_interest)
			{
				// AddSingle adds only if not already present, so a repeated destination does not
				// duplicate the interest entry.
				destination.Destination.User.Cities_interest.AddSingle(city);

				// Interest lists are kept in City_id order after each insert.
				destination.Destination.User.Cities_interest.Sort((a, b) => a.City.City_id < b.City.City_id);
			}
		}

		/* -------- */
		/* Managers */
		public void GetData(SavingHeader header, SavingStream stream)
		{
			stream += this.progress_last;
			stream += this.Items.Count;
			
			for(int a = 0; a < this.Items.Count; a++)
			{
				this.Items[a].GetData(header, stream);
			}
		}

		public void SetData(CityUser city, SavingHeader header, ReadingStream stream, GameScene scene)
		{
			// Saves from before 0.1.4 hold no progress_last, so the field is only read from newer
			// headers.
			if(header.Version_game >= new PriraVio.Utility.Version(0, 1, 4))
			{
				this.progress_last = (decimal)stream;
			}

			// Back-links from earlier destinations are dropped before Items is cleared so the
			// other cities do not keep stale interest entries.
			for(int a = 0; a < this.Items.Count; a++)
			{
				this.Items[a].Destination.User.Cities_interest.Remove(city);
			}

			this.Items.Clear();

			int l = (int)stream;
			for(int a = 0; a < l; a++)
			{
				// Going through AddNewDestination rebuilds each destination's interest link as
				// entries load.
				this.AddNewDestination(city, new CityDestination(header, stream, scene));
			}
		}
	}
}
