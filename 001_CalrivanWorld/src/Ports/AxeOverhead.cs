namespace Calrivan.World.Ports;

using Obririx.Sim.Kernel;

/// <summary>
/// The axe's overhead swing and its hold. A charged heavy, started on the tick a combo swing
/// begins and held while drawing, with two levels.
/// </summary>
public static partial class AxeOverhead
{
    /// <summary>Levels one and two.</summary>
    public const int Levels = 2;
    public const int HeavyTicks = 24;
    public const int FullTicks = 48;

    public const int StaminaFloor = 25;

    /// <summary>A two-handed weapon of this kind with at least two charged moves.</summary>
    public static bool Axe(in ActionState a) =>
        a.Weapon == Weapon.SwordAndShield && a.TwoHanded && a.Moveset.Charged.Length >= Levels;

    /// <summary>
    /// The gate the overhead passes through: on the tick a combo swing of step one to three
    /// begins, when not down, not already drawing and past the weapon swap.
    /// </summary>
    public static bool CanStart(in ActionState a, long tick) =>
        Axe(a) && !a.Down && !a.Drawing
            && tick >= a.SwapReadyAt
            && a.ComboStep is > 0 and <= 3
            && PlayerActions.SwingStart(a) == tick;

    /// <summary>The overhead is up: the player is drawing and not down, with the axe.</summary>
    public static bool Holding(in ActionState a) => a.Drawing && !a.Down && Axe(a);

    /// <summary>
    /// The level the hold has reached: two at the full hold, one at the heavy, each only when
    /// it can be afforded.
    /// </summary>
    public static int Level(in ActionState a, long tick)
    {
        if (!Holding(a)) return 0;
        // Age is counted from the draw start, so the levels come 24 and 48 ticks into the hold.
        var age = tick - a.DrawStart;
        // Level two is tried first. A hold past 48 ticks that cannot afford level two still yields
        // one if level one is affordable.
        return age >= FullTicks && Affords(a, 2)
            ? 2
            : (age >= HeavyTicks && Affords(a, 1) ? 1 : 0);
    }
}

public static partial class AxeOverhead
{
    /// <summary>The charged move a level releases: the moveset's charged hit for that level.</summary>
    static int HitOf(int level) => MovesetDef.ChargedHit + level - 1;

    /// <summary>A level is affordable when its move's cost leaves the stamina floor standing.</summary>
    static bool Affords(in ActionState a, int level) =>
        a.Stamina - PlayerActions.AttackCost(in a, HitOf(level)) >= StaminaFloor;

    /// <summary>
    /// Release the hold: the level's charged move latched as the swing, its recovery and its
    /// stamina spent, and the level handed back. 0 releases nothing.
    /// </summary>
    public static int Release(ref ActionState a, long tick, CastAim aim = default)
    {
        // Level needs Drawing, so it is read before the hold is cleared.
        int level = Level(in a, tick);
        a.Drawing = false;
        if (level != 0) PlayerActions.LatchCharged(ref a, tick, level, aim);
        return level;
    }
}
