/*
 * Contract for per-frame simulation parts. OnStarted is optional and does nothing by default.
 */
using Calrivan.ClientCore;

namespace Calrivan.Client.Net;

public interface INetSimPart
{
    NetSimPhase Phase { get; }

    void Update(long nowMs, in ControlFrame frame, GameClient client);

    void OnStarted(GameClient client, IControlSource controls)
    {
    }
}
