/*
 * Holds the fixed talent counts, the effect values that nodes carry, and the change kinds a
 * receipt records. Both enums are byte-sized.
 */
namespace Calrivan.World.Ports;

/// <summary>The talents' authored caps.</summary>
public static class TalentLimits
{
    public const int Slots = 2;
    public const int MaxTiers = 6;
    public const int MaxRanks = 5;
    public const int MaxNodes = 512;
    public const int BarSlots = 4;
    public const int MaxRuneSocket = 2;
}

/// <summary>
/// A node's mechanical slot.
/// </summary>
public enum TalentEffect : byte
{
    /// <summary>Catalog-only nodes with no mechanical effect.</summary>
    None = 0,
    /// <summary>
    /// The values run from 1 to 30 without gaps. RunModifierSet.PassiveValue compares effects by
    /// value, so renumbering one changes which blocks it sums.
    /// </summary>
    Riposte = 1,
    Stalwart = 2,
    ThickHide = 3,
    Brace = 4,
    Shieldwall = 5,
    KeenEdge = 6,
    WarmHands = 7,
    MendingGuard = 8,
    Tend = 9,
    SecondBreath = 10,
    SteadyHands = 11,
    Kindred = 12,
    Kindling = 13,
    CoalMend = 14,
    BankedCoals = 15,
    Smoulder = 16,
    Hearthfire = 17,
    Flashpoint = 18,
    ColdBlood = 19,
    Rime = 20,
    GlacialGuard = 21,
    Thaw = 22,
    WinterCoat = 23,
    LongNight = 24,
    Static = 25,
    QuickFeet = 26,
    Conductor = 27,
    Overcharge = 28,
    GroundWire = 29,
    Gale = 30,
}

/// <summary>A receipt's change kind.</summary>
public enum TalentChange : byte
{
    /// <summary>
    /// Change kinds start at 1, so the default value 0 has no name.
    /// </summary>
    Rank = 1,
    Refund = 2,
    AttributeSpend = 3,
    AttributeRefund = 4,
    Bind = 5,
    Switch = 6,
}
