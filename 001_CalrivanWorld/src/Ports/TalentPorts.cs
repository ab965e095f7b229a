using System;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public sealed record AbilityBindCommand(byte BarSlot, AbilityKind Kind, uint Value) : Command;

public sealed record TalentFocusCommand(EntityId Entity, int Caster, uint Rune, int Cost) : Command
{
    /// <summary>
    /// Rank and Aim are optional; left unset they hold their type's default.
    /// </summary>
    public byte Rank { get; init; }
    public CastAim Aim { get; init; }
}

public sealed record TalentCastCommand(byte BarSlot) : Command
{
    /// <summary>
    /// Left unset, this is zero.
    /// </summary>
    public long ViewMs { get; init; }
    public CastAim Aim { get; init; }
}

public sealed record BuildSwitchCommand(byte Slot) : Command;

public sealed record TestLevelCommand(int Level) : Command;

public sealed record AdminLevelCommand(int Level) : Command;

/// <summary>
/// What the tree did to a caster — rank taken or refunded, an armed option spent,
/// the pool on a build switch.
/// </summary>
public sealed record TalentChangedEvent(int Player, EntityId Entity, TalentChange What, uint Subject,
    int Value) : SimEvent;

/// <summary>
/// The talent tree's passive constants and pure point functions.
/// </summary>
public static class TalentPassives
{
    public const int ShieldwallMm = 3000;
    public const int MendingGuardMm = 4000;
    public const int SecondBreathTicks = 150;
    public const int HearthfireTicks = 200;
    public const int FlashpointPerMille = 300;

    public const string EmberField = "base:cast_ember_field";
    public const string Fireball = "base:cast_fireball";
    public const string IceFreeze = "base:cast_ice_freeze";
    public const string Thunderclap = "base:cast_thunderclap";

    public const int StaticTicks = 200;
    public const int OverchargePercent = 80;
    public const int GroundWireMm = 6000;
    public const int GaleTicks = 150;
    public const int ChillPerMille = 300;
    public const int BossChillPerMille = 150;

    /// <summary>
    /// The ticks are scaled before the rate, each step truncating: at 150 ticks, 25 * 150 / 50 is
    /// 75, so 1000 per mille yields 75 stamina and 500 yields 37.
    /// </summary>
    public static int SecondBreathStamina(int perMille) => RegenStamina(perMille, SecondBreathTicks);

    /// <summary>
    /// The gust's stacked bonus at a tick, zero once the window has passed.
    /// </summary>
    public static int GaleAt(in ActionState a, long tick) => tick >= a.GaleUntil ? 0 : a.GalePerMille;

    /// <summary>
    /// The stack caps at the read's width; a wider number would type back
    /// negative.
    /// </summary>
    public static void StartGale(ref ActionState a, long tick, int perMille)
    {
        // A non-positive rate leaves any running window and bonus as they were; a positive one
        // replaces both rather than adding to them.
        if (perMille <= 0) return;

        a.GaleUntil = tick + GaleTicks;
        a.GalePerMille = (short)IntMath.Min(perMille, short.MaxValue);
    }

    // The arithmetic the Hearthfire and Endurance ticks share, so the strip's read
    // and the tick's grant can never disagree about what a given rate is worth.
    public static int RegenStamina(int perMille, int ticks) => (int)(25L * ticks / 50 * perMille / 1000);

    /// <summary>
    /// Names must match exactly, case included; anything else throws, naming the node so a bad tree
    /// entry can be traced.
    /// </summary>
    public static TalentEffect Parse(string id, string s) => s switch
    {
        "riposte" => TalentEffect.Riposte,
        "stalwart" => TalentEffect.Stalwart,
        "thick_hide" => TalentEffect.ThickHide,
        "brace" => TalentEffect.Brace,
        "shieldwall" => TalentEffect.Shieldwall,
        "keen_edge" => TalentEffect.KeenEdge,
        "warm_hands" => TalentEffect.WarmHands,
        "mending_guard" => TalentEffect.MendingGuard,
        "tend" => TalentEffect.Tend,
        "second_breath" => TalentEffect.SecondBreath,
        "steady_hands" => TalentEffect.SteadyHands,

        "kindred" => TalentEffect.Kindred,
        "kindling" => TalentEffect.Kindling,
        "coal_mend" => TalentEffect.CoalMend,
        "banked_coals" => TalentEffect.BankedCoals,
        "smoulder" => TalentEffect.Smoulder,
        "hearthfire" => TalentEffect.Hearthfire,
        "flashpoint" => TalentEffect.Flashpoint,

        "cold_blood" => TalentEffect.ColdBlood,
        "rime" => TalentEffect.Rime,
        "glacial_guard" => TalentEffect.GlacialGuard,
        "thaw" => TalentEffect.Thaw,
        "winter_coat" => TalentEffect.WinterCoat,
        "long_night" => TalentEffect.LongNight,

        "static" => TalentEffect.Static,
        "quick_feet" => TalentEffect.QuickFeet,
        "conductor" => TalentEffect.Conductor,
        "overcharge" => TalentEffect.Overcharge,
        "ground_wire" => TalentEffect.GroundWire,
        "gale" => TalentEffect.Gale,

        _ => throw new FormatException($"talent node {id}: unknown effect '{s}'")
    };

    /// <summary>
    /// Per-mille reduction and increase; a non-positive rate leaves the value unchanged.
    /// </summary>
    public static int Less(int value, int perMille) => perMille <= 0 ? value : (int)((long)value * IntMath.Max(0, 1000 - perMille) / 1000);
    /// <summary>
    /// Unlike Less, the rate has no upper bound, so 300 per mille turns 200 into 260 and 1000 per
    /// mille doubles it; the product is taken in long before dividing.
    /// </summary>
    public static long More(long value, int perMille) => perMille <= 0 ? value : value * (1000 + perMille) / 1000;
}
