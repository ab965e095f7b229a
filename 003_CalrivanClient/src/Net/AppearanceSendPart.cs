/*
 * Keeps an appearance choice set before the simulation starts and sends it once when it starts.
 * Send can also be called directly and returns false for an invalid look or a null client.
 */
using Calrivan.ClientCore;

namespace Calrivan.Client.Net;

public sealed class AppearanceSendPart : INetSimPart
{
    private LookChoice? _onStart;

    public NetSimPhase Phase => NetSimPhase.None;

    public void SendOnStart(LookChoice look) => _onStart = look;

    public void OnStarted(GameClient client, IControlSource controls)
    {
        var look = _onStart;
        // Cleared before sending, so a second OnStarted call does not send the same look again.
        _onStart = null;
        if (look is not null)
        {
            Send(client, look);
        }
    }

    public void Update(long nowMs, in ControlFrame frame, GameClient client)
    {
    }

    public static bool Send(GameClient client, LookChoice look)
    {
        if (look.IsValid && client is not null)
        {
            return client.SendAppearance(look.ToAppearance());
        }
        return false;
    }
}
