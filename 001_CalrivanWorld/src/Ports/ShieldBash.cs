using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// The shield bash.  While guarding with the sword, a bash shoves whatever's in front.  Its
/// recovery goes on the shared attack clock (<c>AttackReadyAt</c>); its cooldown is a timestamp
/// (<c>BashReadyAt</c>), read in <see cref="Ready"/> and stamped in <see cref="Start"/>.
/// </summary>
public static class ShieldBash
{
    /// <summary>The bash's stamina cost.</summary>
    public const int StaminaCost = 20;

    /// <summary>The cadence between bashes.</summary>
    public const int CooldownTicks = 50;

    /// <summary>The bash's recovery on the shared attack clock.</summary>
    public const int RecoveryTicks = 20;

    /// <summary>The shove.</summary>
    public const int ShoveMm = 1000;

    /// <summary>The poise pushed with the shove.</summary>
    public const int Poise = 40;

    /// <summary>How long the shove holds a monster.</summary>
    public const int HoldTicks = 40;

    /// <summary>The bash's hit.</summary>
    public const int Hit = 4;

    /// <summary>
    /// Whether a bash may start: a sword, guarding, and the bash cooldown elapsed.
    /// </summary>
    public static bool Ready(in ActionState a, long tick) =>
        SwordHeavy.Sword(in a) && PlayerActions.Guarding(in a, tick) && tick >= a.BashReadyAt;

    /// <summary>
    /// Latch the bash: combo step 5, its recovery on the shared attack clock, its cooldown, and its
    /// stamina.  Returns the hit.
    /// </summary>
    public static int Start(ref ActionState a, long tick)
    {
        // Step 5 is what Bashing reads to gate dash and other actions.
        a.ComboStep = 5;
        a.AttackReadyAt = tick + RecoveryTicks;
        // The cooldown outlasts the recovery: a bash at tick 100 frees other attacks at 120 but
        // the next bash only at 150.
        a.BashReadyAt = tick + CooldownTicks;
        // Ready never checks stamina, so the cost is charged here without one.
        PlayerActions.Spend(ref a, StaminaCost, tick);
        return Hit;
    }

    /// <summary>The action a bash in flight reads as — dash and the rest gate on it.</summary>
    public static bool Bashing(in ActionState a) => SwordHeavy.Sword(in a) && a.ComboStep == 5;

    /// <summary>
    /// Push the bash gate out to <paramref name="untilTick"/> — never pull its existing end earlier.
    /// </summary>
    public static void HoldOff(ref ActionState a, long untilTick)
    {
        // Only extends the gate: with it at 150, a hold-off to 120 leaves 150.
        if (a.BashReadyAt < untilTick)
            a.BashReadyAt = untilTick;
    }
}
