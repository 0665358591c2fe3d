/*
 * Tracks what a company has spent on vehicles, both per transport kind and per
 * VehicleCompanyEntity, along with a count of additions per vehicle entity. Buy and Sell move the
 * kind totals and the matching VehicleCompany record. Recalculate rebuilds both from the company's
 * current fleet, keeps each record's recorded peak, and keeps records for entities no longer in
 * the fleet. Saving writes the four totals, the VehicleCompany records and then the additions.
 * Loading reads Spent_max only for saves from 1.1.0 on, and additions only from 0.2.0 on.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using JALVOTRO.Utility;
using PriraVio.Utility;
using Version = PriraVio.Utility.Version;

namespace IXVIRO.GameWorld;

public class CompanyLoyalty {
	private GrowArray<VehicleCompany> companies;
	private GrowArray<InventoryAdditions> additions;

	private long road_vehicles;
	private long trains;
	private long planes;
	private long ships;

	public long Road_vehicles {
		get {
			return road_vehicles;
		}
	}
	public long Trains {
		get {
			return trains;
		}
	}
	public long Planes {
		get {
			return planes;
		}
	}
	public long Ships {
		get {
			return ships;
		}
	}

	public CompanyLoyalty() {
		companies = new GrowArray<VehicleCompany>(8);
		additions = new GrowArray<InventoryAdditions>(8);
	}

	public CompanyLoyalty(SavingHeader header, ReadingStream stream, GameScene scene) {
		SetData(header, stream, scene);
	}

	/// <summary>
	/// Linear search; an entity with no entry has 0 additions.
	/// </summary>
	public int GetAdditions(VehicleBaseEntity entity) {
		for (int j = 0; j < additions.Count; j++) {
			if (additions[j].Entity == entity) {
				return additions[j].Additions;
			}
		}
		return 0;
	}

	/// <summary>
	/// Any entity that is not a plane, ship or road vehicle is counted as a train.
	/// </summary>
	public void Buy(VehicleBaseEntity entity) {
		if (entity is PlaneEntity) {
			planes += entity.Price;
		}
		else if (entity is ShipEntity) {
			ships += entity.Price;
		}
		else if (entity is RoadVehicleEntity) {
			road_vehicles += entity.Price;
		}
		else {
			trains += entity.Price;
		}
		VehicleCompanyEntity c = entity.Company.Entity;
		// Updates an existing record, or adds a new one with one vehicle and with Spent and
		// Spent_max both set to the price.
		for (int i = 0; i < companies.Count; i++) {
			if (companies[i].Entity == c) {
				companies.Items[i].ChangeSpent(entity.Price);
				companies.Items[i].vehicles += 1;
				return;
			}
		}
		companies.Add(new VehicleCompany(c, entity.Price));
	}
	public void Sell(VehicleBaseEntity entity) {
		if (entity is PlaneEntity) {
			planes -= entity.Price;
		}
		else if (entity is ShipEntity) {
			ships -= entity.Price;
		}
		else if (entity is RoadVehicleEntity) {
			road_vehicles -= entity.Price;
		}
		else {
			trains -= entity.Price;
		}
		// With no matching record only the kind total drops; ChangeSpent keeps Spent from going
		// below 0 and leaves Spent_max unchanged.
		VehicleCompanyEntity c = entity.Company.Entity;
		for (int i = 0; i < companies.Count; i++) {
			if (companies[i].Entity == c) {
				companies.Items[i].ChangeSpent(-entity.Price);
				companies.Items[i].vehicles -= 1;
				return;
			}
		}
	}
	public long GetSpent(VehicleCompanyEntity entity) {
		for (int i = 0; i < companies.Count; i++) {
			if (companies[i].Entity == entity) {
				return companies[i].Spent_max;
			}
		}
		return 0;
	}
	public int GetVehicles(VehicleCompanyEntity entity) {
		for (int i = 0; i < companies.Count; i++) {
			if (companies[i].Entity == entity) {
				return companies[i].vehicles;
			}
		}
		return 0;
	}

	public void AddVehicles(VehicleBaseEntity entity, int amount) {
		for (int i = 0; i < additions.Count; i++) {
			if (additions[i].Entity == entity) {
				additions.Items[i].Increase(amount);
				return;
			}
		}
		// A new entry truncates amount to a ushort, while later increases go through Increase and
		// its limit check.
		additions.Add(new InventoryAdditions(entity,(ushort)amount));
	}

	public void Recalculate(Company company) {
		// The old records are kept so their peaks can be carried over once the fleet has been
		// re-bought.
		GrowArray<VehicleCompany> last_companies = companies;

		companies = new GrowArray<VehicleCompany>(8);
		this.road_vehicles = 0;
		this.trains = 0;
		this.planes = 0;
		this.ships = 0;

		// Re-buying every current vehicle rebuilds the totals, the Spent values and the vehicle
		// counts from scratch.
		for (int i = 0; i < company.Road_vehicles; i++) {
			Buy(company.GetRoadVehicle(i).Entity);
		}
		for (int i = 0; i < company.Trains; i++) {
			Buy(company.GetTrain(i).Entity);
		}
		for (int i = 0; i < company.Planes; i++) {
			Buy(company.GetPlane(i).Entity);
		}
		for (int i = 0; i < company.Ships; i++) {
			Buy(company.GetShip(i).Entity);
		}

		// Iterates backwards so RemoveAt does not skip entries. A matched record gets its old
		// Spent_max back, even if that is lower than the new Spent.
		for (int i = last_companies.Count - 1; i >= 0; i--) {
			for (int j = 0; j < companies.Count; j++) {
				if (companies[j].Entity == last_companies[i].Entity) {
					companies.Items[j].OverrideSpentMax(last_companies[i].Spent_max);
					last_companies.RemoveAt(i);
					break;
				}
			}
					
		}				
		// Records of entities absent from the current fleet are appended as they were, with their
		// old Spent and vehicle counts.
		if (last_companies.Count > 0) {
			companies.Add(last_companies);
		}
	}

	public void GetData(SavingHeader header, SavingStream stream) {
		stream += this.road_vehicles;
		stream += this.trains;
		stream += this.planes;
		stream += this.ships;


		stream += companies.Count;
		for (int i = 0; i < companies.Count; i++) {
			header.SaveEntity(stream, companies[i].Entity);
			stream += companies[i].Spent;
			stream += companies[i].vehicles;
			stream += companies[i].Spent_max;
		}

		stream += additions.Count;
		for (int i = 0; i < additions.Count; i++) {
			header.SaveEntity(stream, additions[i].Entity);
			stream += additions[i].Additions;
		}
	}
	private void SetData(SavingHeader header, ReadingStream stream, GameScene scene) {
		this.road_vehicles = (long)stream;
		this.trains = (long)stream;
		this.planes = (long)stream;
		this.ships = (long)stream;


		// Each list is prefixed by its count, matching GetData.
		int count = (int)stream;
		companies = new GrowArray<VehicleCompany>(8);
		companies.EnsureCapacity(count);
		for (int i = 0; i < count; i++) {
			// A record whose entity fails to load is dropped, but its fields are still read so the
			// stream stays aligned.
			VehicleCompanyEntity e = header.LoadEntity<VehicleCompanyEntity>(stream);
			long spent = (long)stream;
			int vehicles = (int)stream;
			if (e != null) {
				companies.Add(new VehicleCompany(e,spent,vehicles));
			}
			if (header.Version_game >= new Version(1,1,0)) {
				if (e == null) {
					// Read and discarded only to keep the stream position correct.
					long max = (long)stream;
				}
				else {
					// Applies to the record added just above, since e is not null here.
					companies.Items[companies.Count - 1].OverrideSpentMax((long)stream);
				}
			}
		}

		additions = new GrowArray<InventoryAdditions>(8);
		// Saves older than 0.2.0 hold no additions, so the list stays empty.
		if (header.Version_game < new Version(0, 2, 0)) {
			return;
		}
		count = (int)stream;
		for (int i = 0; i < count; i++) {
			VehicleBaseEntity? e = header.LoadEntity<VehicleBaseEntity>(stream);
			ushort amount = (ushort)stream;
			if (e != null) {
				additions.Add(new InventoryAdditions(e,amount));
			}
		}
	}

	/// <summary>
	/// Being a struct, it has to be changed in its storage slot; the callers here write through
	/// Items[i] for that.
	/// </summary>
	private struct VehicleCompany {
		public VehicleCompanyEntity Entity { readonly get; private set; }
		public long Spent { readonly get; private set; }
		public long Spent_max { readonly get; private set; }
		public int vehicles;

		public VehicleCompany(VehicleCompanyEntity entity, long spent, int vehicles = 1) {
			Entity = entity;
			Spent = spent;
			Spent_max = spent;
			this.vehicles = vehicles;
		}
		/// <summary>
		/// Spent is clamped at 0 and Spent_max follows the peak. With Spent 100 and max 150, adding
		/// 80 gives 180 and a max of 180, and subtracting 300 after that gives 0 with the max still
		/// 180.
		/// </summary>
		public void ChangeSpent(long amount) {
			Spent += amount;
			if (Spent < 0) {
				Spent = 0;
			}
			else if (Spent > Spent_max) {
				Spent_max = Spent;
			}
		}
		public void OverrideSpentMax(long amount) {
			Spent_max = amount;
		}
	}
	private struct InventoryAdditions {
		public VehicleBaseEntity Entity { get; private set; }
		public ushort Additions { get; private set; }

		public InventoryAdditions(VehicleBaseEntity entity, ushort additions = 1) {
			Entity = entity;
			Additions = additions;
		}

		/// <summary>
		/// The sum must stay below ushort.MaxValue, otherwise nothing is added: 65530 plus 10
		/// leaves 65530.
		/// </summary>
		public void Increase(int amount) {
			if (Additions + amount < ushort.MaxValue) {
				Additions = (ushort)(Additions + amount);
			}
		}
	}
}
