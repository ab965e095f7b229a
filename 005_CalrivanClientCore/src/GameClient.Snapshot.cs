/*
 * Holds the snapshot history, which TakeMonsters queries by seq for entity rows, plus a 256-entry
 * uint array.
 */
using System.Runtime.CompilerServices;
using Obririx.Net;
using Calrivan.World;
using Obririx.Net.Action;
using Calrivan.Protocol;

namespace Calrivan.ClientCore {
public sealed partial class GameClient
{
    // ---- snapshot / input timeline -------------------------------------------
    private readonly SnapshotHistory<EntityState, SnapshotEntry> _snap =
        new(32, 20, 64);
    private uint[] _removed = new uint[256];
}
}
