/*
 * Holds one company's hub in one city: its level, a vehicle list whose capacity grows with the
 * level, and a fixed array of building slots. Buildings are placed, upgraded and sold by slot
 * index; each change removes or reapplies the building's buffs and then recalculates the city's
 * tourism. Money queries combine hub maintenance per level with each building's upkeep, while
 * vehicle statistics are summed or averaged across the vehicles. Saving writes city, level, slot
 * count and each occupied slot; loading reads them back in that order and registers the hub with
 * its city.
 */
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.Users;
using static IXVIRO.Data.MainData;
using PriraVio.Utility;
using Version = PriraVio.Utility.Version;
using JALVOTRO.Utility;

namespace IXVIRO.GameWorld
{
	public class Hub
	{
		#region Data
		public ushort Company { get; private set; }

		public ushort City { get; private set; }

		public ushort Level { get; private set; }

		public GrowArray<VehicleBaseUser> Vehicles { get; private set; }

		public HubManager Manager { get; private set; }

		public CityBuilding[] Buildings { get; private set; }

		public int Longitude { get; private set; }
		#endregion

		#region Informational
		/// <summary>
		/// Capacity of the backing array, set at construction and changed by LevelUp and LevelDown,
		/// not the number of vehicles held.
		/// </summary>
		public int Max_vehicles => Vehicles.Items.Length;

		public int Space => Max_vehicles - Vehicles.Count;
		#endregion

		#region Construction
		public Hub(City city, Company company)
		{
			Company = company.ID;
			City = city.City_id;
			Level = 1;
			// Level 1 capacity, the same Hub_max_vehicles * Level rule that LevelUp and SetData
			// apply.
			Vehicles = new(Defaults.Hub_max_vehicles);
			Longitude = (int)city.Location.X;
			// The slot count is fixed here from the city's capacity; every building method indexes
			// this array by a byte slot.
			Buildings = new CityBuilding[city.User.Capacity];
		}

		public Hub(Company company, SavingHeader header, ReadingStream stream, GameScene scene)
		{
			Company = company.ID;
			SetData(header, stream, scene);
		}
		#endregion

		#region Public
		public bool HasBuilding(BuildingEntity entity)
		{
			for(int i = 0; i < Buildings.Length; ++i)
			{
				if(Buildings[i] != null && Buildings[i].Entity == entity)
					return true;
			}
			return false;
		}

		public byte GetSlot(BuildingEntity entity, GameScene scene)
		{
			// Integer division unlocks slots gradually, e.g. city level 12 with a lock step of 5
			// gives 2 usable slots; cheats, or a result above the array length, open every slot.
			int max = scene.Cities[City].User.Level / Defaults.City_buildings_lock;
			if(scene.Session.Companies[Company].Cheats || max > Buildings.Length)
				max = Buildings.Length;
			// A slot already holding this entity wins, so buying it again targets that slot for an
			// upgrade; otherwise the first empty slot is used, and byte.MaxValue means none is
			// free.
			for(byte i = 0; i < max; ++i)
			{
				if(Buildings[i] != null && Buildings[i].Entity == entity)
					return i;
			}
			for(byte i = 0; i < max; ++i)
			{
				if(Buildings[i] == null)
					return i;
			}
			return byte.MaxValue;
		}

		public void Destroy(Company company, GameScene scene)
		{
			// Level drops to 0 first, so GetUpkeep afterwards counts no hub maintenance.
			Level = 0;
			for(int i = 0; i < Buildings.Length; ++i)
			{
				if(Buildings[i] != null)
					SellBuilding(company, (byte)i, scene);
			}
		}

		public long GetUpkeep()
		{
			long upkeep = Level * Defaults.Hub_maintenance;
			for(int i = 0; i < Buildings.Length; ++i)
			{
				if(Buildings[i] != null)
					upkeep += Buildings[i].Entity.Upkeep * Buildings[i].Level;
			}
			return upkeep;
		}

		public void BuyBuilding(Company company, BuildingEntity entity, byte slot, long price, GameScene scene)
		{
			// The price is charged only when a building is placed or upgraded; any other case
			// returns before charging.
			if(Buildings[slot] == null)
			{
				Buildings[slot] = new CityBuilding(entity);
				Buildings[slot].ApplyBuffs(this, scene);
			}
			else if(Buildings[slot].Entity == entity && Buildings[slot].Can_upgrade)
			{
				// Buffs are removed before the upgrade and reapplied after it, so they match the
				// new level instead of stacking.
				Buildings[slot].RemoveBuffs(this, scene);
				Buildings[slot].Upgrade();
				Buildings[slot].ApplyBuffs(this, scene);
			}
			else
				return;

			// Tourism is recomputed after every change to the slots.
			scene.Cities[City].User.GetTourism(scene);
			company.AddExpenseHubs(-price);
		}

		public void SellBuilding(Company company, byte slot, GameScene scene)
		{
			if(Buildings[slot] == null)
				return;

			Buildings[slot].RemoveBuffs(this, scene);
			Buildings[slot] = null;

			scene.Cities[City].User.GetTourism(scene);
		}

		public void SetManager(HubManager manager)
		{
			Manager = manager;
		}

		public int CalculateBuildings()
		{
			int buildings = 0;
			for(int i = 0; i < Buildings.Length; ++i)
			{
				if(Buildings[i] != null)
					++buildings;
			}
			return buildings;
		}

		public void LevelUp()
		{
			Level += 1;
			// Capacity becomes Hub_max_vehicles * Level, e.g. level 3 gives three times the base.
			Vehicles.EnsureCapacity(Defaults.Hub_max_vehicles * Level);
		}

		public void LevelDown()
		{
			Level -= 1;
			// A smaller array is built for the lower level and the existing vehicles are copied
			// into it.
			GrowArray<VehicleBaseUser> vehicles = new GrowArray<VehicleBaseUser>(Defaults.Hub_max_vehicles * Level);
			vehicles.Add(Vehicles);
			Vehicles = vehicles;
		}

		public long GetBuyoutPrice(GameScene scene)
		{
			long price = 0;
			// Base hub price plus the cost of each level, vehicle prices, and each building's cost
			// times its level; the total is then scaled by the buyout percent and inflation, and
			// the long cast truncates.
			price += Defaults.Hub_level_cost * Level + Defaults.Hub_price;
			for(int i = 0; i < Vehicles.Count; ++i)
				price += Vehicles[i].Entity_base.Price;
			for(int i = 0; i < Buildings.Length; ++i)
			{
				if(Buildings[i] != null)
					price += Buildings[i].Level * Buildings[i].Entity.Cost;
			}
			return (long)(price * Defaults.Buyout_percent * scene.Session.GetInflationAdjust());
		}

		public long GetNextLevelPrice(Session session)
		{
			// The cost grows with the current level: a level 3 hub costs 3 * Hub_level_cost before
			// the price adjustment.
			return (long)(Defaults.Hub_level_cost * Level * session.GetPriceAdjust());
		}

		public long GetExpenses()
		{
			return GetUpkeep();
		}

		public long GetEfficiency()
		{
			// Efficiency is averaged per vehicle, so an empty hub returns 0 instead of dividing by
			// zero; throughput below is summed.
			if(Vehicles.Count == 0)
				return 0;
			long efficiency = 0;
			for(int i = 0; i < Vehicles.Count; ++i)
				efficiency += Vehicles[i].Efficiency.GetCurrentMonth();
			return efficiency / Vehicles.Count;
		}

		public long GetEfficiency(DateOffset offset)
		{
			if(Vehicles.Count == 0)
				return 0;
			long efficiency = 0;
			for(int i = 0; i < Vehicles.Count; ++i)
				efficiency += Vehicles[i].Efficiency.Get(offset);
			return efficiency / Vehicles.Count;
		}

		public long GetThroughput()
		{
			long throughput = 0;
			for(int i = 0; i < Vehicles.Count; ++i)
				throughput += Vehicles[i].Throughput.GetCurrentMonth();
			return throughput;
		}

		public long GetThroughput(DateOffset offset)
		{
			long throughput = 0;
			for(int i = 0; i < Vehicles.Count; ++i)
				throughput += Vehicles[i].Throughput.Get(offset);
			return throughput;
		}

		public long GetNextLevelExpenses()
		{
			// Adds one level's maintenance; building upkeep stays the same.
			return GetExpenses() + Defaults.Hub_maintenance;
		}

		public long GetPreviousLevelExpenses()
		{
			return GetExpenses() - Defaults.Hub_maintenance;
		}

		public bool Full()
		{
			// True exactly when Space is 0.
			return Vehicles.Count == Vehicles.Items.Length;
		}

		public void ChangeCompany(Company company)
		{
			Company = company.ID;
		}

		public long GetBalance()
		{
			// Starts from the current expenses, negated, then adds each vehicle's balance.
			long balance = -GetExpenses();
			for(int i = 0; i < Vehicles.Count; ++i)
				balance += Vehicles[i].Balance.GetCurrentMonth();
			return balance;
		}

		public long GetBalance(DateOffset offset)
		{
			long balance = -GetExpenses();
			for(int i = 0; i < Vehicles.Count; ++i)
				balance += Vehicles[i].Balance.Get(offset);
			return balance;
		}

		public long GetQuarterAverage()
		{
			long balance = -GetExpenses();
			for(int i = 0; i < Vehicles.Count; ++i)
				balance += Vehicles[i].Balance.GetQuarterAverage();
			return balance;
		}

		public long GetQuarterAverageEfficiency()
		{
			if(Vehicles.Count == 0)
				return 0;
			long throughput = 0;
			for(int i = 0; i < Vehicles.Count; ++i)
				throughput += Vehicles[i].Efficiency.GetQuarterAverage();
			return throughput / Vehicles.Count;
		}

		public long GetQuarterAverageThroughput()
		{
			long throughput = 0;
			for(int i = 0; i < Vehicles.Count; ++i)
				throughput += Vehicles[i].Throughput.GetQuarterAverage();
			return throughput;
		}

		public bool Exists(BuildingEntity entity)
		{
			for(int i = 0; i < Buildings.Length; ++i)
			{
				if(Buildings[i] != null && Buildings[i].Entity == entity)
					return true;
			}
			return false;
		}
		#endregion

		#region Saving & Loading
		public void GetData(SavingHeader header, SavingStream stream)
		{
			// The field order must match SetData: city, level, slot count, then a presence flag
			// per slot followed by that building's data.
			stream += City;
			stream += Level;

			stream += Buildings.Length;
			for(int i = 0; i < Buildings.Length; ++i)
			{
				if(Buildings[i] == null)
					stream += false;
				else
				{
					stream += true;
					Buildings[i].GetData(header, stream);
				}
			}
		}

		private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
		{
			City = (ushort)stream;
			// Loading adds the hub to the city's hub list.
			scene.Cities[City].User.Hubs.Add(this);
			Longitude = (int)scene.Cities[City].Location.X;
			Level = (ushort)stream;
			Vehicles = new(Defaults.Hub_max_vehicles * Level);
			// Saves from this version or older hold no building data, so the slots are sized from
			// the city's capacity and left empty.
			if(header.Version_game <= new Version(0, 2, 28))
				Buildings = new CityBuilding[scene.Cities[City].User.Capacity];
			else
			{
				Buildings = new CityBuilding[(int)stream];
				for(int i = 0; i < Buildings.Length; ++i)
				{
					if((bool)stream)
						Buildings[i] = new CityBuilding(header, stream, scene);
				}
			}
		}
		#endregion
	}
}
