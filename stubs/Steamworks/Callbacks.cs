// Stand-in for the Steam client API (Steamworks is not served and no Steam client runs here): callbacks that no client ever raises, call results that fail at once.
namespace Steamworks;

/// <summary>
/// A handler for events the Steam client raises. Without a client none arrive.
/// </summary>
public sealed class Callback<T> where T : struct
{
	public delegate void DispatchDelegate(T param);

	private readonly DispatchDelegate func;

	private Callback(DispatchDelegate func) { this.func = func; }

	public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);
}

/// <summary>
/// Waits for the answer to one asynchronous call. A call that never went out
/// (SteamAPICall_t.Invalid) is answered at once as an I/O failure with no connection, so the
/// caller's failure path runs instead of waiting forever.
/// </summary>
public sealed class CallResult<T> where T : struct
{
	public delegate void APIDispatchDelegate(T param, bool bIOFailure);

	private readonly APIDispatchDelegate func;
	private SteamAPICall_t call = SteamAPICall_t.Invalid;

	private CallResult(APIDispatchDelegate func) { this.func = func; }

	public static CallResult<T> Create(APIDispatchDelegate func) => new CallResult<T>(func);

	public void Set(SteamAPICall_t hAPICall)
	{
		call = hAPICall;
		if (hAPICall != SteamAPICall_t.Invalid)
			return;
		object result = default(T);
		if (result is ICallResultStatus status)
			status.Result = EResult.k_EResultNoConnection;
		func?.Invoke((T)result, true);
	}

	public bool IsActive() => call != SteamAPICall_t.Invalid;

	public void Cancel() { call = SteamAPICall_t.Invalid; }
}

/// <summary>
/// Call results that carry an EResult, so a failed call can say why.
/// </summary>
internal interface ICallResultStatus
{
	EResult Result { set; }
}
