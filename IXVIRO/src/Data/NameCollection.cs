/*
 * Holds a name together with its translations. Translations is a flat array of pairs, laid out as
 * [language, name, language, name, …]. Lookups go through Localization.GetMapName using a key made
 * of a prefix plus the original name, with the stored translation or the original as the fallback.
 * Language codes "zhs" and "zht" are rewritten before lookup. GetData and SetData write and read
 * the same layout.
 */
using System;
using PriraVio.Utility;
using JALVOTRO.Utility;
using Version = PriraVio.Utility.Version;

namespace IXVIRO.Data
{
	public class NameCollection
	{
		//--- Variables ---
		public string Original { get; private set; }
		/// <summary>
		/// A prefix put before Original to form the localization key.
		/// </summary>
		private string search_addition;
		public string[] Translations { get; private set; }

		//--- Properties ---
		public string Key { get { return search_addition + Original; } }

		//--- Constructors ---
		public NameCollection(string original, string[] translations, string search_addition) {
			Original = original;
			Translations = translations;
			this.search_addition = search_addition;
		}
		/// <summary>
		/// Reads the data first and then sets the prefix, because SetData does not touch
		/// search_addition.
		/// </summary>
		public NameCollection(Version version, ReadingStream stream, string search_addition) {
			SetData(version, stream);
			this.search_addition = search_addition;
		}
		/// <summary>
		/// Builds one pair for each configured language. The code is normalized, and the value is
		/// the already-resolved translation, not the raw stored one.
		/// </summary>
		public NameCollection GetOnlyNeeded() {
			string[] langs = UserSettings.Languages;
			string[] trns = new string[langs.Length * 2];
			for (int a = 0; a < langs.Length; a++) {
				trns[a * 2] = ChangeLanguage(langs[a]);
				trns[a * 2 + 1] = GetTranslation(langs[a]);
			}
			return new NameCollection(Original, trns, search_addition);
		}

		//--- Methods ---
		public override string ToString() { return Original; }
		private string ChangeLanguage(string language) {
			if (language == "zhs")
				language = "zh-Hans";
			else if (language == "zht")
				language = "zh-Hant";
			return language;
		}
		public bool Contains(string language) {
			language = ChangeLanguage(language);
			for (int a = 0; a < Translations.Length; a += 2)
				if (Translations[a] == language)
					return true;
			return false;
		}
		public string GetTranslation(string language) {
			language = ChangeLanguage(language);
			for (int a = 0; a < Translations.Length; a += 2)
				if (Translations[a] == language)
					return Localization.GetMapName(search_addition + Original, Translations[a + 1]);
			return Localization.GetMapName(search_addition + Original, Original);
		}
		/// <summary>
		/// Stores the language exactly as given, without ChangeLanguage. An existing pair is
		/// overwritten in place; a new pair is appended to a copy that is two entries longer.
		/// </summary>
		public void AddTranslation(string language, string name) {
			for (int a = 0; a < Translations.Length; a += 2)
				if (Translations[a] == language) {
					Translations[a + 1] = name;
					return;
				}
			string[] new_trans = new string[Translations.Length + 2];
			Translations.CopyTo(new_trans, 0);
			new_trans[Translations.Length] = language;
			new_trans[Translations.Length + 1] = name;
			Translations = new_trans;
		}

		//--- Interface ---
		public void GetData(SavingStream stream) {
			stream += Original;
			// The count written is the length of the flat array, so it is twice the number of
			// pairs.
			stream += Translations.Length;
			for (int a = 0; a < Translations.Length; a++)
				stream += Translations[a];
		}
		public void SetData(Version version, ReadingStream stream) {
			Original = (string)stream;
			Translations = new string[(int)stream];
			for (int a = 0; a < Translations.Length; a++)
				Translations[a] = ((string)stream).Trim();
		}
	}
}
