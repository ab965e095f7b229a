/*
 * Shared combat, economy, crafting, fishing and save vocabulary for the world: byte-backed enums,
 * static classes of numeric limits and rules, the Arrow and BoltLoad value types, fixed 32-entry
 * fish log storage, and the IBankView and IBodyView interfaces. Several enums start at 1 or end in
 * a Last alias equal to their top member. Several limit and section classes share names with ids
 * in CharacterSectionIds.
 */
namespace Calrivan.World.Ports;

using System;

using Obririx.Sim.Kernel;

public enum AbilityKind : byte
{
    Empty = 0,
    Talent = 1,
    RuneSocket = 2
}

/// <summary>
/// Starts at 1, so a zeroed ArenaOp matches no named member.
/// </summary>
public enum ArenaOp : byte
{
    Douse = 1,
    Break = 2,
    Mend = 3
}

/// <summary>
/// Vx and Vy are shorts (−32768 to 32767), while X, Y and LeftMm are ints.
/// </summary>
public struct Arrow
{
    public ProjectileKind Kind;
    public AttackId Attack;
    public int RadiusMm;
    public BoltLoad Bolt;
    public ushort Id;
    public EntityId Shooter;
    public int X;
    public int Y;
    public short Vx;
    public short Vy;
    public int LeftMm;
    public int Damage;
    public int RewindMs;
    public long BornTick;
    public ShotKind Shot;
    public byte Pierce;
    public int Pierced;
    public int CounterRewindMs;
    public bool Burning;
    public ImbueCharge Imbue;
}

public enum ArrowEndReason : byte
{
    Range = 0,
    Monster = 1,
    Collider = 2,
    Border = 3,
    Fizzle = 4
}

/// <summary>
/// Values 1, 6 and 7 are unnamed, so a byte cast to AttackId need not match a member.
/// </summary>
public enum AttackId : byte
{
    None = 0,
    PlayerSwing1 = 2,
    PlayerSwing2 = 3,
    PlayerFinisher = 4,
    PlayerArrow = 5,
    StunRecover = 8,
    StunFlinch = 9,
    StunKnocked = 10
}

/// <summary>
/// CloseRangeMm is 2000 more than OpenRangeMm.
/// </summary>
public static class BankLimits
{
    public const int MaxSlots = 120;
    public const int MaxExpansions = 10;
    public const int OpenRangeMm = 4000;
    public const int CloseRangeMm = 6000;
}

public enum BoardRequestState : byte
{
    Open = 0,
    Taken = 1,
    Ready = 2,
    DoneThisPosting = 3,
    Full = 4
}

public static class BodyHistory
{
    public const int Ticks = 16;
    public const int MaxRewindMs = 280;
}

public enum BodyKind : byte
{
    None = 0,
    Player = 1,
    Monster = 2,
    Npc = 3,
    Node = 4
}

/// <summary>
/// PaidReactions is a 64-bit ulong, the same type ChopLanding uses for its field of that name.
/// </summary>
public struct BoltLoad
{
    public byte Code;
    public byte Hit;
    public uint Rune;
    public byte Rank;
    public DamageType Type;
    public int Hits;
    public int Plain;
    public bool Countered;
    public ulong PaidReactions;
}

public enum BrainAim : byte
{
    Target = 0,
    Heading = 1
}

/// <summary>
/// Members are distinct powers of two, so they combine: Heal | Embers is 5.
/// </summary>
[Flags]
public enum BrainLanding : byte
{
    None = 0,
    Heal = 1,
    SporePool = 2,
    Embers = 4,
    RouseCamp = 8
}

public enum BrainWalk : byte
{
    Chase = 0,
    Stalk = 1,
    Front = 2,
    Rooted = 3
}

public enum CancelBy : byte
{
    Roll = 0,
    Guard = 1,
    Next = 2,
    Cast = 3
}

/// <summary>
/// Ids run from 1 to 21 with no gaps or repeats. Descent, Focus and Food share their names with
/// DescentSection, FocusSection and FoodSection, which hold a version and byte count each.
/// </summary>
public static class CharacterSectionIds
{
    public const ushort Bodies = 1;
    public const ushort Combat = 2;
    public const ushort Stats = 3;
    public const ushort Inventory = 4;
    public const ushort Loadout = 5;
    public const ushort Lockouts = 6;
    public const ushort Wallet = 7;
    public const ushort Quests = 8;
    public const ushort Skills = 9;
    public const ushort Crafting = 10;
    public const ushort Standing = 11;
    public const ushort Focus = 12;
    public const ushort Food = 13;
    public const ushort Discovery = 14;
    public const ushort Chat = 15;
    public const ushort Talents = 16;
    public const ushort Bank = 17;
    public const ushort Fishing = 18;
    public const ushort Parts = 19;
    public const ushort Descent = 20;
    public const ushort Trinkets = 21;
}

public static class CleanDodge
{
    public const int Focus = 10;
}

/// <summary>
/// Last aliases the highest value (16, Fishing), so a reason added after Fishing needs Last raised
/// to match.
/// </summary>
public enum CoinReason : byte
{
    VendorBuy = 1,
    VendorSell = 2,
    Repair = 3,
    Quest = 4,
    Loot = 5,
    Trade = 6,
    Admin = 7,
    Test = 8,
    VendorBuyback = 9,
    RuneSocket = 10,
    Respec = 11,
    MarketEscrow = 12,
    MarketFee = 13,
    MarketCollect = 14,
    BankSlots = 15,
    Fishing = 16,
    Last = 16
}

public enum ColliderKind : byte
{
    Circle = 1,
    Box = 2,
    Segment = 3
}

public enum CoreAttribute : byte
{
    Might = 0,
    Finesse = 1,
    Lore = 2,
    Vigour = 3
}

public enum CounterCap : byte
{
    Melee = 0,
    Arrow = 1
}

/// <summary>
/// As a percentage, 250 makes a 40-damage hit into 100 (40 × 250 / 100).
/// </summary>
public static class CounterThrust
{
    public const int DamagePercent = 250;
    public const int Poise = 60;
    public const int Focus = 10;
    public const int PerfectGuardPoise = 25;
}

/// <summary>
/// Last aliases Steady (4), the top member.
/// </summary>
public enum CraftAction : byte
{
    Strike = 0,
    Draw = 1,
    Quench = 2,
    Fold = 3,
    Steady = 4,
    Last = 4
}

/// <summary>
/// Last aliases Dull (4), the top member.
/// </summary>
public enum CraftCondition : byte
{
    Even = 0,
    Hot = 1,
    Bright = 2,
    Brittle = 3,
    Dull = 4,
    Last = 4
}

public enum CraftKind : byte
{
    Work = 0,
    Batch = 1
}

/// <summary>
/// IdleTimeoutMs is 60000, which is 60 seconds.
/// </summary>
public static class CraftLimits
{
    public const int ReachMm = 3000;
    public const int MaxRecipes = 256;
    public const int MaxStations = 256;
    public const int MaxInputs = 4;
    public const int MaxBatch = 20;
    public const int MaxSteps = 24;
    public const int IdleTimeoutMs = 60000;
    public const int MoveCancelMm = 300;
    public const int DayTicks = 4320000;
}

public enum DamageAffinity : byte
{
    Normal = 0,
    Weak = 1,
    Resists = 2
}

public enum DamageType : byte
{
    Physical = 0,
    Fire = 1,
    Frost = 2,
    Lightning = 3,
    Rot = 4
}

public enum DialogueActionKind : byte
{
    Standing = 1,
    QuestAccept = 2,
    QuestTurnIn = 3,
    QuestMark = 4
}

public enum DialogueConditionKind : byte
{
    Always = 0,
    StandingAtLeast = 1,
    Origin = 2,
    StokerRankAtLeast = 3,
    HasFolkCharm = 4,
    QuestCanAccept = 5,
    QuestActive = 6,
    QuestReady = 7,
    QuestDone = 8,
    Flag = 9,
    VillageLit = 10
}

/// <summary>
/// Words (4) times 64 bits gives MaxPlaces (256); MaxXpPerMille 5000 is five times.
/// </summary>
public static class DiscoveryLimits
{
    public const int MaxPlaces = 256;
    public const int Words = 4;
    public const int ScanEveryTicks = 25;
    public const int MaxRadiusMm = 100000;
    public const int SecretReachMm = 3000;
    public const int MaxXpPerMille = 5000;
    public const int MaxCoins = 500;
}

public enum DodgeKind : byte
{
    Roll = 0,
    Quickstep = 1,
    Heavy = 2
}

/// <summary>
/// Starts at 1 and Last aliases Market (4).
/// </summary>
public enum EconomySwitch : byte
{
    VendorBuy = 1,
    VendorSell = 2,
    Repair = 3,
    Market = 4,
    Last = 4
}

public enum EmberPay : byte
{
    Objective = 1,
    ParBonus = 2
}

public enum Faction : byte
{
    None = 0,
    Ting = 1,
    Crofters = 2,
    Company = 3,
    Stokers = 4
}

public enum FinishBand : byte
{
    Plain = 0,
    Fine = 1,
    Masterwork = 2
}

public static class FireArrows
{
    public const int ProbeMm = 500;
    public const int IgniteHalfWidthMm = 500;
}

/// <summary>
/// Members are distinct powers of two, so they combine: Darter | Surge is 18.
/// </summary>
[Flags]
public enum FishBehaviour : byte
{
    None = 0,
    Steady = 1,
    Darter = 2,
    Runner = 4,
    Tirer = 8,
    Surge = 16,
    Breakpoint = 32
}

/// <summary>
/// TiredWindowMs and TiredMs are both 180000, three minutes. CompanyPerMille 50 is 5% and
/// CompanyMaxPerMille 150 is 15%, three times that.
/// </summary>
public static class FishLimits
{
    public const int ReachMm = 3000;
    public const int TensionPips = 3;
    public const int IdleTimeoutMs = 15000;
    public const int ReelIdleCycles = 5;
    public const int TiredCatches = 6;
    public const int TiredWindowMs = 180000;
    public const int TiredMs = 180000;
    public const int CompanyRangeMm = 12000;
    public const int CompanyPerMille = 50;
    public const int CompanyMaxPerMille = 150;
    public const int PerfectExtra = 1;
    public const int MaxWaters = 4;
    public const int MaxSizeCm = 250;
}

/// <summary>
/// Thirty-two entries held inline, the same count as FishLogLimits.MaxFish.
/// </summary>
[System.Runtime.CompilerServices.InlineArray(32)]
public struct FishLogEntries
{
    private FishLogEntry _first;
}

/// <summary>
/// MaxPity 255 is the largest value a byte holds.
/// </summary>
public static class FishLogLimits
{
    public const int MaxFish = 32;
    public const int MaxPity = 255;
    public const int MaxTreasures = 16;
    public const int MaxRodPips = 8;
    public const int BoardReachMm = 3000;
    public const int BoardPlaces = 5;
}

public enum FishOutcome : byte
{
    Hook = 0,
    PerfectHook = 1,
    Spook = 2,
    Reel = 3,
    Snap = 4,
    Catch = 5,
    Stop = 6,
    Caught = 7
}

public enum FishPhase : byte
{
    None = 0,
    Bite = 1,
    Reel = 2
}

public enum FishStop : byte
{
    None = 0,
    Moved = 1,
    Down = 2,
    Idle = 3
}

public enum FishTime : byte
{
    Any = 0,
    Night = 1,
    DawnDusk = 2
}

public static class FocusSection
{
    public const ushort Version = 2;
    public const int Bytes = 16;
}

/// <summary>
/// Cap is 5 and MaxCap is 8, so MaxCap leaves room for 3 more above Cap.
/// </summary>
public static class FoodRules
{
    public const int Cap = 5;
    public const int MaxCap = 8;
    public const int EatTicks = 40;
    public const int WalkPercent = 40;
    public const int EncounterGraceTicks = 250;
    public const int HealStepTicks = 25;
}

public static class FoodSection
{
    public const ushort Version = 1;
    public const int Bytes = 12;
}

public enum GatherStop : byte
{
    Done = 0,
    Moved = 1,
    Down = 2,
    Idle = 3,
    Depleted = 4
}

public enum HitWeight : byte
{
    Light = 0,
    Normal = 1,
    Heavy = 2
}

public enum HookGrade : byte
{
    Early = 0,
    Perfect = 1,
    Good = 2,
    Late = 3
}

/// <summary>
/// OpenBank reports success as a bool and hands back the npc through its out parameter.
/// </summary>
public interface IBankView
{
    BankDef Def { get; }
    bool OpenBank(EntityId character, out EntityId npc);
    int Bought(EntityId character);
    int Capacity(EntityId character);
    ItemStack At(EntityId character, int slot);
}

/// <summary>
/// Exposes body state as ReadOnlySpan columns plus methods that take an int index, so callers can
/// read body state but cannot write through these spans.
/// </summary>
public interface IBodyView
{
    int SlotCount { get; }
    int BodyCount { get; }
    int PlayerCount { get; }
    ReadOnlySpan<int> PlayerIndices { get; }
    ReadOnlySpan<uint> Generation { get; }
    ReadOnlySpan<BodyKind> Kind { get; }
    ReadOnlySpan<int> X { get; }
    ReadOnlySpan<int> Y { get; }
    ReadOnlySpan<byte> Facing { get; }
    ReadOnlySpan<long> DodgeUntilTick { get; }
    ReadOnlySpan<long> DodgeStartMs { get; }
    ReadOnlySpan<long> DodgeJudgedMs { get; }
    ReadOnlySpan<int> LagBoundMs { get; }
    ReadOnlySpan<DodgeKind> DodgeKind { get; }
    ReadOnlySpan<WorkKind> Work { get; }
    ReadOnlySpan<long> WorkUntilTick { get; }
    WorkKind WorkAt(int index, long tick);
    ReadOnlySpan<byte> WarpSeq { get; }
    bool InDoorFade(int index, long tick);
    bool Sprinted(int index, long tick);
    bool Nudged(int index, long tick, out int dx, out int dy);
    MotionState Motion(int index);
    long CharacterAt(int index);
    void PositionAt(int index, long ms, out int x, out int y);
    EntityId EntityAt(int index);
    bool TryGetPlayer(int player, out EntityId entity);
    int PlayerAt(int index);
    bool IsDodging(int index, long tick);
}
