// Stand-in for the Steam client API (Steamworks is not served and no Steam client runs here): ids, handles and the result structs the game reads.
namespace Steamworks;

public readonly record struct AppId_t(uint m_AppId);

public readonly record struct PublishedFileId_t(ulong m_PublishedFileId)
{
	public override string ToString() => m_PublishedFileId.ToString();
}

public readonly record struct AccountID_t(uint m_AccountID);

public readonly record struct SteamAPICall_t(ulong m_SteamAPICall)
{
	/// <summary>
	/// The invalid call handle here is all ones, while Steamworks.NET's SteamAPICall_t.Invalid is
	/// zero, so comparisons with Invalid differ from the real library.
	/// </summary>
	public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(ulong.MaxValue);
}

public readonly record struct UGCQueryHandle_t(ulong m_UGCQueryHandle)
{
	public static readonly UGCQueryHandle_t Invalid = new UGCQueryHandle_t(ulong.MaxValue);
}

public readonly record struct UGCUpdateHandle_t(ulong m_UGCUpdateHandle)
{
	public static readonly UGCUpdateHandle_t Invalid = new UGCUpdateHandle_t(ulong.MaxValue);
}

public struct CSteamID
{
	public ulong m_SteamID;

	public CSteamID(ulong id) { m_SteamID = id; }

	/// <summary>
	/// The account number is the low 32 bits of the id.
	/// </summary>
	public AccountID_t GetAccountID() => new AccountID_t((uint)(m_SteamID & 0xFFFFFFFFul));
}

// Callback data
public struct GameOverlayActivated_t
{
	public byte m_bActive;
}

public struct RemoteStoragePublishedFileSubscribed_t
{
	public PublishedFileId_t m_nPublishedFileId;
	public AppId_t m_nAppID;
}

public struct RemoteStoragePublishedFileUnsubscribed_t
{
	public PublishedFileId_t m_nPublishedFileId;
	public AppId_t m_nAppID;
}

public struct ItemInstalled_t
{
	public PublishedFileId_t m_nPublishedFileId;
}

// Call results
public struct CreateItemResult_t : ICallResultStatus
{
	public EResult m_eResult;
	public PublishedFileId_t m_nPublishedFileId;
	public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;

	/// <summary>
	/// The result code can be written through ICallResultStatus here, which the Steamworks.NET
	/// struct does not implement.
	/// </summary>
	EResult ICallResultStatus.Result { set => m_eResult = value; }
}

public struct SubmitItemUpdateResult_t : ICallResultStatus
{
	public EResult m_eResult;
	public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
	public PublishedFileId_t m_nPublishedFileId;

	EResult ICallResultStatus.Result { set => m_eResult = value; }
}

public struct SteamUGCQueryCompleted_t : ICallResultStatus
{
	public UGCQueryHandle_t m_handle;
	public EResult m_eResult;
	public uint m_unNumResultsReturned;

	EResult ICallResultStatus.Result { set => m_eResult = value; }
}

public struct SteamUGCDetails_t
{
	public PublishedFileId_t m_nPublishedFileId;
	public string m_rgchTitle;
	public int m_nPreviewFileSize;
}
