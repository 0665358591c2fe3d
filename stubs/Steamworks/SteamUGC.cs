// Stand-in for the Steam client API (Steamworks is not served and no Steam client runs here): the Workshop has no items and no request goes out.
namespace Steamworks;

/// <summary>
/// With no client there are no subscribed or installed items, every handle is invalid and every
/// asynchronous call returns SteamAPICall_t.Invalid, which a CallResult reports as a failure.
/// </summary>
public static class SteamUGC
{
	/// <summary>
	/// Before the API is initialised, Steamworks.NET throws InvalidOperationException from these
	/// calls. Every method here instead ignores its arguments and answers at once with a fixed
	/// empty value (0, false, null, default or an Invalid handle or call), so the Workshop reads as
	/// empty rather than failing.
	/// </summary>
	public static uint GetNumSubscribedItems() => 0;

	public static uint GetSubscribedItems(PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries) => 0;

	public static uint GetItemState(PublishedFileId_t nPublishedFileID) => (uint)EItemState.k_EItemStateNone;

	public static bool DownloadItem(PublishedFileId_t nPublishedFileID, bool bHighPriority) => false;

	public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp)
	{
		punSizeOnDisk = 0;
		pchFolder = null;
		punTimeStamp = 0;
		return false;
	}

	public static SteamAPICall_t StartPlaytimeTracking(PublishedFileId_t[] pvecPublishedFileID, uint unNumPublishedFileIDs) => SteamAPICall_t.Invalid;

	public static SteamAPICall_t StopPlaytimeTrackingForAllItems() => SteamAPICall_t.Invalid;

	public static SteamAPICall_t SubscribeItem(PublishedFileId_t nPublishedFileID) => SteamAPICall_t.Invalid;

	// Uploading
	public static SteamAPICall_t CreateItem(AppId_t nConsumerAppId, EWorkshopFileType eFileType) => SteamAPICall_t.Invalid;

	public static UGCUpdateHandle_t StartItemUpdate(AppId_t nConsumerAppId, PublishedFileId_t nPublishedFileID) => UGCUpdateHandle_t.Invalid;

	public static bool SetItemTitle(UGCUpdateHandle_t handle, string pchTitle) => false;

	public static bool SetItemDescription(UGCUpdateHandle_t handle, string pchDescription) => false;

	public static bool SetItemUpdateLanguage(UGCUpdateHandle_t handle, string pchLanguage) => false;

	public static bool SetItemMetadata(UGCUpdateHandle_t handle, string pchMetaData) => false;

	public static bool SetItemTags(UGCUpdateHandle_t updateHandle, IList<string> pTags, bool bAllowAdminTags) => false;

	public static bool SetItemPreview(UGCUpdateHandle_t handle, string pszPreviewFile) => false;

	public static bool SetItemContent(UGCUpdateHandle_t handle, string pszContentFolder) => false;

	public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t handle, string pchChangeNote) => SteamAPICall_t.Invalid;

	/// <summary>
	/// Nothing is uploading, so no bytes are reported.
	/// </summary>
	public static void GetItemUpdateProgress(UGCUpdateHandle_t handle, out ulong punBytesProcessed, out ulong punBytesTotal)
	{
		// Steamworks.NET's GetItemUpdateProgress also returns an EItemUpdateStatus. This one
		// returns nothing and only zeroes both counts.
		punBytesProcessed = 0;
		punBytesTotal = 0;
	}

	// Queries
	public static UGCQueryHandle_t CreateQueryAllUGCRequest(EUGCQuery eQueryType, EUGCMatchingUGCType eMatchingeMatchingUGCTypeFileType, AppId_t nCreatorAppID, AppId_t nConsumerAppID, uint unPage)
		=> UGCQueryHandle_t.Invalid;

	public static UGCQueryHandle_t CreateQueryUserUGCRequest(AccountID_t unAccountID, EUserUGCList eListType, EUGCMatchingUGCType eMatchingUGCType, EUserUGCListSortOrder eSortOrder, AppId_t nCreatorAppID, AppId_t nConsumerAppID, uint unPage)
		=> UGCQueryHandle_t.Invalid;

	public static bool SetAllowCachedResponse(UGCQueryHandle_t handle, uint unMaxAgeSeconds) => false;

	public static bool SetLanguage(UGCQueryHandle_t handle, string pchLanguage) => false;

	public static bool AddRequiredTag(UGCQueryHandle_t handle, string pTagName) => false;

	public static bool SetSearchText(UGCQueryHandle_t handle, string pSearchText) => false;

	public static bool SetReturnMetadata(UGCQueryHandle_t handle, bool bReturnMetadata) => false;

	public static SteamAPICall_t SendQueryUGCRequest(UGCQueryHandle_t handle) => SteamAPICall_t.Invalid;

	public static bool GetQueryUGCResult(UGCQueryHandle_t handle, uint index, out SteamUGCDetails_t pDetails)
	{
		pDetails = default;
		return false;
	}

	public static bool GetQueryUGCPreviewURL(UGCQueryHandle_t handle, uint index, out string pchURL, uint cchURLSize)
	{
		pchURL = null;
		return false;
	}

	public static bool GetQueryUGCMetadata(UGCQueryHandle_t handle, uint index, out string pchMetadata, uint cchMetadatasize)
	{
		pchMetadata = null;
		return false;
	}

	public static bool ReleaseQueryUGCRequest(UGCQueryHandle_t handle) => false;
}
