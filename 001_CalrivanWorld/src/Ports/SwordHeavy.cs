namespace Calrivan.World.Ports;

/// <summary>
/// The sword's heavy swing: hold to charge, release to strike.  Held <see cref="HeavyTicks"/> it is
/// a heavy (level 1); held <see cref="FullTicks"/>, and affordable, a full heavy (level 2).
/// </summary>
public static class SwordHeavy
{
    /// <summary>How long a hold must charge before it is a heavy.</summary>
    public const int HeavyTicks = 18;

    /// <summary>How long a hold must charge before it is a full heavy.</summary>
    public const int FullTicks = 40;

    /// <summary>What a heavy swing costs.</summary>
    public const int StaminaCost = 25;

    /// <summary>What the <b>fully charged</b> heavy swing costs.</summary>
    public const int FullStaminaCost = 35;

    /// <summary>The stamina a heavy must leave after paying its cost.</summary>
    public const int StaminaFloor = 25;

    /// <summary>
    /// The heavy's damage, as a PERCENT (100 = unchanged).
    /// </summary>
    public const int DamagePercent = 200;

    /// <summary>The heavy's poise multiplier, as a PERCENT.</summary>
    public const int PoisePercent = 300;

    /// <summary>
    /// The heavy's damage, <b>fully charged</b>, as a PERCENT.
    /// </summary>
    public const int FullDamagePercent = 300;

    /// <summary>The fully charged heavy's poise multiplier, as a PERCENT.</summary>
    public const int FullPoisePercent = 500;

    /// <summary>
    /// The heavy swing's hit.
    /// </summary>
    public const int Hit = 3;

    /// <summary>
    /// The heavy's RECOVERY — the swing's own lockout after the release.
    /// </summary>
    public const int RecoveryTicks = 30;

    /// <summary>
    /// The heavy's <b>lunge</b> distance.
    /// </summary>
    public const int StepMm = 1000;

    /// <summary>The heavy's lunge duration, in ticks.</summary>
    public const int StepTicks = 10;

    /// <summary>The heavy's lunge <b>speed</b>, in mm/tick: <see cref="StepMm"/> over
    /// <see cref="StepTicks"/>.</summary>
    public const int StepMmPerTick = 100;

    /// <summary>The heavy swing's reach in mm.</summary>
    public const int ReachMm = 3500;

    /// <summary>The swing's lane half-width — one cell.</summary>
    public const int LaneHalfWidthMm = 1000;

    /// <summary>Whether combo step 2 or 3 knocks its monster AWAY.</summary>
    public static bool Knocks(int combo) => combo == 3 || combo == 2;

    /// <summary>
    /// A sword with no moveset.
    /// </summary>
    public static bool Sword(in ActionState a) => a.Weapon == Weapon.SwordAndShield && a.Moveset == null;

    /// <summary>Whether a heavy may START.</summary>
    public static bool CanStart(in ActionState a, long tick)
    {
        byte step = a.ComboStep;
        // A heavy starts only on the tick the current swing began, from steps 1 to 3, so a heavy
        // (step 4) or a bash (step 5) cannot turn into one.
        return Sword(in a) && !a.Down && !a.Drawing && tick >= a.SwapReadyAt
            && step is > 0 and <= 3
            && PlayerActions.SwingStart(in a) == tick;
    }

    /// <summary>Whether a heavy is HELD.</summary>
    public static bool Holding(in ActionState a) => a.Drawing && !a.Down && Sword(in a);

    /// <summary>
    /// The charge a hold has built at <paramref name="tick"/>: 0 (none), 1 (heavy) or 2 (full).
    /// </summary>
    public static int Level(in ActionState a, long tick)
    {
        if (!Holding(in a)) return 0;
        long held = tick - a.DrawStart;
        // Full is tried first. A hold of 40 or more ticks that cannot keep the floor after 35
        // falls back to level 1 when 25 still fits: stamina 55 gives 20 after the full cost, so
        // level 1 (30 left).
        if (held >= FullTicks && Affords(in a, FullStaminaCost)) return 2;
        // Under 18 ticks, or short of stamina, the hold builds no charge.
        if (held < HeavyTicks || !Affords(in a, StaminaCost)) return 0;
        return 1;
    }

    /// <summary>
    /// A heavy needs at least 50 stamina and a full heavy at least 60.
    /// </summary>
    private static bool Affords(in ActionState a, int cost) => a.Stamina - cost >= StaminaFloor;

    /// <summary>The damage percent for a charge level.</summary>
    public static int DamagePercentOf(int level) => level >= 2 ? FullDamagePercent : DamagePercent;

    /// <summary>The poise percent for a charge level.</summary>
    public static int PoisePercentOf(int level) => level >= 2 ? FullPoisePercent : PoisePercent;

    /// <summary>
    /// Release the hold: step 4 latched, the heavy's recovery, the level's stamina spent, and the
    /// level handed back.  0 releases nothing.
    /// </summary>
    public static int Release(ref ActionState a, long tick, CastAim aim = default)
    {
        // Level must be read before Drawing is cleared, because Holding needs Drawing and would
        // then report 0.
        int level = Level(in a, tick);
        // Cleared on every release, so even a zero-level release ends the hold.
        a.Drawing = false;
        if (level == 0)
            return 0;
        PlayerActions.AimRelease(ref a, aim);
        // Step 4 is what Thrusting reads, and it blocks CanStart until the combo resets.
        a.ComboStep = 4;
        a.AttackReadyAt = tick + RecoveryTicks;
        // Level checked affordability at this same tick, so the cost charged matches the level
        // returned.
        PlayerActions.Spend(ref a, level >= 2 ? FullStaminaCost : StaminaCost, tick);
        return level;
    }

    /// <summary>The sword's own strike is resolving at this tick.</summary>
    public static bool Thrusting(in ActionState a) => Sword(in a) && a.ComboStep == 4;

    /// <summary>
    /// <b>The sword's lane-swing</b> — a heavy swing down a lane.
    /// </summary>
    public static readonly MovesetMove Lane = new("", 0, 30, 35, 0, ReachMm, LaneHalfWidthMm, 0);
}
