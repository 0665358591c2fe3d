/*
 * Holds a player-defined company identity made of a name, two colors and a logo index, each of
 * which can be changed after creation. Saving writes the logo by its name instead of its index,
 * and loading reads the fields back in the same order and looks that name up in
 * MainData.Logos_back.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using JALVOTRO.Utility;
using PriraVio.Utility;

namespace IXVIRO.GameWorld;

public class CompanyCustom : ICompanyInfo {
	public string Name { get; private set; }
	public Color Color_main { get; private set; }
	public Color Color_secondary { get; private set; }
	public int Logo { get; private set; }

	public CompanyCustom(string name, Color main, Color secondary, int logo) {
		this.Name = name;
		this.Color_main = main;
		this.Color_secondary = secondary;
		this.Logo = logo;
	}



	/// <summary>
	/// Reads the fields in exactly the order GetData writes them, so the two methods must change
	/// together.
	/// </summary>
	public CompanyCustom(SavingHeader header, ReadingStream stream, GameScene scene) {
		SetData(header,stream,scene);
	}

	public void Rename(string name) {
		this.Name = name;
	}
	public void ChangeColor(Color main, Color secondary) {
		this.Color_main = main;
		this.Color_secondary = secondary;
	}
	public void ChangeLogo(int logo) {
		this.Logo = logo;
	}

	public Country GetCountry(GameScene scene) {
		if (scene.Session == null) { return null!; }
		// No country is stored, so one is derived from a session seed,
		// wrapped by the country count; the result stays the same throughout the session.
		return scene.Countries[scene.Session.GetSeed("co",1024) % scene.Countries.Length];
	}

	public void GetData(SavingHeader header, SavingStream stream) {
		stream += this.Name;
		stream += this.Color_main;
		stream += this.Color_secondary;
		// Storing the name lets SetData find the logo by name in whatever order the table has at
		// load time.
		stream += MainData.Logos_back[this.Logo].Name;
	}

	private void SetData(SavingHeader header, ReadingStream stream, GameScene scene) {
		this.Name = (string)stream;
		this.Color_main = (Color)stream;
		this.Color_secondary = (Color)stream;
		// If no logo in the table carries the saved name, the loop never assigns and Logo keeps
		// its default of 0.
		string logo = (string)stream;
		for (int i = 0; i < MainData.Logos_back.Length; i++) {
			if (MainData.Logos_back[i].Name == logo) {
				this.Logo = i;
				break;
			}
		}
	}
}
