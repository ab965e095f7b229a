/*
 * Holds the player report's state: a client-minted intent channel and a preallocated outgoing
 * buffer.
 */
using Calrivan.World.Ports;
using Calrivan.Protocol;
using Obririx.Net;
using Obririx.Net.Action;

namespace Calrivan.ClientCore {
// Player report, one packet each way.
public sealed partial class GameClient
{
    private readonly IntentChannel<PlayerReportPacket> _playerReport = new();
    /// <summary>
    /// Allocated once, so each report send reuses it.
    /// </summary>
    private readonly byte[] _reportOut = new byte[16005];
}
}
