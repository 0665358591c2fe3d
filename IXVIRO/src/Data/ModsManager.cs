/*
 * Keeps track of the game's mods: where mod folders live on disk, which mods exist, which are
 * chosen to load, and how they connect to the Steam Workshop. Initialize must run first, because
 * it fills the static arrays that every other method reads. It builds the search folders, then the
 * full mod list (local folders plus installed Workshop items), then filters the saved load list
 * against that mod list, and finally takes a snapshot of what was actually loaded. Uploads,
 * updates and Workshop searches all share the static action_mod, update_handle and call-result
 * fields, so only one upload or update and one query are tracked at a time.
 */
using System;
using System.Collections.Generic;
using PriraVio.Utility;
using Steamworks;
using IXVIRO.UI;
using IXVIRO.UI.MainMenu;
using IO = System.IO;

namespace IXVIRO.Data
{
	public static class ModsManager
	{
		//Info
		public static bool safe_mode = false;
		/// <summary>
		/// Counts the mods from the snapshot taken at Initialize, not the current load list.
		/// </summary>
		public static int Loaded_count {
			get { return loaded.Length; }
		}

		// Loaded mods
		private static string[] loaded;

		//Mods
		private static GrowArray<string> paths;
		private static GrowArray<string> load;
		private static GrowArray<ModHeader> all_mods;
		/// <summary>
		/// Gives a fresh array copy of the load list, so callers cannot change the list through it.
		/// </summary>
		public static string[] Mods {
			get { return safe_mode ? new string[0] : load.ToArray(); }
		}
		public static GrowArrayRead<ModHeader> All_mods {
			get { return all_mods.GetReadOnly(); }
		}

		//Editing
		public static void Rename(string from, ModHeader header) {
			for (int a = 0; a < loaded.Length; a++) {
				if (loaded[a] == from) {
					loaded[a] = header.Path;
					break;
				}
			}
			for (int a = 0; a < load.Count; a++) {
				if (load[a] == from) {
					load[a] = header.Path;
					break;
				}
			}
		}
		/// <summary>
		/// Sorts a copy, so all_mods keeps its order. The comparer returns true when a's name sorts
		/// before b's.
		/// </summary>
		public static GrowArrayRead<ModHeader> GetSortedMods() {
			GrowArray<ModHeader> copy = new GrowArray<ModHeader>(all_mods.Count);
			copy.Add(all_mods);
			copy.Sort((ModHeader a, ModHeader b) => { return a.GetName(false).CompareTo(b.GetName(false)) < 0; });
			return copy.GetReadOnly();
		}

		// Initialize and Reload
		public static void Initialize() {
			//Get
			GetPaths();
			GetAllMods();
			GetLoadMods();
			//Set
			loaded = load.ToArray();
		}
		public static void AddMod(ModHeader header) { all_mods.AddSingle(header); }
		public static void RemoveMod(ModHeader header) { all_mods.Remove(header); }
		public static void Save() { SaveLoadMods(); }
		/// <summary>
		/// An enabled path is added only once, because Enabled is checked first. Disabling a path
		/// that is not in the list goes straight to Remove.
		/// </summary>
		public static void EnableMod(string path, bool enable = true) {
			if (enable && !Enabled(path))
				load.Add(path);
			else if(!enable)
				load.Remove(path);
		}
		public static ModHeader GetMod(string path) {
			for (int a = 0; a < all_mods.Count; a++)
				if (all_mods[a].Path == path)
					return all_mods[a];
			return null;
		}
		public static bool Enabled(string path) {
			for (int a = 0; a < load.Count; a++)
				if (load[a] == path)
					return true;
			return false;
		}
		public static bool Loaded(string path) {
			for (int a = 0; a < loaded.Length; a++)
				if (loaded[a] == path)
					return true;
			return false;
		}
		/// <summary>
		/// True when the load list differs from the startup snapshot. For example, loaded {A,B} and
		/// load {A,C} have the same count, but C is not loaded, so the result is true.
		/// </summary>
		public static bool Dirty() {
			if (load.Count != loaded.Length) return true;
			for (int a = 0; a < load.Count; a++)
				if (!Loaded(load[a]))
					return true;
			return false;
		}

		// Paths
		private static void GetPaths() {
			paths = new GrowArray<string>(8);
			paths.Add(Main.GetModsPath());
			if (!IO.Directory.Exists(paths[0]))
				IO.Directory.CreateDirectory(paths[0]);
			string p = Main.GetUserDataPath() + "mods.txt";
			if (!IO.File.Exists(p))
				return;
			string[] lines = IO.File.ReadAllLines(p);
			for (int a = 0; a < lines.Length; a++)
				if (IO.Directory.Exists(lines[a]))
					paths.Add(ConvertPath(lines[a]));
		}
		/// <summary>
		/// Turns both slash kinds into the platform separator and makes sure the path ends with
		/// one. On Windows, "C:/m\\x" becomes "C:\m\x\". Paths can then be compared with plain
		/// string equality.
		/// </summary>
		private static string ConvertPath(string path) {
			path = path.Replace("\\", IO.Path.DirectorySeparatorChar.ToString());
			path = path.Replace("/", IO.Path.DirectorySeparatorChar.ToString());
			if (!path.EndsWith(IO.Path.DirectorySeparatorChar))
				return path + IO.Path.DirectorySeparatorChar;
			return path;
		}

		// Get and save
		private static void GetLoadMods() {
			load = new GrowArray<string>(8);
			if (!IO.File.Exists(Main.GetAppDataPath() + "mods_load.txt"))
				return;
			GrowArray<PublishedFileId_t> subs = new GrowArray<PublishedFileId_t>(8);
			string[] _lines = IO.File.ReadAllLines(Main.GetAppDataPath() + "mods_load.txt");
			for (int a = 0; a < _lines.Length; a++)
				if (all_mods.Contains((ModHeader m) => { return m.Path == _lines[a]; })) {
					load.Add(_lines[a]);

					//Add languages
					var loc = all_mods.Get<ModHeader>((ModHeader m) => { return m.Path == _lines[a]; }).GetDefinition().GetChild("loc");
					if (loc != null)
						for (int b = 0; b < loc.Children.Count; b++)
							Main.Settings.AddLanguage(loc.Children[b].Name);

					//Add to subscribed
					ModHeader mod = all_mods.Get<ModHeader>((ModHeader m) => { return m.Path == _lines[a]; });
					if (mod.UploadedToSteam())
						subs.Add(new PublishedFileId_t(ulong.Parse(mod.GetSteamID())));
				}
			SteamUGC.StartPlaytimeTracking(subs.Items, (uint)subs.Count);
		}
		private static void SaveLoadMods() {
			GrowArray<string> lines = new GrowArray<string>(8);
			for (int a = 0; a < load.Count; a++)
				lines.Add(load[a]);
			IO.File.WriteAllLines(Main.GetAppDataPath() + "mods_load.txt", lines.ToArray());
		}
		private static void GetAllMods() {
			all_mods = new GrowArray<ModHeader>(8);
			for (int a = 0; a < paths.Count; a++)
				GetAllMods(paths[a]);

			//Get workshop mods
			AddPlatformMods();
		}
		/// <summary>
		/// Each subfolder is handed to ModHeader.Get with a trailing separator. Folders for which
		/// it returns null are skipped.
		/// </summary>
		private static void GetAllMods(string path) {
			string[] dirs = IO.Directory.GetDirectories(path);
			for (int a = 0; a < dirs.Length; a++)
				all_mods.AddIfNotNull(ModHeader.Get(dirs[a] + IO.Path.DirectorySeparatorChar));
		}

		//--- Steam ---
		//General
		private static void AddPlatformMods() {
			//Found
			item_created = CallResult<CreateItemResult_t>.Create(OnModCreated);
			item_updated = CallResult<SubmitItemUpdateResult_t>.Create(OnModUpdated);
			item_query = CallResult<SteamUGCQueryCompleted_t>.Create(OnQueryCompleted);
			Callback<RemoteStoragePublishedFileSubscribed_t>.Create(OnSubscribed);
			Callback<RemoteStoragePublishedFileUnsubscribed_t>.Create(OnUnsubscribed);
			Callback<ItemInstalled_t>.Create(OnModInstalled);

			//Previous
			PublishedFileId_t[] _subs = new PublishedFileId_t[SteamUGC.GetNumSubscribedItems()];
			uint count = SteamUGC.GetSubscribedItems(_subs, (uint)_subs.Length);
			for (int a = 0; a < (int)count; a++) {
				uint state = SteamUGC.GetItemState(_subs[a]);
				// An item is used only once it is installed and subscribed, and is neither
				// downloading nor out of date. Any other item is sent to DownloadItem, and when it
				// finishes it arrives through OnModInstalled.
				if ((state & (uint)EItemState.k_EItemStateDownloading) > 0 || (state & (uint)EItemState.k_EItemStateInstalled) == 0 || (state & (uint)EItemState.k_EItemStateSubscribed) == 0 || (state & (uint)EItemState.k_EItemStateNeedsUpdate) > 0)
					SteamUGC.DownloadItem(_subs[a], true);
				else if (SteamUGC.GetItemInstallInfo(_subs[a], out ulong m, out string p, 128, out uint v))
					all_mods.AddIfNotNull(ModHeader.Get(ConvertPath(p)));
			}
		}

		//Download and upload
		public static void UpdateModInSteam(ModHeader header) {
			if (!header.UploadedToSteam())
				return;
			mod_updating = true;
			action_mod = header;
			CreateLoading();
			PublishedFileId_t id = new PublishedFileId_t(ulong.Parse(header.GetSteamID()));
			update_handle = SteamUGC.StartItemUpdate(SteamManager.App_id, id);
			SteamUGC.SetItemContent(update_handle, action_mod.Path);
			SteamUGC.SetItemMetadata(update_handle, action_mod.GetMetadata());
			string icon = action_mod.GetIconPath();
			if (icon != null)
				SteamUGC.SetItemPreview(update_handle, icon);
			item_updated.Set(SteamUGC.SubmitItemUpdate(update_handle, action_mod.Version_mod.ToString()));
		}
		/// <summary>
		/// Without an icon, the user sees a message and nothing is uploaded. Otherwise CreateItem
		/// starts a chain: OnModCreated(result), then OnModCreated(id), then OnModUpdated.
		/// </summary>
		public static void UploadModToSteam(ModHeader header) {
			if (header.GetIconPath() == null) {
				ConfirmUI.Get(Localization.GetSteam("no_icon"), null, null, () => { }, JALVOTRO.Engine.GameEngine.Last);
				return;
			}

			//Start
			mod_updating = false;
			action_mod = header;
			CreateLoading();

			//Upload
			item_created.Set(SteamUGC.CreateItem(SteamManager.App_id, EWorkshopFileType.k_EWorkshopFileTypeFirst));
		}
		/// <summary>
		/// The spinner shows GetUpdateProgress as a percentage. It closes itself, and releases the
		/// overlay override, on the first update after action_mod becomes null, which happens when
		/// a flow succeeds or fails.
		/// </summary>
		private static void CreateLoading() {
			var _loading = LoadingIcon.GetFadedControl(() => {
				return StrConversions.Percent(GetUpdateProgress()); });
			SteamManager.overlay_override = true;
			progress_last = 0;
			_loading.OnUpdate += () => {
				if (action_mod == null) {
					SteamManager.overlay_override = false;
					_loading.CloseWithAnimation(true);
					_loading.OnUpdate.Clear();
				}
			};
			JALVOTRO.Engine.GameEngine.Last.UI.AddControl(_loading);
		}

		//--- Steam Items ---
		private static float progress_last;
		/// <summary>
		/// The mod being uploaded or updated. Null means no Steam action is in progress.
		/// </summary>
		private static ModHeader action_mod;
		private static UGCUpdateHandle_t update_handle;
		private static CallResult<CreateItemResult_t> item_created;
		private static CallResult<SubmitItemUpdateResult_t> item_updated;
		/// <summary>
		/// On success, the new Workshop ID is stored in the mod and saved before the content is
		/// submitted, so the mod is linked to its item even if the upload itself fails later.
		/// </summary>
		private static void OnModCreated(CreateItemResult_t result, bool failure) {
			if (!Main.Loaded) return;
			if (result.m_eResult != EResult.k_EResultOK) {
				ConfirmUI.Get(Localization.GetSteam("failed_to_create"), result.m_eResult.ToString(), null, () => { }, JALVOTRO.Engine.GameEngine.Last);
				action_mod = null;
				return;
			}
			if (result.m_bUserNeedsToAcceptWorkshopLegalAgreement)
				SteamFriends.ActivateGameOverlayToWebPage("https://steamcommunity.com/sharedfiles/workshoplegalagreement");
			action_mod.AddSteamID(result.m_nPublishedFileId.ToString());
			action_mod.Save();
			OnModCreated(result.m_nPublishedFileId);
		}
		/// <summary>
		/// The first submission sets the title, description, language and tags, unlike
		/// UpdateModInSteam, which only resends the content, metadata and preview.
		/// </summary>
		private static void OnModCreated(PublishedFileId_t id) {
			if (!Main.Loaded) return;

			//Start uploading
			update_handle = SteamUGC.StartItemUpdate(SteamManager.App_id, id);
			SteamUGC.SetItemTitle(update_handle, action_mod.GetName(false));
			SteamUGC.SetItemDescription(update_handle, GetModDescription());
			SteamUGC.SetItemUpdateLanguage(update_handle, GetLanguage());
			SteamUGC.SetItemMetadata(update_handle, action_mod.GetMetadata());
			SteamUGC.SetItemTags(update_handle, GetTags(), false);
			string icon = action_mod.GetIconPath();
			if (icon != null)
				SteamUGC.SetItemPreview(update_handle, icon);
			SteamUGC.SetItemContent(update_handle, action_mod.Path);
			item_updated.Set(SteamUGC.SubmitItemUpdate(update_handle, action_mod.Version_mod.ToString()));
		}
		private static List<string> GetTags() {
			GrowArray<string> tags = new GrowArray<string>(action_mod.Categories.Length);
			for (int a = 0; a < action_mod.Categories.Length; a++)
				tags.AddSingle(GetSteamTag(action_mod.Categories[a]));
			return new List<string>(tags.ToArrayOrSelf());
		}
		/// <summary>
		/// Any category not listed here becomes the "Other" tag.
		/// </summary>
		private static string GetSteamTag(string name) {
			switch (name) {
				case "vehicles": return "Vehicles";
				case "balance": return "Balance";
				case "map": return "World Map";
				case "loc": return "Localization";
				default: return "Other";
			}
		}
		/// <summary>
		/// Joins the description values with newlines, with none after the last one.
		/// </summary>
		private static string GetModDescription() {
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			PriraVio.DefReader.DefValueArray desc = action_mod.GetDescription();
			for (int a = 0; a < desc.Values.Count; a++) {
				builder.Append(desc.Values[a].value);
				if (a < desc.Values.Count - 1)
					builder.Append("\n");
			}
			return builder.ToString();
		}
		/// <summary>
		/// Maps game language codes to Steam language names. Codes that are not listed fall back to
		/// "english".
		/// </summary>
		private static string GetLanguage() {
			switch (Localization.Language) {
				case "de": return "german";
				case "pl": return "polish";
				case "fr": return "french";
				case "it": return "italian";
				case "ja": return "japanese";
				case "ko": return "koreana";
				case "ru": return "russian";
				case "nl": return "dutch";
				case "es": return "spanish";
				case "zhs": return "schinese";
				case "zht": return "tchinese";
				case "pt": return "brazilian";
				case "uk": return "ukrainian";
				case "tr": return "turkish";
				default: return "english";
			}
		}
		/// <summary>
		/// Until the value reaches 0.1, each call adds 0.001 so the bar keeps moving. After that it
		/// mixes in the real ratio. With progress_last 0.1 and 50 of 100 bytes done, the result is
		/// max(0.1, 0.05 + 0.25) = 0.3. Exceptions from the query are ignored and the last value is
		/// kept.
		/// </summary>
		private static float GetUpdateProgress() {
			if (action_mod == null)
				return progress_last;
			try {
				if (progress_last < 0.1f)
					progress_last += 0.001f;
				SteamUGC.GetItemUpdateProgress(update_handle, out ulong proc, out ulong total);
				if (proc > 0 && total > 0)
					progress_last = Math.Max(progress_last, progress_last * 0.5f + (float)((double)proc / total) * 0.5f);
			} catch { }
			return progress_last;
		}
		private static void OnModUpdated(SubmitItemUpdateResult_t result, bool failure) {
			if (!Main.Loaded) return;
			// Setting progress to 1 makes the bar show full before action_mod is cleared and the
			// spinner closes.
			progress_last = 1;
			if (result.m_eResult != EResult.k_EResultOK) {
				ConfirmUI.Get(Localization.GetSteam("failed_to_upload"), result.m_eResult.ToString(), null, () => { }, JALVOTRO.Engine.GameEngine.Last);
				action_mod = null;
				return;
			}
			if (result.m_bUserNeedsToAcceptWorkshopLegalAgreement)
				SteamFriends.ActivateGameOverlayToWebPage("https://steamcommunity.com/sharedfiles/workshoplegalagreement");
			if (!mod_updating) // Open only the first time, and not when updating
				SteamFriends.ActivateGameOverlayToWebPage("https://steamcommunity.com/sharedfiles/filedetails/?id=" + result.m_nPublishedFileId);
			action_mod = null;
		}

		//External
		private static void OnSubscribed(RemoteStoragePublishedFileSubscribed_t result) {
			if (result.m_nAppID != SteamManager.App_id || !Main.Loaded) return;

			// Check install
			uint state = SteamUGC.GetItemState(result.m_nPublishedFileId);
			if ((state & (uint)EItemState.k_EItemStateDownloading) > 0 || (state & (uint)EItemState.k_EItemStateInstalled) == 0 || (state & (uint)EItemState.k_EItemStateSubscribed) == 0 || (state & (uint)EItemState.k_EItemStateNeedsUpdate) > 0)
				return;

			// Register mod in list
			RegisterANewMod(result.m_nPublishedFileId);
		}
		/// <summary>
		/// Only the first mod with that Workshop ID is disabled and removed.
		/// </summary>
		private static void OnUnsubscribed(RemoteStoragePublishedFileUnsubscribed_t result) {
			if (result.m_nAppID != SteamManager.App_id || !Main.Loaded) return;
			string id = result.m_nPublishedFileId.ToString();
			for (int a = 0; a < all_mods.Count; a++)
				if (all_mods[a].GetSteamID() == id) {
					EnableMod(all_mods[a].Path, false);
					all_mods.RemoveAt(a);
					ModsUI.reload_ui = true;
					break;
				}
		}
		private static void OnModInstalled(ItemInstalled_t result) {
			if (!Main.Loaded) return;
			RegisterANewMod(result.m_nPublishedFileId);
		}
		/// <summary>
		/// The item is skipped when its install path is already known or when ModHeader.Get returns
		/// null. Otherwise it is added, enabled and saved straight away.
		/// </summary>
		private static void RegisterANewMod(PublishedFileId_t id) {
			string path;
			ModHeader _new = null;
			if (SteamUGC.GetItemInstallInfo(id, out ulong mb, out path, 128, out uint v)) {
				path = ConvertPath(path);
				if (all_mods.Contains((ModHeader h) => { return h.Path == path; }))
					return;
				_new = ModHeader.Get(path);
			}
			if (_new == null) return;
			AddMod(_new);
			EnableMod(_new.Path);
			Save();
			ModsUI.subscribed.Add(id.ToString());
			ModsUI.reload_ui = true;
		}

		//Search
		private static CallResult<SteamUGCQueryCompleted_t> item_query;
		/// <summary>
		/// The tag "all" means no tag filter. Responses may come from a cache up to 60 seconds old.
		/// </summary>
		public static void SearchWorkshopFriends(uint page = 1, string tag = null, string search = null) {
			if (tag == "all")
				tag = null;
			UGCQueryHandle_t handle = SteamUGC.CreateQueryAllUGCRequest(EUGCQuery.k_EUGCQuery_FavoritedByFriendsRankedByPublicationDate, EUGCMatchingUGCType.k_EUGCMatchingUGCType_Items, SteamManager.App_id, SteamManager.App_id, page);
			SteamUGC.SetAllowCachedResponse(handle, 60);
			SteamUGC.SetLanguage(handle, GetLanguage());
			if (tag != null)
				SteamUGC.AddRequiredTag(handle, GetSteamTag(tag));
			if (search != null)
				SteamUGC.SetSearchText(handle, search);
			SteamUGC.SetReturnMetadata(handle, true);
			StartQuery(handle);
		}
		public static void SearchWorkshopFavorites(uint page = 1, string tag = null, string search = null) {
			if (tag == "all")
				tag = null;
			UGCQueryHandle_t handle = SteamUGC.CreateQueryUserUGCRequest(SteamUser.GetSteamID().GetAccountID(), EUserUGCList.k_EUserUGCList_Favorited, EUGCMatchingUGCType.k_EUGCMatchingUGCType_Items, EUserUGCListSortOrder.k_EUserUGCListSortOrder_TitleAsc, SteamManager.App_id, SteamManager.App_id, page);
			SteamUGC.SetAllowCachedResponse(handle, 60);
			SteamUGC.SetLanguage(handle, GetLanguage());
			if (tag != null)
				SteamUGC.AddRequiredTag(handle, GetSteamTag(tag));
			if (search != null)
				SteamUGC.SetSearchText(handle, search);
			SteamUGC.SetReturnMetadata(handle, true);
			StartQuery(handle);
		}
		public static void SearchWorkshop(SteamSearchSort sort, uint page = 1, string tag = null, string search = null) {
			if (tag == "all")
				tag = null;
			// When search text is given, text ranking replaces the chosen sort order.
			UGCQueryHandle_t handle = SteamUGC.CreateQueryAllUGCRequest(search == null ? GetQuery(sort) : EUGCQuery.k_EUGCQuery_RankedByTextSearch, EUGCMatchingUGCType.k_EUGCMatchingUGCType_Items, SteamManager.App_id, SteamManager.App_id, page);
			SteamUGC.SetAllowCachedResponse(handle, 60);
			SteamUGC.SetLanguage(handle, GetLanguage());
			if (tag != null)
				SteamUGC.AddRequiredTag(handle, GetSteamTag(tag));
			if (search != null)
				SteamUGC.SetSearchText(handle, search);
			SteamUGC.SetReturnMetadata(handle, true);
			StartQuery(handle);
		}
		public enum SteamSearchSort { 
			Trending, TopRated, Latest
		}
		private static EUGCQuery GetQuery(SteamSearchSort sort) {
			switch (sort) {
				case SteamSearchSort.Trending: return EUGCQuery.k_EUGCQuery_RankedByTrend;
				case SteamSearchSort.TopRated: return EUGCQuery.k_EUGCQuery_RankedByVote;
				case SteamSearchSort.Latest: return EUGCQuery.k_EUGCQuery_RankedByPublicationDate;
				default: return EUGCQuery.k_EUGCQuery_RankedByVote;
			}
		}
		/// <summary>
		/// Any pending query is cancelled, so only the newest search fills ModsUI.results.
		/// </summary>
		private static void StartQuery(UGCQueryHandle_t handle) {
			if (item_query.IsActive())
				item_query.Cancel();
			item_query.Set(SteamUGC.SendQueryUGCRequest(handle));
		}
		private static void OnQueryCompleted(SteamUGCQueryCompleted_t result, bool failure) {
			if (result.m_eResult != EResult.k_EResultOK || !Main.Loaded) return;
			ModsUI.results = new SteamQueryResults(result);
			SteamUGC.ReleaseQueryUGCRequest(result.m_handle);
		}

		//Subscribe
		private static bool mod_updating;
		/// <summary>
		/// Returns false when the mod already exists locally, in which case it is just enabled and
		/// saved. Returns true when a Steam subscription was requested; the mod then arrives
		/// through the callbacks.
		/// </summary>
		public static bool Subscribe(PublishedFileId_t id) {
			ModHeader mod = GetMod(id);
			if (mod != null) {
				EnableMod(mod.Path);
				Save();
				ModsUI.reload_ui = true;
				ModsUI.subscribed.Add(id.ToString());
				return false;
			}
			SteamUGC.SubscribeItem(id);
			return true;
		}
		public static ModHeader GetMod(PublishedFileId_t id) {
			string ids = id.ToString();
			for (int a = 0; a < all_mods.Count; a++) {
				if (all_mods[a].GetSteamID() == ids)
					return all_mods[a];
			}
			return null;
		}
		/// <summary>
		/// Finds the mod that has this Workshop ID, then checks whether its path is in the load
		/// list. Unknown IDs give false.
		/// </summary>
		public static bool Enabled(PublishedFileId_t id) {
			string ids = id.ToString();
			for (int a = 0; a < all_mods.Count; a++) {
				if (all_mods[a].GetSteamID() == ids)
					return Enabled(all_mods[a].Path);
			}
			return false;
		}
	}
}
