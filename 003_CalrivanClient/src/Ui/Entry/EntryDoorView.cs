using System;
using System.Collections.Generic;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Entry;

/// <summary>An entryway: which door an adventurer can go in,
/// and the dungeon it leads to. <see cref="Rootcellar"/>,
/// <see cref="SunkenMine"/> and <see cref="DrownedCrypt"/>
/// are cellar doors. <see cref="Well"/> is the wishing well's
/// descent.
///
/// The hashes are the door's and the dungeon's content
/// hashes, taken from their id strings.</summary>
public sealed record EntryDoorView(
    string DoorId,
    string DungeonId,
    int X,
    int Y)
{
    public uint Hash { get; } = ContentId.Hash(DoorId);

    public uint DungeonHash { get; } = ContentId.Hash(DungeonId);

    /// <summary>All four entryways: the three cellar doors and
    /// the wishing well, whose descent (`descent:act1`) is its
    /// own dungeon.</summary>
    public static readonly EntryDoorView Rootcellar
        = new(
            "tardale:rootcellar_door",
            "tardale:rootcellar",
            X: 1061800, Y: 1035360);

    public static readonly EntryDoorView SunkenMine
        = new(
            "tardale:sunken_mine_door",
            "tardale:sunken_mine",
            X: 946000, Y: 1260600);

    public static readonly EntryDoorView DrownedCrypt
        = new(
            "tardale:drowned_crypt_door",
            "tardale:drowned_crypt",
            X: 1616000, Y: 620000);

    public static readonly EntryDoorView Well
        = new(
            "tardale:wishing_well",
            "descent:act1",
            X: 1026400, Y: 1010100);

    /// <summary>
    /// Static fields initialise in textual order, so this list must stay below the four doors;
    /// placed above them, it would hold nulls.
    /// </summary>
    public static IReadOnlyList<EntryDoorView> All { get; } =
    [
        Rootcellar, SunkenMine, DrownedCrypt, Well,
    ];

    /// <summary>The reach around a door, in millimetres.</summary>
    public const int InteractMm = 2500;

    public bool InReach(int x, int y)
    {
        // Squares are taken in long because a gap of 100000 mm squares to 10^10, past int's range.
        long dx = x - X, dy = y - Y;
        // Comparing squared distances avoids a square root. The bound is inclusive: dx 1500, dy
        // 2000 gives 6250000, exactly InteractMm squared, and counts as in reach.
        return dx * dx + dy * dy
            <= (long)InteractMm * InteractMm;
    }

    /// <summary>Whether the door leads into a descent.</summary>
    public bool IsDescent =>
        DungeonId.StartsWith("descent:", StringComparison.Ordinal);
}
