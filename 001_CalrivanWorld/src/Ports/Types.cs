/*
 * Shared limits, enums and small value types used across the world ports. The static classes hold
 * `const` values, which C# copies into every caller at compile time, so changing one needs a
 * rebuild of its users. Every enum here is byte-backed so it stays one byte when stored. The two
 * `InlineArray` structs give fixed-size storage held inside the containing value instead of a
 * separate array.
 */
using System;
using System.Runtime.CompilerServices;

namespace Calrivan.World.Ports;

public static class InventoryLimits
{
    /// <summary>
    /// A full bag of one item holds at most 24 × 50 = 1200 units.
    /// </summary>
    public const int BagSlots = 24;
    public const int StackMax = 50;
    public const long TradeWindowTicks = 360000L;
}

public enum ItemBind : byte
{
    None = 0,
    Pickup = 1
}

public enum ItemKind : byte
{
    Gear = 0,
    Material = 1,
    Consumable = 2,
    Key = 3,
    Rune = 4
}

public static class ItemLimits
{
    public const int MaxRuneSlots = 3;
    /// <summary>
    /// 65535 is `ushort.MaxValue`, so durability fits in 16 bits.
    /// </summary>
    public const int MaxDurability = 65535;
}

public enum ItemRarity : byte
{
    Common = 0,
    Fine = 1
}

public enum ItemSlot : byte
{
    MainHand = 0,
    OffHand = 1,
    Ranged = 2,
    Head = 3,
    Chest = 4,
    Legs = 5,
    Hands = 6,
    Feet = 7,
    Cloak = 8
}

public enum ItemSource : byte
{
    Starter = 0,
    Loot = 1,
    Handover = 2,
    Admin = 3,
    Destroyed = 4,
    Test = 5,
    Vendor = 6,
    Trade = 7,
    Used = 8,
    Rune = 9,
    Quest = 10,
    Gather = 11,
    Craft = 12,
    Market = 13,
    Bank = 14
}

/// <summary>
/// Flags combine: an item both bound and handed over reads `Bound | HandedOver` = 3.
/// </summary>
[Flags]
public enum ItemStates : byte
{
    None = 0,
    Bound = 1,
    HandedOver = 2
}

public enum JudgeMode : byte
{
    ClientTime = 0,
    ServerLag = 1
}

public enum KillerKind : byte
{
    None = 0,
    Player = 1,
    /// <summary>
    /// The values are not contiguous: nothing is defined between 2 and 15.
    /// </summary>
    RootWolf = 16
}

public enum LanternState : byte
{
    Guarded = 0,
    Ready = 1,
    Channel = 2,
    Lit = 3
}

/// <summary>
/// No member is 0, so a zero-initialized field of this type holds an unnamed value; the same holds
/// for `MarketSide`, `ModifierBlock`, `NpcRole`, `ObjectiveWave`, `PlaceKind`, `PracticeDrill`,
/// `QuestObjectiveKind` and `ReactionState`.
/// </summary>
public enum MarketClose : byte
{
    Filled = 1,
    Cancelled = 2,
    Expired = 3
}

public static class MarketLimits
{
    public const int OpenRangeMm = 4000;
    /// <summary>
    /// The close range is 2000 mm wider than the open range, so the two checks are separate and not
    /// interchangeable.
    /// </summary>
    public const int CloseRangeMm = 6000;
    public const int MaxOrdersPerOwner = 20;
    public const int MaxOrdersPerMarket = 4096;
    public const int MaxQty = 9999;
    public const long MaxPrice = 10000000L;
    public const int MaxBoxLines = 32;
    public const byte CoinsLine = 255;
    /// <summary>
    /// Fee and tax constants are in parts of `Bp`. For example, `DefaultSalesTaxBp` 300 is 3%, so
    /// on a 1000-coin sale 1000 × 300 / 10000 = 30, and the 100 listing fee is 1%.
    /// </summary>
    public const int Bp = 10000;
    public const int DefaultListingFeeBp = 100;
    public const int DefaultSalesTaxBp = 300;
    public const long DefaultExpiryTicks = 30240000L;
    public const int ExpiryScanTicks = 50;
}

public enum MarketSide : byte
{
    Buy = 1,
    Sell = 2
}

public enum MaterialGrade : byte
{
    None = 0,
    Common = 1,
    Choice = 2,
    Rare = 3
}

public enum ModifierBlock : byte
{
    Damage = 1,
    Health = 2,
    Passive = 3,
    Shockwave = 4,
    Patch = 5,
    Split = 6,
    Heal = 7,
    EmberGreed = 8
}

public static class ModifierFx
{
    public const int AllyOpacityPercent = 25;
}

/// <summary>
/// The C# 12 `InlineArray` attribute repeats the single field six times. The struct is indexable as
/// six `uint` values and is copied whole when passed by value.
/// </summary>
[InlineArray(6)]
public struct ModifierSlots
{
    private uint _slot;
}

public enum ModifierTrigger : byte
{
    Always = 0,
    PerfectGuard = 1,
    Roll = 2,
    Kill = 3,
    ChargedHit = 4
}

public enum MonsterRank : byte
{
    Common = 0,
    Elite = 1,
    MiniBoss = 2,
    Boss = 3
}

public enum MonsterState : byte
{
    None = 0,
    Idle = 1,
    Chase = 2,
    WindUp = 3,
    Recover = 4,
    Return = 5,
    Dead = 6,
    Alert = 7
}

public enum NightMode : byte
{
    Clock = 0,
    Day = 1,
    Night = 2
}

public static class NpcLimits
{
    public const int TalkRangeMm = 3000;
    public const int CloseRangeMm = 6000;
    public const int MaxLines = 3;
    public const int MaxChoices = 4;
    public const int MaxActions = 4;
    public const int MaxNodes = 64;
    public const int MaxBarks = 8;
    public const int BarkCooldownTicks = 1500;
    public const int BarkRangeMm = 8000;
    public const int BarkScanTicks = 25;
    public const int TalkGestureTicks = 60;
    /// <summary>
    /// Standing runs from -1000 to 1000 inclusive, a span of 2001 values.
    /// </summary>
    public const int MinStanding = -1000;
    public const int MaxStanding = 1000;
    public const int FactionCount = 4;
}

public enum NpcRole : byte
{
    QuestGiver = 1,
    Vendor = 2,
    Ranger = 3,
    Banker = 4,
    CunningFolk = 5,
    Townsfolk = 6
}

public enum ObjectiveKind : byte
{
    None = 0,
    Clear = 1,
    Hold = 2,
    Light = 3,
    Boss = 4,
    Hunt = 5
}

public static class ObjectiveLimits
{
    public const int MaxTargets = 8;
    public const int MaxLanterns = 4;
    public const int MaxWaves = 8;
    public const int MaxCreepSlots = 16;
    public const int MaxPings = 2;
    public const int MaxTicks = 30000;
    public const int MaxRadiusMm = 12000;
    /// <summary>
    /// -1 is the sentinel a done-tick field takes before the objective completes.
    /// </summary>
    public const long NotDone = -1L;
}

public enum ObjectiveWave : byte
{
    Hold = 1,
    Creep = 2
}

/// <summary>
/// Thirty-two `PartMark` entries are stored inline. `_first` only fixes the element type; index the
/// struct itself rather than this field.
/// </summary>
[InlineArray(32)]
public struct PartMarks
{
    private PartMark _first;
}

public enum PathEnd : byte
{
    Goal = 0,
    More = 1,
    Closest = 2
}

public enum PlaceKind : byte
{
    Village = 1,
    Town = 2,
    Hearth = 3,
    SharedCave = 4,
    DungeonDoor = 5,
    Landmark = 6,
    Viewpoint = 7,
    Ruin = 8,
    Secret = 9
}

public enum PotBuy : byte
{
    None = 0,
    Spark = 1,
    Ration = 2,
    Aura = 3
}

public enum PracticeDrill : byte
{
    PerfectGuard = 1,
    CleanDodge = 2
}

public static class PracticePost
{
    /// <summary>
    /// 60000 ms is a one-minute practice session.
    /// </summary>
    public const long SessionMs = 60000L;
    public const int MaxCount = 9999;
}

public enum ProjectileKind : byte
{
    Arrow = 0,
    StaffBolt = 1,
    RuneBolt = 2
}

public static class QuestLimits
{
    public const int MaxSteps = 8;
    public const int MaxWays = 3;
    public const int MaxObjectives = 8;
    public const int MaxHoldWave = 6;
    public const int MaxCount = 1000;
    public const int MaxItemRewards = 4;
    public const int MaxCoinsReward = 1000000;
    public const int MaxXpReward = 1000000;
    public const int MaxActive = 16;
    public const int MaxDefs = 128;
    public const int GiverRangeMm = 4000;
    public const int InteractRangeMm = 3000;
}

public enum QuestObjectiveKind : byte
{
    Talk = 1,
    Kill = 2,
    CampClear = 3,
    Gather = 4,
    Deliver = 5,
    Interact = 6,
    PerfectGuard = 7,
    Kindle = 8,
    VillageLit = 9,
    Mark = 10,
    DungeonFloor = 11,
    Craft = 12,
    Fish = 13,
    Hold = 14
}

public enum QuestStatus : byte
{
    None = 0,
    Active = 1,
    Done = 2
}

public enum ReactionState : byte
{
    Burning = 1,
    Chilled = 2
}

public enum ReelGrade : byte
{
    Miss = 0,
    Good = 1,
    Perfect = 2,
    SurgePress = 3
}

/// <summary>
/// This is a mutable struct, so a copy returned from a property or method does not write back to
/// the source when it is changed.
/// </summary>
public struct ReelState
{
    public long AnchorMs;
    public long AnchorCycle;
    public int CycleMs;
    public int Hits;
    public int Progress;
    public int Tension;
    public bool Clean;
}
