// Stand-in for the Steam client API (Steamworks is not served and no Steam client runs here): the enumerations the game names.
namespace Steamworks;

public enum EResult
{
	k_EResultNone = 0,
	k_EResultOK = 1,
	/// <summary>
	/// Steamworks gives NoConnection 3, not 2 (there 2 is k_EResultFail).
	/// </summary>
	k_EResultNoConnection = 2,
}

[Flags]
public enum EItemState
{
	k_EItemStateNone = 0,
	k_EItemStateSubscribed = 1,
	/// <summary>
	/// In Steamworks: Installed 4, NeedsUpdate 8, Downloading 16.
	/// </summary>
	k_EItemStateInstalled = 2,
	k_EItemStateNeedsUpdate = 4,
	k_EItemStateDownloading = 8,
}

public enum EWorkshopFileType
{
	k_EWorkshopFileTypeFirst = 0,
}

public enum EUGCQuery
{
	k_EUGCQuery_RankedByVote,
	k_EUGCQuery_RankedByPublicationDate,
	k_EUGCQuery_FavoritedByFriendsRankedByPublicationDate,
	k_EUGCQuery_RankedByTrend,
	k_EUGCQuery_RankedByTextSearch,
}

public enum EUGCMatchingUGCType
{
	k_EUGCMatchingUGCType_Items,
}

public enum EUserUGCList
{
	k_EUserUGCList_Favorited,
}

public enum EUserUGCListSortOrder
{
	k_EUserUGCListSortOrder_TitleAsc,
}

public enum EActivateGameOverlayToWebPageMode
{
	k_EActivateGameOverlayToWebPageMode_Default,
}

public enum EOverlayToStoreFlag
{
	k_EOverlayToStoreFlag_None,
}

public enum EFloatingGamepadTextInputMode
{
	k_EFloatingGamepadTextInputModeModeSingleLine,
	k_EFloatingGamepadTextInputModeModeNumeric,
}
