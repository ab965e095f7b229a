using Obririx.Net;
using Calrivan.World.Ports;
using Calrivan.Protocol;
using Obririx.Net.Action;

namespace Calrivan.ClientCore {
public sealed partial class GameClient
{
    // ---- the inspect screen --------------------------------------------------
    //
    // Client asks, server reads: a zero-entry reply is a real answer, not a no-op.
    private readonly IntentChannel<InspectRequestPacket> _inspect = new();

    /// <summary>
    /// The latest populated view, reused as refreshed.
    /// </summary>
    public readonly ItemSlotEntry[] Inspected = new ItemSlotEntry[9];


}
}
