using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// The one two-handed weapon, read out of the packs' moveset catalogue.
///
/// The combat RULE stays generic -- what a move reaches, swings for and costs is the move's
/// datum. Only the NAME is this weapon's.
/// </summary>
public static class TwoHanded
{
    public const string Family = "base:two_handed";
    public const string Greataxe = "base:greataxe";

    /// <summary>The greataxe's moveset, read once and never mutated.</summary>
    public static MovesetDef Set => MovesetDef.Shipped(1)
        ?? throw new InvalidOperationException("the greataxe's moveset is missing from the shipped packs");

    /// <summary>
    /// Every access goes back through Set, so a moveset missing from the packs throws
    /// InvalidOperationException here rather than yielding null.
    /// </summary>
    public static MovesetMove[] Moves => Set.Moves;

    /// <summary>
    /// Both percentages are the moveset's own data; no number in this class is specific to the
    /// weapon.
    /// </summary>
    public static int GuardChipPercent => Set.GuardChipPercent;
    public static int BlockStaminaPercent => Set.BlockStaminaPercent;

    /// <summary>What a chop CATCHES with a move's own ARC -- one definition.</summary>
    public static bool InChop(in MovesetMove move, int x, int y, int ax, int ay, int fx, int fy)
        => MovesetDef.InMeleeReach(in move, x, y, ax, ay, fx, fy);
}
