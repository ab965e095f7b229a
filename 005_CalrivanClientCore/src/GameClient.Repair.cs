using System.Buffers.Binary;
using Obririx.Net;
using Calrivan.World.Ports;
using Calrivan.Protocol;
using Obririx.Net.Action;

namespace Calrivan.ClientCore {
public sealed partial class GameClient
{
    // ---- repair ---------------------------------------------------------
    private readonly IntentChannel<RepairIntentPacket> _repairIntent = new();
}
}
