/*
 * Keeps a saved list of crash reports. CrashData.Get builds one shared instance, which loads
 * crashes.dat from the app data folder. It then scans the Crashes folder for crash files numbered
 * from last_crash upward. Each new file becomes a CrashItem, and items with identical error text
 * are merged, so one entry tracks every file id where that error occurred. The list is sorted
 * after every scan and written back whenever new files were read. CrashItem also reopens its files
 * on demand to summarise the settings recorded with each crash.
 */
using IXVIRO.Data;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using System.IO;
using Version = PriraVio.Utility.Version;

namespace IXVIRO.UI {
	public class CrashData {
		/// <summary>
		/// Set by the constructor so that Get, Update and TrySave share one instance; Update and
		/// TrySave do nothing until Get has run once.
		/// </summary>
		static CrashData main;

		/// <summary>
		/// Number of crash files already read, which is also the next file index. For example, 7
		/// means c_000007.dat is read next. It is saved in the header part.
		/// </summary>
		int last_crash;
		/// <summary>
		/// Grows by the number of files found beyond last_crash in each scan; nothing here lowers
		/// it.
		/// </summary>
		public static int New_crashes { get; private set; }
		public GrowArray<CrashItem> Items { get; private set; }

		/// <summary>
		/// Load must run before UpdateNewCrashes so that last_crash is restored and only unrecorded
		/// files are read.
		/// </summary>
		private CrashData() {
			main = this;
			Items = new GrowArray<CrashItem>(8);
			Load();
			UpdateNewCrashes();
		}

		public static CrashData Get() {
			if (main != null) return main;
			return new CrashData();
		}

		public static void Update() {
			if (main == null) return;
			main.UpdateNewCrashes();
		}

		public static void TrySave() {
			if (main == null) return;
			main.Save();
		}

		void UpdateNewCrashes() {
			// The file count in this folder is taken as the index after the last file, so files
			// are expected to be numbered from 0 without gaps.
			string path = Main.GetAppDataPath() + "Crashes" + Path.DirectorySeparatorChar;
			int crashes = Directory.GetFiles(path).Length;
			if (last_crash == crashes) {
				Items.Sort(CrashItem.Smaller);
				return;
			}
			New_crashes += crashes - last_crash;
			// Example: with last_crash at 3 and 5 files, this reads c_000003.dat and c_000004.dat,
			// adds 2 to New_crashes and leaves last_crash at 5. A file that fails to load is still
			// counted.
			while (last_crash < crashes) {
				LoadCrashFile(path + "c_" + last_crash.ToString().PadLeft(6, '0') + ".dat");
				last_crash++;
			}
			Items.Sort(CrashItem.Smaller);

			// Saving at once stops a later run from reading the same files again.
			Save();
		}

		void LoadCrashFile(string path) {
			CrashItem item;
			try {
				item = new CrashItem(last_crash, path);
			} catch {
				return;
			}
			// A match means identical Error text (CrashItem.Same).
			int index = Items.Find(item, CrashItem.Same);
			if (index < 0) Items.Add(item);
			else Items[index].Merge(item);
		}

		string GetPath() {
			return Main.GetAppDataPath() + "crashes.dat";
		}

		void Save() {
			MultiPartSavingStream stream = new MultiPartSavingStream();
			GetHeaderData(stream.Add("header", true));
			GetCrashesData(stream.Add("crashes", true));
			using (FileStream file = File.Create(GetPath())) stream.Write(file, "crashes");
		}

		void Load() {
			MultiPartReadingStream stream = MultiPartReadingStream.Get(GetPath(), "crashes");
			// With no stored list, Items stays empty and last_crash stays 0, so every crash file
			// gets read.
			if (stream == null) return;
			SetHeaderData(stream.GetPart("header"));
			SetCrashesData(stream.GetPart("crashes"));
		}

		void GetHeaderData(SavingStream stream) {
			stream += Main.Version_data;
			stream += last_crash;
		}

		void SetHeaderData(ReadingStream stream) {
			// The version written by GetHeaderData is read and dropped to reach last_crash.
			_ = (Version)stream;
			last_crash = (int)stream;
		}

		void GetCrashesData(SavingStream stream) {
			stream += Main.Version_data;
			stream += Items.Count;
			for (int i = 0; i < Items.Count; i++) Items[i].GetData(stream);
		}

		void SetCrashesData(ReadingStream stream) {
			Version version = (Version)stream;
			Items.Clear();
			int count = (int)stream;
			// Each item reads its fields in the order CrashItem.GetData writes them.
			for (int i = 0; i < count; i++) Items.Add(new CrashItem(version, stream));
		}
	}

	public class CrashItem {
		public string Header { get; private set; }
		public int[] Ids { get; private set; }
		public string Error { get; private set; }

		public Version Version { get; private set; }
		public Version Version_data { get; private set; }
		public Version Fixed { get; private set; }
		public Version Fixed_data { get; private set; }
		public int Settings { get; private set; }
		public int Saves { get; private set; }

		public int Count => Ids.Length;
		/// <summary>
		/// Counts as fixed only when marked with a game version newer than the newest occurrence
		/// and a data version at least as new.
		/// </summary>
		public bool Is_fixed => Fixed > Version && Fixed_data >= Version_data;

		/// <summary>
		/// Reads one crash file; exceptions pass to the caller.
		/// </summary>
		public CrashItem(int id, string path) {
			Ids = new int[] { id };
			MultiPartReadingStream stream = MultiPartReadingStream.Get(path, "c");
			if (stream.Parts == 0) {
				Header = Error = "Invalid Crash";
				return;
			}
			// Layout of the error part: game version string, data version string, two floats not
			// used here, then the error text.
			ReadingStream part = stream.GetPart("error");
			Version = Version.Parse((string)part);
			Version_data = Version.Parse((string)part);
			_ = (float)part;
			_ = (float)part;
			Error = (string)part;
			// Each count is 1 when the file has that part; Merge sums them across files.
			if (stream.HasPart("settings")) Settings++;
			if (stream.HasPart("header")) Saves++;
			Header = Error.Split('\n')[0];
		}

		public CrashItem(Version version, ReadingStream stream) {
			SetData(version, stream);
			Header = Error.Split('\n')[0];
		}

		public string GetFile(int index) {
			return Main.GetAppDataPath() + "Crashes" + Path.DirectorySeparatorChar + "c_" + Ids[index].ToString().PadLeft(6, '0') + ".dat";
		}

		/// <summary>
		/// Returns name and value pairs flattened into one array. Files without a settings part are
		/// skipped.
		/// </summary>
		public GrowArray<string> GetSettings() {
			GrowArray<string> items = new GrowArray<string>(8);
			for (int i = 0; i < Ids.Length; i++) {
				MultiPartReadingStream stream = MultiPartReadingStream.Get(GetFile(i), "c");
				if (stream == null) continue;
				ReadingStream part = stream.GetPart("settings");
				if (part == null) continue;
				// The reads must follow the field order of the settings part. Passing i == 0 as
				// force makes the first file start a fresh entry for every name.
				AddOrRemove(items, "Language", (string)part, i == 0);
				AddOrRemove(items, "Currency", (string)part, i == 0);
				AddOrRemove(items, "Metric", ((bool)part).ToString(), i == 0);
				AddOrRemove(items, "Autosaves", ((int)part).ToString(), i == 0);

				AddOrRemove(items, "Run In Background", ((bool)part).ToString(), i == 0);
				AddOrRemove(items, "Zoom To Cursor", ((bool)part).ToString(), i == 0);
				AddOrRemove(items, "Edge Scrolling", ((bool)part).ToString(), i == 0);
				AddOrRemove(items, "Camera Speed", ((float)part).ToString(), i == 0);
				AddOrRemove(items, "Lock Cursor", ((bool)part).ToString(), i == 0);
				AddOrRemove(items, "Mouse Sensitivity", ((float)part).ToString(), i == 0);
				AddOrRemove(items, "Mouse Movement", ((byte)part).ToString(), i == 0);
				AddOrRemove(items, "Audio", ((float)part).ToString(), i == 0);
				AddOrRemove(items, "Audio Ui", ((float)part).ToString(), i == 0);
				AddOrRemove(items, "Music", ((float)part).ToString(), i == 0);
				AddOrRemove(items, "Ambience", ((float)part).ToString(), i == 0);
				AddOrRemove(items, "Cruise", ((float)part).ToString(), i == 0);
				AddOrRemove(items, "Resolution", (string)part, i == 0);
				AddOrRemove(items, "Fullscreen", ((bool)part).ToString(), i == 0);
				AddOrRemove(items, "Borderless", ((bool)part).ToString(), i == 0);
				AddOrRemove(items, "UI Zoom", ((float)part).ToString(), i == 0);
				AddOrRemove(items, "Vsync", ((bool)part).ToString(), i == 0);
				AddOrRemove(items, "Fps Cap", ((int)part).ToString(), i == 0);
				AddOrRemove(items, "World Quality", ((byte)part).ToString(), i == 0);
				AddOrRemove(items, "World Resolution", ((byte)part).ToString(), i == 0);
				AddOrRemove(items, "Road Rail Quality", ((byte)part).ToString(), i == 0);
				AddOrRemove(items, "Road Rail Draw Distance", ((float)part).ToString(), i == 0);
				AddOrRemove(items, "Vehicles Quality", ((byte)part).ToString(), i == 0);
				AddOrRemove(items, "Vehicles Scale", ((float)part).ToString(), i == 0);
				AddOrRemove(items, "Day Night", ((byte)part).ToString(), i == 0);
				AddOrRemove(items, "Fireworks", ((byte)part).ToString(), i == 0);
				AddOrRemove(items, "Chromatic", ((bool)part).ToString(), i == 0);
				// State sits at the end of the part and is read only when data remains.
				if (!((PriraVio.IO.ReadingStream)part).End) {
					AddOrRemove(items, "State", (string)part, i == 0);
				}
			}
			return items;
		}

		/// <summary>
		/// Values are stored with a trailing space so that agreement marks follow it. Example: "en"
		/// from file 0 gives "en ", another "en" makes it "en +", and "de" adds a second Language
		/// pair "de ". Only the first pair with a given name is compared.
		/// </summary>
		void AddOrRemove(GrowArray<string> items, string name, string value, bool force) {
			if (!force)
				for (int i = 0; i < items.Count; i++) if (items[i] == name) {
					if (!items[i + 1].StartsWith(value)) break;
					items.Items[i + 1] += "+";
					return;
				}
			items.Add(name);
			items.Add(value + " ");
		}

		public void MarkFixed() {
			Fixed = Main.Version_game;
			Fixed_data = Main.Version_data;
		}

		public void UnarkFixed() {
			Fixed = default(Version);
			Fixed_data = default(Version);
		}

		/// <summary>
		/// This item's ids come first, then the other's. Versions take the newer of the two, so
		/// Is_fixed refers to the latest occurrence.
		/// </summary>
		public void Merge(CrashItem other) {
			int[] ids = new int[Ids.Length + other.Ids.Length];
			Ids.CopyTo(ids, 0);
			other.Ids.CopyTo(ids, Ids.Length);
			Ids = ids;
			if (other.Version > Version) Version = other.Version;
			if (other.Version_data > Version_data) Version_data = other.Version_data;
			Settings += other.Settings;
			Saves += other.Saves;
		}

		public static bool Same(CrashItem a, CrashItem b) {
			return a.Error == b.Error;
		}

		/// <summary>
		/// Sort predicate: true when a has a newer game version, or the same version and more
		/// occurrences.
		/// </summary>
		public static bool Smaller(CrashItem a, CrashItem b) {
			if (a.Version == b.Version) return a.Count > b.Count;
			return a.Version > b.Version;
		}

		/// <summary>
		/// The write order must match SetData. Header is not stored; it is rebuilt from Error on
		/// load.
		/// </summary>
		public void GetData(SavingStream stream) {
			stream += Ids.Length;
			for (int i = 0; i < Ids.Length; i++) stream += Ids[i];
			stream += Error;
			stream += Version;
			stream += Version_data;
			stream += Fixed;
			stream += Fixed_data;
			stream += Settings;
			stream += Saves;
		}

		void SetData(Version version, ReadingStream stream) {
			// The stored id count comes first and sizes Ids before the ids themselves are read.
			Ids = new int[(int)stream];
			for (int i = 0; i < Ids.Length; i++) Ids[i] = (int)stream;
			Error = (string)stream;
			Version = (Version)stream;
			Version_data = (Version)stream;
			Fixed = (Version)stream;
			Fixed_data = (Version)stream;
			Settings = (int)stream;
			Saves = (int)stream;
		}
	}
}
