/*
 * Byte-backed enums naming arena roles, gate kinds and the four sides sockets face.
 */
namespace Calrivan.World.DungeonGen;

public enum ArenaRole : byte
{
    Arena = 0,
    Landing = 1,
    Stair = 2,
    Boss = 3
}

public enum GenGate : byte
{
    Auto = 0,
    Open = 1,
    Cleared = 2,
    Switches = 3,
    OneWay = 4,
    Carried = 5,
    Lock = 6
}

/// <summary>
/// Opposite sides differ by two: North/South, East/West.
/// </summary>
public enum GenSide : byte
{
    North = 0,
    East = 1,
    South = 2,
    West = 3
}
