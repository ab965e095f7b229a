using System.Collections.Generic;
using System.Buffers.Binary;
using Obririx.Net;
using Calrivan.World.Ports;
using Calrivan.Protocol;
using Obririx.Net.Action;

namespace Calrivan.ClientCore {
public sealed partial class GameClient
{
    // ---- loot ---------------------------------------------------------------
    //
    // Client-minted seq like every intent channel.
    private readonly IntentChannel<LootIntentPacket> _lootIntent = new();
    /// <summary>Loot grants waiting for their ghost.</summary>
    private readonly Queue<LootGrantedPacket> _loot = new();
    /// <summary>Still standing drops.</summary>
    private readonly List<LootGrantedPacket> _piles = new();
    /// <summary>
    /// Chests are kept in their own list, apart from the standing piles.
    /// </summary>
    private readonly List<LootChestPacket> _chests = new();
}
}
