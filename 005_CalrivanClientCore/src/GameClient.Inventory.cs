using System.Buffers.Binary;
using Obririx.Net;
using Calrivan.World.Ports;
using Calrivan.Protocol;
using Obririx.Net.Action;

namespace Calrivan.ClientCore {
public sealed partial class GameClient
{
    // ---- items (server-authoritative inventory) --------------------------
    //
    // The hand edits through intents. Never a local mirror:
    // the inventory panel reads OwnBag/OwnGear after their snapshots land.
    private readonly IntentChannel<ItemIntentPacket> _itemIntent = new();
    /// <summary>
    /// 24 bag slots, written only from server snapshots, never by local edits.
    /// </summary>
    public ItemSlotEntry[] OwnBag { get; } = new ItemSlotEntry[24];
    public ItemSlotEntry[] OwnGear { get; } = new ItemSlotEntry[9];

}
}
