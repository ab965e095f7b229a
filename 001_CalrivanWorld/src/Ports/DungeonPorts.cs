/*
 * Shared dungeon and descent vocabulary: room, point, door, encounter and hazard enums, hazard
 * state, and numeric limits for tiers, roots, descents and the descent save section. Several enums
 * start at 1, so their zero default matches no named member.
 */
namespace Calrivan.World.Ports;

using System;

using Obririx.Sim.Kernel;

public enum DungeonRoomKind : byte
{
    Entry = 1,
    Hall = 2,
    Pack = 3,
    Puzzle = 4,
    Rest = 5,
    MiniBoss = 6,
    Boss = 7,
    Stair = 8,
    Exit = 9,
    Market = 10
}

public enum DungeonPointKind : byte
{
    Lantern = 1,
    Vent = 2,
    BrandHearth = 3,
    RestHearth = 4,
    Exit = 5,
    Brazier = 6,
    TarBarrel = 7,
    RotFloor = 8,
    FloodFloor = 9
}

public static class DungeonRules
{
    public const int ReachMm = 2000;
    public const int RootFull = 1000;
    /// <summary>
    /// At these rates a root goes from 0 to RootFull (1000) in 143 ticks (1000 / 7 rounded up) and
    /// back to 0 in 50 ticks (1000 / 20).
    /// </summary>
    public const int RootGrowPerTick = 7;
    public const int RootShrinkPerTick = 20;
}

/// <summary>
/// Codes run from 0 to Max (7), which fits in three bits.
/// </summary>
public static class DungeonTierCodes
{
    public const byte Normal = 0;
    public const byte Hard = 1;
    public const byte FirstFloor = 2;
    public const byte Max = 7;
}

public static class DungeonTierLimits
{
    public const int MaxLevelOffset = 10;
    public const int MaxEliteExtra = 4;
    public const int MaxBonusRolls = 3;
    public const int MaxPartySize = 4;
    /// <summary>
    /// Per mille values: 250 is 25%, 5000 is five times, 3000 is three times.
    /// </summary>
    public const int MinScalePerMille = 250;
    public const int MaxHealthPerMille = 5000;
    public const int MaxDamagePerMille = 3000;
    public const int MaxTrashExtra = 4;
    public const int MaxFloors = 8;
    public const int MaxRequires = 4;
}

public enum BossMarkPick : byte
{
    Target = 1,
    Others = 2
}

public enum DoorRule : byte
{
    Open = 0,
    Roots = 1,
    Vents = 2,
    Cleared = 3,
    Item = 4,
    Carried = 5,
    OneWay = 6,
    Sealed = 7
}

public enum DoorSide : byte
{
    None = 0,
    Outer = 1,
    Inner = 2
}

public enum EncounterSlotKind : byte
{
    Trash = 1,
    Elite = 2,
    MiniBoss = 3,
    Boss = 4
}

/// <summary>
/// Win is an alias of Cleared and both equal 2, so a switch cannot list both as case labels.
/// </summary>
public enum EncounterSlotState : byte
{
    Empty = 0,
    Live = 1,
    Cleared = 2,
    Win = Cleared
}

/// <summary>
/// HeartrotPool jumps to 16, leaving 5 to 15 unnamed.
/// </summary>
public enum HazardKind : byte
{
    None = 0,
    SporePool = 1,
    MotherPool = 2,
    BloomPool = 3,
    Embers = 4,
    HeartrotPool = 16
}

public struct HazardState
{
    public int Id;
    public HazardKind Kind;
    public int X;
    public int Y;
    public int RadiusMm;
    public long SpawnTick;
    public long EndTick;
    public int ArmTicks;
    public int PeriodTicks;
    public int Damage;
    public AttackId Cause;
    public EntityId Owner;
}

public enum HazardType : byte
{
    Spore = 1,
    Rot = 2,
    Fire = 3
}

public static class DescentLimits
{
    public const int MaxActs = 4;
    public const int MaxDepth = 20;
    public const int MaxSparks = 10;
    public const int MaxSecondWinds = 10;
    public const int ModifierSlots = 6;
    public const int MaxEmbers = 1000000;
}

public static class DescentSection
{
    public const ushort Version = 3;
    public const int Bytes = 51;
}
