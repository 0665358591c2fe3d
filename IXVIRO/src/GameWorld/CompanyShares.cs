/*
 * Models a company's shares as a fixed array of slots holding the owning company's ID, or
 * ushort.MaxValue when a slot is unowned. Owner changes go through SetOwner, which adds this
 * company to the new owner's Shares_owned list, recomputes the price modifiers and removes this
 * company from the old owner's list. Buy and sell prices scale the company value by a modifier
 * that grows with the number of owned slots, plus the sell value of its stakes in other companies.
 * Slots unlock as the company ages, and the owner gets access one step before others.
 */
using IXVIRO.Data;
using JALVOTRO.Utility;
using PriraVio.Utility;
using Version = PriraVio.Utility.Version;

namespace IXVIRO.GameWorld;

public class CompanyShares {
	private Company company;

	/// <summary>
	/// IDs here are used as indexes into Session.Companies.
	/// </summary>
	public ushort[] Owners { get; private set; }
	public decimal Modifier { get; private set; }
	public decimal Modifier_sell { get; private set; }
	public GrowArray<Company> Shares_owned { get; private set; }
	public byte Dividends { get; private set; }

	public int Unlocked {
		get {
			return company.Age / MainData.Defaults.Shares_unlock_months;
		}
	}
	/// <summary>
	/// One slot fewer than Unlocked: with Shares_unlock_months 12 and age 30, the owner may use 2
	/// slots and others 1.
	/// </summary>
	public int Unlocked_for_all {
		get {
			return (company.Age / MainData.Defaults.Shares_unlock_months) - 1;
		}
	}
	public int Shares_total {
		get {
			return Owners.Length * MainData.Defaults.Shares_buy_amount;
		}
	}

	public CompanyShares(Company company) {
		this.company = company;

		Modifier = 0;
		Modifier_sell = 0;
		Shares_owned = new GrowArray<Company>(2);
		Owners = new ushort[MainData.Defaults.Shares_buy_steps];
		for (int i = 0; i < Owners.Length; i++) {
			Owners[i] = ushort.MaxValue;
		}
		// Stored as a whole percent in a byte, so 0.05 becomes 5 and fractions of a percent are
		// cut off.
		Dividends = (byte)(MainData.Defaults.Shares_dividends * 100);
		CalculateModifier();
	}

	public void TransferShares(Company to, GameScene scene) {
		// Runs from the end because each SetOwner call removes the target company from this
		// company's own Shares_owned list.
		for (int i = Shares_owned.Count - 1; i >= 0; i--) {
			Shares_owned[i].Shares.TransferShares(company, to, scene);
		}
		Shares_owned.Clear();
	}
	private void TransferShares(Company from, Company to, GameScene scene) {
		for (int i = 0; i < Owners.Length; i++) {
			if (Owners[i] == from.ID) {
				SetOwner(to, i, scene);
			}
		}
	}

	public void SetOwner(Company? company, int index, GameScene scene) {
		ushort before = Owners[index];
		if (company == null) {
			Owners[index] = ushort.MaxValue;
		}
		else {
			Owners[index] = company.ID;
			company.Shares.Shares_owned.AddSingle(this.company);
		}
		CalculateModifier();
		ushort after = company == null ? ushort.MaxValue : company.ID;
		// A previously unowned slot needs no cleanup. Otherwise the old owner loses its whole
		// entry even if it still holds other slots, and InformOwners adds the entry back for every
		// remaining owner.
		if (before < ushort.MaxValue) {
			if (before != after) {
				scene.Session!.Companies[before].Shares.Shares_owned.Remove(this.company);
				InformOwners(scene);
			}
		}
	}

	public long GetSharePrice(Company company, GameScene scene) {
		long owns = 0;
		for (int i = 0; i < Owners.Length; i++) {
			if (Owners[i] == company.ID) {
				owns++;
			}
		}
		// Uses the sell price of one block without nested holdings, multiplied by the number of
		// slots the company holds.
		return GetShareSellPrice(scene, false) * owns;
	}
	public long GetSharePrice(GameScene scene, bool full = true) {
		return (long)(GetSingleSharePrice(scene, full) * MainData.Defaults.Shares_buy_amount);
	}
	/// <summary>
	/// Example: value 1,000,000, 2 of 4 slots owned and Shares_bought_modifier 0.1 give Modifier
	/// 0.2, so 1,200,000. With Shares_buy_amount 100 that is divided by 400, giving 3000, but never
	/// less than Shares_min_price.
	/// </summary>
	public long GetSingleSharePrice(GameScene scene, bool full = true) {
		decimal value = company.GetValue(scene) * (1 + Modifier);

		if (full) {
			for (int i = 0; i < Shares_owned.Count; i++) {
				// Nested lookups pass full as false, so only one level of cross-holdings is
				// followed.
				value += Shares_owned[i].Shares.GetSharePrice(company, scene);
			}
		}

		value /= MainData.Defaults.Shares_buy_amount * Owners.Length;

		return Math.Max((long)value, MainData.Defaults.Shares_min_price);
	}
	public long GetShareSellPrice(GameScene scene, bool full = true) {
		// The sell price of a block is reduced by Shares_tax.
		return (long)(GetSingleShareSellPrice(scene, full) * MainData.Defaults.Shares_buy_amount * (1 - MainData.Defaults.Shares_tax));
	}
	public long GetSingleShareSellPrice(GameScene scene, bool full = true) {
		// Modifier_sell is one step below Modifier, so it is negative when no slot is owned.
		decimal value = company.GetValue(scene) * (1 + Modifier_sell);

		if (full) {
			for (int i = 0; i < Shares_owned.Count; i++) {
				value += Shares_owned[i].Shares.GetSharePrice(company, scene);
			}
		}

		value /= MainData.Defaults.Shares_buy_amount * Owners.Length;

		return Math.Max((long)value, MainData.Defaults.Shares_min_price);
	}

	public decimal GetDividends() {
		return Dividends / (decimal)100f;
	}
	public void SetDividends(decimal dividends) {
		Dividends = (byte)(dividends * 100);
	}
	public decimal GetDividends(Company company) {
		int counter = 0;
		for (int i = 0; i < Owners.Length; i++) {
			if (Owners[i] < ushort.MaxValue && Owners[i] == company.ID) {
				counter++;
			}
		}
		// This owner's fraction of the slots times the dividend rate.
		return (decimal)counter / (decimal)Owners.Length * GetDividends();
	}
	/// <summary>
	/// Counts owned slots other than those the company holds itself.
	/// </summary>
	public float GetDividendsTotal() {
		int counter = 0;
		for (int i = 0; i < Owners.Length; i++) {
			if (Owners[i] < ushort.MaxValue && Owners[i] != company.ID) {
				counter++;
			}
		}
		return (float)counter / (float)Owners.Length * (float)GetDividends();
	}
	public float GetOwnedBy(Company company) {
		int counter = 0;
		for (int i = 0; i < Owners.Length; i++) {
			if (Owners[i] == company.ID) {
				counter++;
			}
		}
		return (float)counter / (float)Owners.Length;
	}

	/// <summary>
	/// Checks only the first Unlocked slots for a free one. Once every slot is owned, buying stays
	/// possible unless a single company holds them all.
	/// </summary>
	public bool OwnerCanBuy() {
		for (int i = 0; i < Owners.Length && i < Unlocked; i++) {
			if (Owners[i] == ushort.MaxValue) {
				return true;
			}
		}
		return AllAreOwned() && !AllAreOwnedBySingleCompany();
	}
	public bool CanBuy() {
		for (int i = 0; i < Owners.Length && i < Unlocked_for_all; i++) {
			if (Owners[i] == ushort.MaxValue) {
				return true;
			}
		}
		return AllAreOwned() && !AllAreOwnedBySingleCompany();
	}

	public bool AllAreOwned() {
		for (int i = 0; i < Owners.Length; i++) {
			if (Owners[i] == ushort.MaxValue) {
				return false;
			}
		}
		return true;
	}
	public bool AllAreOwnedBySingleCompany() {
		for (int i = 0; i < Owners.Length; i++) {
			if (Owners[i] == ushort.MaxValue || Owners[i] != Owners[0]) {
				return false;
			}
		}
		return true;
	}

	public void CalculateModifier() {
		Modifier = 0;
		Modifier_sell = 0;
		for (int i = 0;i < Owners.Length; i++) {
			if (Owners[i] < ushort.MaxValue) {
				Modifier++;
				Modifier_sell++;
			}
		}
		// Example: 3 of 4 slots owned with modifier 0.1 give Modifier 0.3 and Modifier_sell 0.2.
		Modifier_sell = (Modifier_sell - 1) * MainData.Defaults.Shares_bought_modifier;
		Modifier *= MainData.Defaults.Shares_bought_modifier;
	}

	public void InformOwners(GameScene scene) {
		for (int i = 0; i < Owners.Length; i++) {
			if (Owners[i] < ushort.MaxValue) {
				scene.Session!.Companies[Owners[i]].Shares.Shares_owned.AddSingle(this.company);
			}
		}
	}

	public void GetData(SavingHeader header, SavingStream stream) {
		stream += Owners.Length;
		for (int i = 0; i < Owners.Length; i++) {
			stream += Owners[i];
		}
		stream += this.Dividends;
	}
	public void SetData(SavingHeader header, ReadingStream stream, GameScene scene) {
		// The slot count comes from the save and not from the defaults.
		Owners = new ushort[(int)stream];
		for (int i = 0; i < Owners.Length; i++) {
			Owners[i] = (ushort)stream;
		}
		// Saves older than 1.1.4 hold no dividend byte and get the default.
		if (header.Version_game >= new Version(1,1,4)) {
			Dividends = (byte)stream;
		}
		else {
			Dividends = (byte)(MainData.Defaults.Shares_dividends * 100);
		}
		// The modifiers are not saved, so they are recomputed from the loaded owners.
		CalculateModifier();
	}
}
