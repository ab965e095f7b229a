/*
 * Plain value types that the world modules keep their state in. They cover rows for banking,
 * wallets, stats, travel and paths, pending strike and rune records, timed effects such as burns,
 * supports and heals, and fixed-length inline buffers. The InlineArray structs give fixed-size
 * storage inside the struct itself, so rows that embed them are single values, copied whole on
 * assignment. ChopLanding is a ref struct so that it can carry Span fields.
 */
using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

#pragma warning disable 1591

namespace Calrivan.World.Modules;

internal struct BankRow
{
    public byte Bought;
    public EntityId OpenNpc;
    public int Player;
}

internal struct BrandRow
{
    public int Village;
    public long Until;
}

internal struct Burn
{
    public EntityId Target;
    public EntityId Attacker;
    public int Player;
    public AttackId Attack;
    public DamageType Type;
    public int Left;
    public int Steps;
    public long Next;
    public bool Paid;
}

internal struct CampRow
{
    public int Rerolls;
    public byte Sold;
    public OfferSlots Offers;
    public PotShares Given;
}

/// <summary>
/// Being a ref struct lets it hold the Struck and ReactedAs spans, but it cannot be boxed, stored
/// in a class field or captured by a lambda, so it lives only on the stack for the call that uses
/// it.
/// </summary>
internal ref struct ChopLanding
{
    public const int MaxStruck = 32;
    public SystemContext Ctx;
    public HealthTable T;
    public IBodyView Bodies;
    public CombatTuning Tuning;
    public IStatView Stats;
    public PendingChop C;
    public MovesetMove Move;
    public long Now;
    public int Damage;
    public DamageType Type;
    public AttackId Attack;
    public bool Fire;
    public ImbueCharge Imbue;
    public int Ax;
    public int Ay;
    public Span<int> Struck;
    public Span<int> ReactedAs;
    public int Count;
    public ulong PaidReactions;
    public int ReactionFocus;
}

/// <summary>
/// Holds two monster and time pairs, the current one and the one before it, so the previous pair is
/// still readable after the current one changes.
/// </summary>
internal struct CounterRow
{
    public EntityId Monster;
    public long LandMs;
    public EntityId PrevMonster;
    public long PrevLandMs;
}

/// <summary>
/// Four inline ulongs give 256 bits inside the row: DiscoveryLimits.Words is 4 and MaxPlaces is 256
/// (4 × 64).
/// </summary>
[System.Runtime.CompilerServices.InlineArray(4)]
internal struct DiscoveryRow
{
    private ulong _word;
}

internal struct DurabilityRow
{
    public int Kits;
    public int Pending;
    public int PendingMain;
    public int PendingRanged;
    public int PendingOff;
    public int PendingArmour;
    public int Strikes;
    public int Shots;
    public int Taken;
    public int Guards;
    public long StruckAt;
    public long ShotAt;
}

internal struct FishLogRow
{
    public FishLogEntries Entries;
}

internal enum GuardRaise : byte
{
    Held = 0,
    Perfect = 1,
    Late = 2,
    None = 3
}

internal enum HoldPhase : byte
{
    Waiting = 0,
    Calling = 1,
    Fighting = 2
}

internal struct ImbueHit
{
    public ImbueCharge Charge;
    public EntityId Attacker;
    public int Player;
    public EntityId Monster;
    public int Dealt;
    public bool Killed;
    public bool OwnBurn;
    public long JudgedMs;
}

/// <summary>
/// Like CounterRow, keeps the current tick value next to the previous one.
/// </summary>
internal struct LandRow
{
    public long Tick;
    public long PrevTick;
}

/// <summary>
/// Three uint slots held inline, so CampRow carries its offers without a separate array.
/// </summary>
[System.Runtime.CompilerServices.InlineArray(3)]
internal struct OfferSlots
{
    private uint _offer;
}

/// <summary>
/// Points is a 16-int buffer embedded in the row, so a PathRow is fixed-size and copying it copies
/// the waypoints too.
/// </summary>
internal struct PathRow
{
    public int GoalX;
    public int GoalY;
    public byte Count;
    public byte Next;
    public PathEnd End;
    public WaypointsXY Points;
}

/// <summary>
/// PendingChop and PendingRune share Attacker, Player, DueTick, PressMs, RewindMs and Imbue, with
/// the same types.
/// </summary>
internal struct PendingChop
{
    public EntityId Attacker;
    public int Player;
    public byte Code;
    public byte Hit;
    public long DueTick;
    public long PressMs;
    public int RewindMs;
    public int CounterRewindMs;
    public int AimX;
    public int AimY;
    public byte Level;
    public ImbueCharge Imbue;
}

internal struct PendingRune
{
    public EntityId Attacker;
    public int Player;
    public uint Rune;
    public long DueTick;
    public long PressMs;
    public int RewindMs;
    public byte Rank;
    public CastAim Aim;
    public int TargetX;
    public int TargetY;
    public byte Landed;
    public ImbueCharge Imbue;
}

internal struct PotRow
{
    public PotBuy Buy;
    public int Price;
    public int Filled;
    public bool Bought;
}

/// <summary>
/// Two int slots held inline; CampRow embeds them as Given.
/// </summary>
[System.Runtime.CompilerServices.InlineArray(2)]
internal struct PotShares
{
    private int _given;
}

internal struct PracticeRow
{
    public int Guards;
    public int Dodges;
    public long LastMs;
}

/// <summary>
/// Embeds CampRow, which in turn embeds OfferSlots and PotShares, so the whole nested row is one
/// value type.
/// </summary>
internal struct RunBodyRow
{
    public int Embers;
    public int Earned;
    public ModifierSlots Modifiers;
    public byte Seat;
    public CampRow Camp;
}

internal struct RunModRow
{
    public ModifierSlots Slots;
    public int AuraHealth;
    public int DamageCap;
    public int HealthCap;
    public RunModifierSet Set;
    public int LightHit;
    public uint MainFamily;
    public uint RangedFamily;
    public long BaseDealt;
    public long AddedDealt;
}

internal struct RunPatch
{
    public EntityId Owner;
    public uint Modifier;
    public int X;
    public int Y;
    public int ReachMm;
    public int Damage;
    public long UntilTick;
    public long NextTick;
}

internal struct StatRow
{
    public GearStats Gear;
    public GearStats Buff;
    public AttributeSpread Points;
    public StatBlock Block;
    public int WildUsed;
    public long WildAt;
    public int PartySync;
}

/// <summary>
/// Kind is a SupportKind whose members start at 1, so a zeroed Support has Kind 0, which matches no
/// named member.
/// </summary>
internal struct Support
{
    public EntityId Target;
    public SupportKind Kind;
    public long Until;
    public int ReachMm;
}

internal enum SupportKind : byte
{
    Ward = 1,
    LastLight = 2,
    HoldOn = 3,
    Bulwark = 4,
    Unbroken = 5
}

internal struct TalentHeal
{
    public uint Rune;
    public EntityId Target;
    public int X;
    public int Y;
    public int ReachMm;
    public int Left;
    public int PerMille;
    public int Steps;
    public long Next;
    public int Tend;
}

internal struct TokenHold
{
    public EntityId Target;
    public byte Take;
    public byte Action;
    public long RestUntil;
}

internal struct TokenStats
{
    public int Claims;
    public int Forced;
    public int Steals;
    public int Cancels;
    public int Releases;
    public int AuditFixes;
}

internal struct TravelRow
{
    public long StartTick;
    public int Ticks;
    public int FromX;
    public int FromY;
    public int Dx;
    public int Dy;
}

internal struct WalletRow
{
    public long Balance;
    public long In;
    public long Out;
}

/// <summary>
/// Sixteen ints held inline; PathRow embeds this buffer as Points.
/// </summary>
[System.Runtime.CompilerServices.InlineArray(16)]
internal struct WaypointsXY
{
    private int _first;
}
