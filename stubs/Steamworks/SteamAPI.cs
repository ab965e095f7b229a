// Stand-in for Steamworks.NET (the Steam sign-in service), which no package registry here serves.
// It holds only the members the client's Net/SteamTicket.cs calls. There is no Steam client on
// these machines, so SteamAPI.Init() answers false and the client takes its key-file login.
namespace Steamworks;

public static class SteamAPI
{
    /// <summary>No Steam client runs here, so Steam never starts.</summary>
    public static bool Init() => false;

    public static void RunCallbacks()
    {
    }
}

public static class SteamUtils
{
    public static AppId_t GetAppID() => default;
}

public static class SteamUser
{
    /// <summary>Without Steam there is no ticket to ask for.</summary>
    public static HAuthTicket GetAuthTicketForWebApi(string identity) => HAuthTicket.Invalid;

    public static void CancelAuthTicket(HAuthTicket ticket)
    {
    }
}

public struct AppId_t
{
    public uint m_AppId;
}

public readonly record struct HAuthTicket(uint m_HAuthTicket)
{
    public static readonly HAuthTicket Invalid = new(0);
}

public enum EResult
{
    k_EResultOK = 1,
    k_EResultFail = 2,
}

public struct GetTicketForWebApiResponse_t
{
    public HAuthTicket m_hAuthTicket;
    public EResult m_eResult;
    public int m_cubTicket;
    public byte[] m_rgubTicket;
}

/// <summary>A registered answer handler; without Steam nothing is ever dispatched to it.</summary>
public sealed class Callback<T>
{
    public delegate void DispatchDelegate(T param);

    private readonly DispatchDelegate _handler;

    private Callback(DispatchDelegate handler) => _handler = handler;

    public static Callback<T> Create(DispatchDelegate handler) => new(handler);
}
