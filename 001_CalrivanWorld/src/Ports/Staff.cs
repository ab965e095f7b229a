using System;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>The focus staff. It is a RECIPE, not a weapon kind: a staff is a sword-and-shield
/// drawn with the staff flag, and its moves come from its own shipped moveset.</summary>
public static class Staff {
    /// <summary>The staff's family and item id.</summary>
    public const string Family = "base:staff";
    /// <summary>
    /// The family and the item share one id string, so changing one without the other splits them
    /// apart.
    /// </summary>
    public const string Item = "base:staff";

    /// <summary>The shipped staff moveset.</summary>
    public static MovesetDef Set =>
        MovesetDef.Shipped(2)
        ?? throw new InvalidOperationException("the staff's moveset is missing from the shipped packs");

    /// <summary>Which weapon row a staff swing lands in: a single move is its own index and a
    /// charged move is <c>3 + its index</c>. Null for anything the staff does not swing.</summary>
    public static int? HitOf(string attackId)
    {
        // Read the property once: each access calls the shipped lookup again, and both loops must
        // search the same moveset.
        var set = Set;
        for (int i = 0; i < set.Moves.Length; i++)
            if (set.Moves[i].Attack == attackId) return i;
        // Single moves are searched first, so an id in both lists resolves to its single-move row.
        // Charged rows stay apart from single rows only while there are at most three single
        // moves. Example: the second charged move is row 4.
        for (int i = 0; i < set.Charged.Length; i++)
            if (set.Charged[i].Attack == attackId) return 3 + i;
        return null;
    }
}

/// <summary>What holding the staff adds. The tiers are HOLD-ONLY: they derive from how long
/// the draw has been held, so there is nothing to store. Past <see cref="DrainAfterTicks"/> the
/// hold drains stamina.</summary>
public static class StaffCharge
{
    public const int Levels = 3;

    public const int Level1Ticks = 20, Level2Ticks = 40, Level3Ticks = 60;

    /// <summary>The focus the level-3 tier needs; with less, the draw caps at level 2.</summary>
    public const int Level3FocusCost = 10;

    /// <summary>After <see cref="DrainAfterTicks"/> of holding, stamina drains one point every
    /// <see cref="DrainEveryTicks"/>, down to <see cref="StaminaFloor"/>.</summary>
    public const int DrainAfterTicks = 75;
    public const int DrainEveryTicks = 5;
    public const int StaminaFloor = 25;

    /// <summary>True while a staff draw is held on a sword and shield and the holder is not down.</summary>
    public static bool Charging(in ActionState a) =>
        a.Drawing && !a.Down && a.Staff && a.Weapon == Weapon.SwordAndShield;

    /// <summary>The level the draw holds right now: the level the charge has REACHED, capped at 2
    /// when focus cannot pay <see cref="Level3FocusCost"/>.</summary>
    public static int Level(in ActionState a, long tick, int focus)
    {
        if (!Charging(a)) return 0;
        // A tick before DrawStart gives a negative hold, which reads as level 0.
        long held = tick - a.DrawStart;
        // Highest threshold first. Example: a 45-tick hold is level 2 and a 19-tick hold is level
        // 0.
        int level = held >= Level3Ticks ? 3 : held >= Level2Ticks ? 2 : held >= Level1Ticks ? 1 : 0;
        // Focus is only compared here, never spent. Example: focus 9 at a 70-tick hold gives level
        // 2.
        return level == 3 && focus < Level3FocusCost ? 2 : level;
    }

    /// <summary>Whether a staff draw may START: on the tick a combo swing of step one to three
    /// begins, on a sword and shield with the staff, when not down, not drawing and past the swap.</summary>
    public static bool CanStart(in ActionState a, long tick) =>
        a.Staff && a.Weapon == Weapon.SwordAndShield && !a.Down && !a.Drawing
            && tick >= a.SwapReadyAt
            && a.ComboStep is > 0 and <= 3
            && PlayerActions.SwingStart(in a) == tick;

    /// <summary>
    /// Release the draw: the level's charged move latched as the swing, its recovery and its
    /// stamina spent, and the level handed back. 0 releases nothing. The focus the top level
    /// costs is the caller's to take.
    /// </summary>
    public static int Release(ref ActionState a, long tick, int focus, CastAim aim = default)
    {
        // Level needs Drawing, so it is read before the draw is cleared.
        int level = Level(in a, tick, focus);
        a.Drawing = false;
        if (level != 0) PlayerActions.LatchCharged(ref a, tick, level, aim);
        return level;
    }

    /// <summary>True once the hold has outlasted <see cref="DrainAfterTicks"/> - the draw is paying
    /// its stamina toll now.</summary>
    public static bool Draining(in ActionState a, long tick) => Charging(a) && tick - a.DrawStart >= DrainAfterTicks;

    /// <summary>Takes the stamina toll on the regeneration clock: one point per
    /// <see cref="DrainEveryTicks"/>, never below <see cref="StaminaFloor"/>.</summary>
    public static void Drain(ref ActionState a, long tick)
    {
        // This shares the regeneration clock, so calls made before RegenAt change nothing.
        if (tick < a.RegenAt) return;
        // At or below the floor, stamina stays put but the clock below still advances. Example: a
        // drain at tick 100 sets the next one for 105.
        if (a.Stamina > StaminaFloor) a.Stamina--;
        a.RegenAt = tick + DrainEveryTicks;
    }
}

/// <summary>Takes <c>Cost</c> focus from an entity.</summary>
public sealed record ChargeFocusCommand(EntityId Entity, int Cost) : Command;
