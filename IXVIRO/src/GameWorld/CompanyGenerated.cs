/*
 * Builds AI company identities from values drawn from a CHash16Bit seeded by the session. Generate
 * picks the country, logo, colors, an optional sub-name and the company type, and rarely takes a
 * past-play record instead. The display name is not stored: each read of Name rebuilds it from a
 * localized template, with {country} replaced by the sub-name or by the country's translated name.
 * Candidate names are checked against companies already in the session. Saving writes the template
 * key, country id, type byte, colors, optional sub-name and logo name, and loading reads them back
 * in that order.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using JALVOTRO.Utility;
using PriraVio.DefReader;
using PriraVio.Utility;
using Version = PriraVio.Utility.Version;

namespace IXVIRO.GameWorld;

public class CompanyGenerated : ICompanyInfo {
	private Country country;
	private string name_gen;
	private string? sub_company;

	public CompanyType Company_type { get; private set; }
	public Color Color_main { get; private set; }
	public Color Color_secondary { get; private set; }
	public int Logo { get; private set; }

	/// <summary>
	/// Rebuilt on every read, so the result follows the current Localization.Language.
	/// </summary>
	public string Name {
		get {
			return GenerateName();
		}
	}



	public CompanyGenerated(Country country, string name_gen, string? sub_company, CompanyType company_type, Color color_main, Color color_secondary, int logo) {
		this.country = country;
		this.name_gen = name_gen;
		this.sub_company = sub_company;
		Company_type = company_type;
		Color_main = color_main;
		Color_secondary = color_secondary;
		Logo = logo;
	}



	public CompanyGenerated(SavingHeader header, ReadingStream stream, GameScene scene) {
		SetData(header,stream,scene);
	}



	public static CompanyGenerated Generate(Session session, Country? country = null, CompanyType? company_type = null) {
		// The seed includes the current company count, so each new company in a session starts
		// from a different hash.
		CHash16Bit hash = new CHash16Bit(session.Companies.Count + session.GetSeed("c", 1024));

		// Past-play records are only considered when the country was left for this method to pick.
		bool random_country_needed = country == null;
		country ??= GetCountry(hash,session);
		// Reseeds with the chosen country's name mixed in, so the remaining picks depend on the
		// country.
		hash = new CHash16Bit(session.Companies.Count + session.GetSeed(country.Name.Original,2048) + hash.NextInt());

		int logo = hash.NextInt() % MainData.Logos_back.Length;
		Color color_main = Color.White;
		// The main color stays white unless the draw exceeds 0.3.
		if (hash.NextFloat() > 0.3f) {
			color_main = GetRandomColor(hash,240);
		}
		string? sub = null;
		if (hash.NextFloat(0f, 1f) > 0.5f) {
			sub = Localization.Company_name_gen_input.Values[hash.NextInt(0, Localization.Company_name_gen_input.Values.Count-1)].name;
		}

		// Needs both a randomly picked country and a draw above 0.975 before a past play is looked
		// up.
		if (random_country_needed && hash.NextFloat(0f,1f) > 0.975f) {
			DefValueArray? story = PastPlays.GetPastPlay(session,hash);
			if (story != null) {
				// If reading the story throws, the catch swallows it and generation continues with
				// the normal path below.
				try {
					string name = story.Name;
					color_main = story.GetColor("color_main",color_main);
					Color color_secondary = story.GetColor("color_secondary",GetRandomColor(hash,200));
					logo = MainData.GetLogo(story.GetString("icon", MainData.Logos_front[logo].Name));
					country = session.Scene.GetCountry(story.GetString("country","LT"));
					if (company_type != null) {
						// An empty name_gen marks a past-play company, and its full name travels
						// in sub_company; see GenerateName.
						return new CompanyGenerated(country,"",name,company_type.Value,color_main,color_secondary,logo);
					}
					else {
						return new CompanyGenerated(country, "", name, CompanyType.All, color_main, color_secondary, logo);
					}
				}
				catch {

				}
			}
		}

		string name_gen;

		if (company_type != null) {
			name_gen = GetName(hash,country,session,company_type.Value,ref sub);
			return new CompanyGenerated(country,name_gen,sub,company_type.Value,color_main,GetRandomColor(hash,200),logo);
		}
		else {
			// Each branch falls through when its vehicle kind is disabled in the settings. For
			// example, 75 gives Planes, or Road_vehicles if planes are off, while 5 gives All.
			// Trains are only reachable through All.
			int value = hash.NextInt() % 100;
			if (value > 60 && session.Scene.Settings.Planes()) {
				name_gen = GetName(hash, country, session, CompanyType.Planes, ref sub);
				return new CompanyGenerated(country, name_gen, sub, CompanyType.Planes, color_main, GetRandomColor(hash, 200), logo);
			}
			else if (value > 40 && session.Scene.Settings.RoadVehicles()) {
				name_gen = GetName(hash,country,session,CompanyType.Road_vehicles,ref sub);
				return new CompanyGenerated(country,name_gen,sub,CompanyType.Road_vehicles,color_main,GetRandomColor(hash,200),logo);
			}
			else if (value > 10 && session.Scene.Settings.Ships()) {
				name_gen = GetName(hash,country,session,CompanyType.Ships,ref sub);
				return new CompanyGenerated(country,name_gen,sub,CompanyType.Ships,color_main,GetRandomColor(hash,200),logo);
			}
			else {
				CompanyType all = CompanyType.All;
				name_gen = GetName(hash, country, session, all, ref sub);
				return new CompanyGenerated(country, name_gen, sub, all, color_main, GetRandomColor(hash, 200), logo);
			}
		}
	}
	private static string GetName(CHash16Bit hash, Country country, Session session, CompanyType type, ref string? sub) {
		// Company_name_gen is treated as five equal blocks: road, trains, planes, ships, then
		// everything else. With 50 entries, max is 10 and Planes read entries 20 to 29.
		int max = Localization.Company_name_gen.Values.Count / 5;

		int min;
		if (type == CompanyType.Road_vehicles) { min = 0; }
		else if (type == CompanyType.Trains) { min = max; }
		else if (type == CompanyType.Planes) { min = max * 2; }
		else if (type == CompanyType.Ships) { min = max * 3; }
		else { min = max * 4; }

		int main_id = hash.NextInt() % max;
		string main = Localization.Company_name_gen.Values[min + main_id].name;

		// Without a sub-name, walks the type's block cyclically for a name unused in this country,
		// trying at most max candidates. If all are taken, limit ends at -1 and control falls
		// through to the sub-name path.
		int limit = max;
		if (sub == null) {
			while (!NameValid(main,country,session)) {
				if (limit <= 0) {
					limit--;
					break;
				}
				main_id = (main_id + 1) % max;
				main = Localization.Company_name_gen.Values[min + main_id].name;
				limit--;
			}

			if (limit >= 0) {
				return main;
			}
		}

		// Reached when a sub-name was passed in or the block is exhausted. It overwrites the
		// caller's sub through ref with a random input entry, then searches for a name and sub
		// pair unused anywhere. If every pair is taken, the company count is appended to the name.
		max = Localization.Company_name_gen_input.Values.Count;
		main_id = hash.NextInt() % max;
		sub = Localization.Company_name_gen_input.Values[main_id].name;
		limit = Localization.Company_name_gen_input.Values.Count;
		while (!NameValid(main, sub, session)) {
			if (limit <= 0) {
				main += " - " + session.Companies.Count;
				break;
			}
			main_id = (main_id + 1) % max;
			sub = Localization.Company_name_gen_input.Values[main_id].name;
			limit--;
		}

		return main;
	}

	/// <summary>
	/// Only generated companies in the same country count, so a custom company's name never blocks
	/// a candidate.
	/// </summary>
	private static bool NameValid(string name, Country country, Session session) {
		for (int i = 0; i < session.Companies.Count; i++) {
			if (session.Companies[i].Info.GetCountry(session.Scene) == country) {
				if (session.Companies[i].Info is CompanyGenerated c) {
					if (c.name_gen == name) {
						return false;
					}
				}
			}
		}
		return true;
	}
	/// <summary>
	/// Unlike the overload above, this checks every country, because the sub-name replaces the
	/// country in the display name.
	/// </summary>
	private static bool NameValid(string name, string sub, Session session) {
		for (int i = 0; i < session.Companies.Count; i++) {
			if (session.Companies[i].Info is CompanyGenerated c) {
				if (c.name_gen == name && c.sub_company == sub) {
					return false;
				}
			}
		}
		return true;
	}

	private static Country GetCountry(CHash16Bit hash, Session session) {
		// Only countries with at least one city qualify, and they are sorted by
		// Country.SortByUsage. The index is wrapped first by (3 - AI_difficulty): with difficulty
		// 1, only the first two sorted countries can be picked.
		GrowArray<Country> countries = new GrowArray<Country>(8);
		for (int i = 0;i < session.Scene.Countries.Length; i++) {
			if (CountryValid(session.Scene.Countries[i])) {
				countries.Add(session.Scene.Countries[i]);
			}
		}
		countries.Sort(Country.SortByUsage);
		if (countries.Count > 1) {
			return countries[hash.NextInt() % (3 - session.Scene.Settings.AI_difficulty) % countries.Count];
		}
		else {
			return countries[0];
		}
	}
	private static bool CountryValid(Country country) {
		return country.Cities.Length != 0;
	}

	/// <summary>
	/// Picks one of two ranges per call. In the upper range max is halved and each channel lies in
	/// [max/2, max), so max 200 gives 100 to 199. Otherwise each channel lies in [0, max), so 200
	/// gives 0 to 199.
	/// </summary>
	private static Color GetRandomColor(CHash16Bit hash, byte max) {
		byte r, g, b;
		if ((hash.NextInt() % 256) > 128) {
			max /= 2;
			r = (byte)((hash.NextInt() % max) + max);
			g = (byte)((hash.NextInt() % max) + max);
			b = (byte)((hash.NextInt() % max) + max);
			return new Color(r,g,b);
		}
		else {
			r = (byte)(hash.NextInt() % max);g = (byte)(hash.NextInt() % max);b = (byte)(hash.NextInt() % max);
			return new Color(r, g, b);
		}
	}

	public string GenerateName() {
		return GenerateName(name_gen, sub_company, country);
	}
	public static string GenerateName(string name_gen, string? sub_company, Country country) {
		if (name_gen == "") { return sub_company!; }
		string name = Localization.GetCompanyNameGen(name_gen);
		if (sub_company != null) {
			// sub_company is a lookup key, translated through the input list, with the "general"
			// text used as the fallback.
			sub_company = Localization.Company_name_gen_input.GetString(sub_company, Localization.GetGeneral("general"));
			name = name.Replace("{country}",sub_company);
		}
		else {
			name = name.Replace("{country}", country.Name.GetTranslation(Localization.Language));
		}
		return name;
	}

	public Country GetCountry(GameScene scene) {
		return this.country;
	}

	/// <summary>
	/// Tests the bit of the entity's kind in the Company_type flags. Any entity of another kind
	/// gives false.
	/// </summary>
	public bool VehicleIsValid(VehicleBaseEntity entity) {
		if (entity is RoadVehicleEntity) {
			return (Company_type & CompanyType.Road_vehicles) > 0;
		}
		else if (entity is TrainEntity) {
			return (Company_type & CompanyType.Trains) > 0;
		}
		else if (entity is PlaneEntity) {
			return (Company_type & CompanyType.Planes) > 0;
		}
		else {
			return entity is ShipEntity && (Company_type & CompanyType.Ships) > 0;
		}
	}

	public void GetData(SavingHeader header, SavingStream stream) {
		stream += this.name_gen;

		// Loading reads this back as a byte and uses it as an index into scene.Countries, so it
		// relies on the Id matching that position.
		stream += this.country.Id;
		stream += (byte)Company_type;
		stream += Color_main;
		stream += Color_secondary;
		// The presence flag lets loading tell whether a sub-name string follows.
		stream += (sub_company != null);
		if (sub_company != null) {
			stream += sub_company;
		}
		stream += MainData.Logos_back[Logo].Name;
	}
	private void SetData(SavingHeader header, ReadingStream stream, GameScene scene) {
		this.name_gen = (string)stream;
		this.country = scene.Countries[(byte)stream];
		Company_type = (CompanyType)(byte)stream;
		Color_main = (Color)stream;
		Color_secondary= (Color)stream;
		// Saves older than 0.1.21 hold neither the flag nor the sub-name, so sub_company stays
		// null for them.
		if (header.Version_game >= new Version(0,1,21)) {
			if ((bool)stream) {
				this.sub_company = (string)stream;
			}
		}
		string logo = (string)stream;
		for (int i = 0; i < MainData.Logos_back.Length; i++) {
			if (MainData.Logos_back[i].Name == logo) {
				Logo = i;
				break;
			}
		}
	}

	[Flags]
	public enum CompanyType : byte {
		Road_vehicles = 0b0000_0001,
		Trains = 0b0000_0010,
		Planes = 0b0000_0100,
		Ships = 0b0000_1000,

		All = Road_vehicles | Trains | Planes | Ships
	}
}
