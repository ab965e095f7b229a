using System;
using Godot;
using Calrivan.ClientCore.Update;
using Steamworks;

namespace Calrivan.Client.Net;

/// <summary>
/// Offers a Steam web-API ticket at login, so the server can tie the player to their Steam
/// account.  This is only tried on the "steam" distribution.  Where Steam's native library is
/// missing, or Steam isn't running, the key files alone identify the player.
/// </summary>
public sealed class SteamTicket
{
    /// <summary>
    /// Kept apart from _shared so that a start which yields null is not retried on every read of
    /// Shared.
    /// </summary>
    private static bool _tried;
    private static SteamTicket? _shared;

    /// <summary>
    /// The one live session, or null to play on the key files alone. Resolved lazily, the
    /// first time anything asks.
    /// </summary>
    public static SteamTicket? Shared
    {
        get
        {
            if (!_tried)
            {
                // Set before the attempt, so even an exception escaping TryStart leaves later
                // reads returning null rather than trying again.
                _tried = true;
                _shared = TryStart();
            }
            return _shared;
        }
    }

    // Closures over SteamworksTicket, so that only StartSteamworks touches Steamworks types.
    private readonly System.Func<byte[]?> _take;
    private readonly System.Action _poll;

    public uint AppId { get; }

    private SteamTicket(uint appId, System.Func<byte[]?> take, System.Action poll)
    {
        AppId = appId;
        _take = take;
        _poll = poll;
    }

    private static SteamTicket? TryStart()
    {
        // Steam is only tried on the "steam" distribution.
        if (Distribution.Current != "steam")
        {
            return null;
        }
        try
        {
            return StartSteamworks();
        }
        catch (System.Exception e) when (
            e is System.DllNotFoundException
            or System.EntryPointNotFoundException
            or System.BadImageFormatException
            or System.IO.FileLoadException
            or System.IO.FileNotFoundException
        )
        {
            // No usable Steam library on this machine: the key files identify the player.
            GD.Print($"login: no Steam on this machine ({e.GetType().Name}); key files only");
            return null;
        }
    }

    // NoInlining keeps the Steamworks types out of TryStart, so a missing native library
    // fails inside TryStart's try/catch.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static SteamTicket? StartSteamworks()
    {
        SteamworksTicket? ticket = SteamworksTicket.TryStart();
        if (ticket == null)
        {
            return null;
        }
        // The lambda keeps the SteamworksTicket, and with it the callback registered in _answer,
        // reachable for as long as this session lives.
        return new SteamTicket(ticket.AppId, () => ticket.Take(), SteamworksTicket.Poll);
    }

    /// <summary>
    /// Does nothing until Shared has been read once, because _shared stays null until then.
    /// </summary>
    public static void PollShared() => _shared?._poll();
    public byte[]? Take() => _take();
}

// Everything that touches Steamworks directly, kept apart so the rest loads without it.
internal sealed class SteamworksTicket
{
    // _pending is the ticket being requested; _handedOver is the last one given out,
    // kept valid until a newer one replaces it.
    private readonly Callback<GetTicketForWebApiResponse_t> _answer;
    private HAuthTicket _pending = HAuthTicket.Invalid;
    private HAuthTicket _handedOver = HAuthTicket.Invalid;
    private byte[]? _ready;

    public uint AppId { get; }

    private SteamworksTicket(uint appId)
    {
        AppId = appId;
        _answer = Callback<GetTicketForWebApiResponse_t>.Create(OnAnswer);
        Request();
    }

    public static SteamworksTicket? TryStart()
    {
        if (!SteamAPI.Init())
        {
            GD.Print("login: Steam is not running for this game; key files only");
            return null;
        }
        return new SteamworksTicket(SteamUtils.GetAppID().m_AppId);
    }

    public static void Poll() => SteamAPI.RunCallbacks();

    public byte[]? Take()
    {
        byte[]? ticket = _ready;
        // Null means no answer yet. Only a request that failed, and so cleared _pending, is
        // re-sent here, so repeated calls while waiting don't pile up requests.
        if (ticket == null)
        {
            if (_pending == HAuthTicket.Invalid)
            {
                Request();
            }
            return null;
        }
        _ready = null;

        // The previously handed-over ticket is cancelled only now that a new one replaces it,
        // since a handshake in flight may still be using it.
        if (_handedOver != HAuthTicket.Invalid)
        {
            SteamUser.CancelAuthTicket(_handedOver);
        }
        // _ready is only ever filled by the answer to _pending, so the bytes returned belong to
        // that handle.
        _handedOver = _pending;
        Request();
        return ticket;
    }

    private void Request()
    {
        _pending = SteamUser.GetAuthTicketForWebApi(WebApiIdentity);
    }

    // The identity the server checks the ticket against.
    private const string WebApiIdentity = "hearthgrove";

    private void OnAnswer(GetTicketForWebApiResponse_t answer)
    {
        // Answers to older requests are ignored, so only the latest request can fill _ready.
        if (answer.m_hAuthTicket != _pending)
        {
            return;
        }
        // Only 1 to 1024 bytes are accepted. Any other length is treated like a failed request.
        if (answer.m_eResult != EResult.k_EResultOK || answer.m_cubTicket <= 0 || answer.m_cubTicket > 1024)
        {
            GD.PushWarning($"login: Steam made no ticket ({answer.m_eResult})");
            // Clearing _pending lets the next Take send a fresh request.
            _pending = HAuthTicket.Invalid;
            return;
        }
        // ToArray copies the bytes out of the callback's buffer.
        _ready = answer.m_rgubTicket.AsSpan(0, answer.m_cubTicket).ToArray();
    }
}
