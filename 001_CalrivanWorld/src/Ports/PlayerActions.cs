namespace Calrivan.World.Ports;

public static partial class PlayerActions
{
    /// <summary>
    /// A far-past tick, so every `tick &gt;= X` gate is already open on a fresh state. The shift
    /// leaves headroom, so adding a cooldown or subtracting from it cannot overflow a long.
    /// </summary>
    public const long Never = long.MinValue >> 2;
    /// <summary>
    /// A far-future guard end. Guarding stays true until ReleaseGuard or DropGuard replaces it, and
    /// GuardHeld tests for this exact value.
    /// </summary>
    public const long HeldGuard = long.MaxValue >> 2;
    public const int CommitLockTicks = 1;

    /// <summary>
    /// Every gate starts at Never, so a new state can attack, swap, draw and guard at once.
    /// GuardStart and GuardUntil both at Never leave Guarding false.
    /// </summary>
    public static ActionState Fresh(
        int staminaMax = 100
    ) =>
        new()
        {
            Stamina = staminaMax,
            StaminaMax = staminaMax,
            AttackReadyAt = Never,
            SwapReadyAt = Never,
            BowReadyAt = Never,
            GuardStart = Never,
            GuardUntil = Never,
            GuardReadyAt = Never,
            BashReadyAt = Never,
        };

    public static bool HasStamina(in ActionState a) => a.Stamina > 0;

    public static bool CanDodge(in ActionState a) => !a.Down && a.Stamina > 0;

    public static bool CanAttack(in ActionState a, long tick) =>
        !a.Down
        && a.Stamina > 0
        && !Staggered(a, tick)
        && AttackReady(a, tick)
        && a.Weapon == Weapon.SwordAndShield
        && tick >= a.SwapReadyAt;

    public static bool CanGuard(in ActionState a, long tick) =>
        !a.Down && a.Weapon == Weapon.SwordAndShield && tick >= a.SwapReadyAt;

    /// <summary>
    /// Rounds up at 20 ms a tick: 30 ms gives 2 ticks, 20 ms gives 1, and zero or negative gives 0.
    /// </summary>
    public static int TicksOfMs(int ms) => ms <= 0 ? 0 : (ms + 19) / 20;

    /// <summary>
    /// ComboStep 0 means no swing is under way.
    /// </summary>
    public static bool Swinging(in ActionState a, long tick) =>
        a.ComboStep > 0 && tick < a.AttackReadyAt;

    /// <summary>
    /// Undoes StartAttack, which set AttackReadyAt to the start plus the recovery of hit
    /// ComboStep-1. Both must use the same recovery.
    /// </summary>
    public static long SwingStart(in ActionState a) =>
        a.AttackReadyAt - RecoveryTicks(a, a.ComboStep - 1);

    /// <summary>
    /// The curve is indexed by ticks since the swing start and reads 0 past its end, so stepping
    /// stops when the curve runs out.
    /// </summary>
    public static bool SwingStepping(in ActionState a, long tick) =>
        Swinging(a, tick)
        && StepMmAt(a, tick - SwingStart(a)) > 0
        && !MoveCast.Walks(in a, tick);

    /// <summary>
    /// The first swing tick moves the body even when the curve opens with 0 mm.
    /// </summary>
    public static bool SwingMovesBody(in ActionState a, long tick) =>
        SwingStepping(in a, tick)
        || Swinging(in a, tick) && tick == SwingStart(in a);

    // The current combo hit's movement curve: the moveset's authored step when
    // one is bound, else the builtin flat thrust or swing.
    public static int[] StepCurve(in ActionState a)
    {
        // Of returns null for a code outside 0..3 or a hit outside 0..7, including hit -1 when
        // ComboStep is 0. Either way the builtin curve is used.
        var curve = a.Steps?.Of(a.MovesetCode, a.ComboStep - 1);
        return curve
            ?? (
                SwordHeavy.Thrusting(in a)
                    ? AttackSteps.FlatThrust
                    : AttackSteps.FlatSwing
            );
    }

    public static int StepTicksOf(in ActionState a) => StepCurve(a).Length;

    public static int StepMmAt(in ActionState a, long k)
    {
        var curve = StepCurve(in a);
        // Ticks before the start or past the curve travel nothing.
        return k >= 0 && k < curve.Length ? curve[k] : 0;
    }

    public static bool CanSwap(in ActionState a, long tick) =>
        !a.Down && tick >= a.SwapReadyAt;

    public static void StartSwap(ref ActionState a, long tick)
    {
        // Every weapon other than the bow swaps to the bow.
        a.Weapon =
            a.Weapon == Weapon.Bow
                ? Weapon.SwordAndShield
                : Weapon.Bow;
        // A 15-tick lockout (300 ms). Any draw is cancelled and the bow rhythm resets.
        a.SwapReadyAt = tick + 15;
        a.Drawing = false;
        a.Rhythm = 0;
    }

    // Drawing lives on the action state, so every body replaying the same ticks
    // resolves the same draw and the same release.

    public static bool CanDraw(in ActionState a, long tick) =>
        a.Weapon == Weapon.Bow
            ? !a.Down
                && !a.Drawing
                && a.Stamina > 0
                && tick >= a.SwapReadyAt
                && tick >= a.BowReadyAt
            : StaffCharge.CanStart(in a, tick)
                || SwordHeavy.CanStart(in a, tick)
                || AxeOverhead.CanStart(in a, tick);

    public static bool TryStartDraw(ref ActionState a, long tick)
    {
        if (!CanDraw(in a, tick))
            return false;
        a.Drawing = true;
        // A non-bow charge counts from the swing start, so the windup already swung counts toward
        // the charge.
        a.DrawStart = a.Weapon == Weapon.Bow ? tick : SwingStart(in a);
        return true;
    }

    public static int DrawTicks(in ActionState a, long tick)
    {
        if (!a.Drawing)
            return 0;
        var w = tick - a.DrawStart;
        var full = FullDrawTicksOf(in a);
        // Scaled to 0..30 whatever the full-draw length. With Rhythm 2 the full draw is 20 ticks,
        // so 10 ticks held gives 15.
        return w <= 0 ? 0 : w >= full ? 30 : (int)(w * 30 / full);
    }

    public static int Release(ref ActionState a, long tick) => Release(ref a, tick, out _);

    /// <summary>
    /// After recovery ends, the next hit may still chain for 25 ticks.
    /// </summary>
    public static long ComboUntil(in ActionState a) =>
        a.AttackReadyAt + 25;

    /// <summary>
    /// A deadline as the own-state tail carries it at <paramref name="tick"/>: the wire sends only
    /// the ticks still left, so one reached or passed reads 0 and one ahead stands as it is. Two
    /// states that agree on what still runs at the tick then compare equal.
    /// </summary>
    public static long MirrorDeadline(long deadline, long tick) =>
        deadline > tick ? deadline : 0;

    /// <summary>
    /// Returns the zero-based next hit. Hits 0, 1 and 2 chain; after the third hit or a lapsed
    /// window the combo restarts at 0.
    /// </summary>
    public static int NextHit(in ActionState a, long tick) =>
        a.ComboStep > 0 && a.ComboStep < 3 && tick < ComboUntil(in a)
            ? a.ComboStep
            : 0;

    // Recovery is the wind-down a blow costs before the next swing or any cast,
    // by combo hit.
    public static int RecoveryTicks(int hit) => hit switch
    {
        3 => 30,
        4 => 20,
        _ => hit >= 2 ? 30 : 20,
    };

    /// <summary>
    /// Hits 0 and 1 cost 15, later hits 20.
    /// </summary>
    public static int AttackCost(int hit) => hit >= 2 ? 20 : 15;

    public static int StartAttack(
        ref ActionState a,
        long tick,
        CastAim aim = default
    )
    {
        a.SwingAim = aim;
        // The aim is stored first, so a bash taking over the press still carries it.
        if (ShieldBash.Ready(in a, tick))
            return ShieldBash.Start(ref a, tick);
        // A guard is dropped before the swing commits.
        DropGuard(ref a, tick);
        var hit = NextHit(in a, tick);
        a.ComboStep = (byte)(hit + 1);
        a.AttackReadyAt = tick + RecoveryTicks(a, hit);
        Spend(ref a, AttackCost(a, hit), tick);
        return hit;
    }

    public static void AimRelease(ref ActionState a, CastAim releaseAim)
    {
        // An unset release aim keeps the aim taken at the press.
        if (releaseAim.IsSet)
            a.SwingAim = releaseAim;
    }

    // Stamina may go negative down to the debt cap; in debt the regen delay is
    // 75 ticks instead of 25.
    public static void Spend(ref ActionState a, int cost, long tick)
    {
        const int debtCap = 100;
        var next = a.Stamina - cost;
        // Example: stamina 10 minus cost 25 gives -15. Stamina never goes below -100.
        a.Stamina = next < -debtCap ? -debtCap : next;
        // Every spend pushes regen back. SprintSpendDue reads RegenAt - 25 as the last spend tick,
        // so the 25 here must stay in step with it.
        a.RegenAt = tick + (a.Stamina < 0 ? 75 : 25);
    }

    public static void Refund(ref ActionState a, int amount)
    {
        var next = a.Stamina + amount;
        // Clamped to Cap, not StaminaMax. There is no lower clamp.
        var cap = a.Cap;
        a.Stamina = next > cap ? cap : next;
    }

    public static void EndTick(
        ref ActionState a,
        long tick,
        bool dodgedThisTick,
        bool regen = true,
        bool sprinted = false,
        int dodgeCost = 25
    )
    {
        // A spend this tick sets RegenAt in the future, so the regen step below skips this tick.
        if (dodgedThisTick)
        {
            Spend(ref a, dodgeCost, tick);
            // The roll is a cancel: a held draw lets go without firing.
            a.Drawing = false;
            a.Rhythm = 0;
        }
        if (sprinted && a.Stamina > 0 && SprintSpendDue(in a, tick))
            Spend(ref a, 1, tick);
        // A draining staff charge replaces regen for the whole tick.
        if (StaffCharge.Draining(in a, tick))
        {
            StaffCharge.Drain(ref a, tick);
            return;
        }
        var cap = a.Cap;
        if (!regen || a.Down || a.Stamina >= cap || tick < a.RegenAt)
            return;
        var restored = a.Stamina + RegenAmount(in a, tick);
        a.Stamina = restored > cap ? cap : restored;
    }

    public static int RegenAmount(in ActionState a, long tick)
    {
        var since = tick - a.RegenAt;
        // A rate of zero or less falls back to 25 a second.
        var rate = a.StaminaPerSecond > 0 ? a.StaminaPerSecond : 25;
        if (since < 0)
            since = 0;
        // The whole points due this tick: the floor difference of the per-second
        // rate at 50 ticks a second, so no fraction is lost across ticks.
        return (int)((since + 1) * rate / 50 - since * rate / 50);
    }

    /// <summary>
    /// Also refused while eating, while staggered, and during a swing that has not reached its
    /// guard cancel point.
    /// </summary>
    public static bool CanStartGuard(in ActionState a, long tick) =>
        CanGuard(in a, tick)
        && tick >= a.EatUntil
        && !Staggered(in a, tick)
        && CutsIn(in a, tick, CancelBy.Guard);

    /// <summary>
    /// Half-open, so a guard whose end equals the tick is already over.
    /// </summary>
    public static bool Guarding(in ActionState a, long tick) =>
        tick >= a.GuardStart && tick < a.GuardUntil;

    public static bool PerfectReady(in ActionState a, long tick) =>
        tick >= a.GuardReadyAt;

    public static bool Staggered(in ActionState a, long tick) =>
        tick < a.StaggerUntil;

    // A held guard has no end until the key is let go.
    public static bool GuardHeld(in ActionState a) => a.GuardUntil == HeldGuard;

    public static bool StartGuard(
        ref ActionState a,
        long tick,
        int cooldownTicks
    )
    {
        // Only a perfect guard starts the perfect cooldown. A plain guard leaves GuardReadyAt
        // alone.
        var perfect = PerfectReady(a, tick);
        a.GuardStart = tick;
        a.GuardUntil = HeldGuard;
        if (perfect)
            a.GuardReadyAt = tick + cooldownTicks;
        return perfect;
    }

    public static bool TryPressGuard(
        ref ActionState a,
        long tick,
        int cooldownTicks,
        out bool perfect
    )
    {
        perfect = false;
        if (!CanStartGuard(in a, tick))
            return false;
        perfect = StartGuard(ref a, tick, cooldownTicks);
        return true;
    }

    // The key as a switch: pressing opens a held guard, letting go closes it.
    public static bool HoldGuard(
        ref ActionState a,
        long tick,
        bool held,
        int perfectTicks
    )
    {
        if (!held)
        {
            ReleaseGuard(ref a, tick, perfectTicks);
            return false;
        }
        // Pressing while already guarding does nothing. This path never starts the perfect
        // cooldown.
        if (Guarding(in a, tick) || Swinging(in a, tick) || !CanStartGuard(in a, tick))
            return false;
        a.GuardStart = tick;
        a.GuardUntil = HeldGuard;
        return true;
    }

    public static void ReleaseGuard(
        ref ActionState a,
        long tick,
        int perfectTicks
    )
    {
        if (!GuardHeld(in a))
            return;
        // A guard lasts at least perfectTicks from its start. Started at 100 with 6 and released
        // at 102, it ends at 106.
        var floor = a.GuardStart + perfectTicks;
        a.GuardUntil = tick > floor ? tick : floor;
    }

    // An attack cancels the block: give the guard up now. The perfect-guard
    // cooldown is untouched.
    public static void DropGuard(ref ActionState a, long tick)
    {
        // Also cuts a released guard still running to its floor.
        if (Guarding(in a, tick))
            a.GuardUntil = tick;
    }

    public static void BreakGuard(
        ref ActionState a,
        long tick,
        int staggerTicks
    )
    {
        DropGuard(ref a, tick);
        a.StaggerUntil = tick + staggerTicks;
    }

    /// <summary>
    /// Full draw takes 30, 25 or 20 ticks for rhythm 0, 1 or 2.
    /// </summary>
    public static int FullDrawTicksOf(in ActionState a) =>
        a.Weapon == Weapon.Bow
            ? 30 - a.Rhythm * 5
            : 30;

    public static bool InTrueWindow(in ActionState a, long tick)
    {
        if (!a.Drawing || a.Weapon != Weapon.Bow)
            return false;
        var w = tick - a.DrawStart;
        var full = FullDrawTicksOf(in a);
        // The true window is the 9 ticks starting at full draw.
        return w >= full && w < full + 9;
    }

    public static int Release(
        ref ActionState a,
        long tick,
        out bool trueShot
    )
    {
        // Both reads need Drawing, so they must come before it is cleared.
        trueShot = InTrueWindow(in a, tick);
        var ticks = DrawTicks(in a, tick);
        // A snap is under 8 of 30 draw units: 16 ticks of bow recovery and 6 stamina, against 10
        // ticks and 10 stamina.
        var snap = ticks < 8;
        a.Drawing = false;
        a.BowReadyAt = tick + (
            snap
                ? 16
                : 10
        );
        // True shots build rhythm up to 2; any other shot resets it.
        a.Rhythm = trueShot
            ? (byte)Math.Min(a.Rhythm + 1, 2)
            : (byte)0;
        Spend(
            ref a,
            snap ? 6 : 10,
            tick
        );
        return ticks;
    }

    /// <summary>
    /// True when the start is at or after the press yet falls outside the span between the
    /// Rewind.StateMs of dueTick-1 and dueTick.
    /// </summary>
    public static bool DropsLanding(
        long startMs,
        long pressMs,
        long dueTick
    ) =>
        startMs >= pressMs
        && (
            startMs < Rewind.StateMs(dueTick - 1)
            || startMs > Rewind.StateMs(dueTick)
        );

    /// <summary>
    /// Outside a swing anything may cut in. Inside one, the action must wait its cancel-row offset
    /// from the swing start.
    /// </summary>
    public static bool CutsIn(
        in ActionState a,
        long tick,
        CancelBy by
    ) =>
        !Swinging(in a, tick)
        || tick - SwingStart(in a) >= CancelRowOf(in a).From(by);

    /// <summary>
    /// During a swing the next hit waits only for its cancel point; otherwise the full recovery
    /// applies.
    /// </summary>
    public static bool AttackReady(in ActionState a, long tick) =>
        Swinging(a, tick) ? CutsIn(in a, tick, CancelBy.Next) : tick >= a.AttackReadyAt;

    public static bool CastReady(in ActionState a, long tick) =>
        Swinging(a, tick) ? CutsIn(in a, tick, CancelBy.Cast) : tick >= a.AttackReadyAt;

    // Busy with anything that blocks a cast: a roll, a guard, a swing not yet
    // cancellable, a draw, bow recovery or a weapon swap.
    public static bool CastBusy(in ActionState a, long tick, bool rolling) =>
        !(!rolling
            && !Guarding(in a, tick)
            && CastReady(in a, tick)
            && !a.Drawing
            && tick >= a.BowReadyAt)
        || tick < a.SwapReadyAt;

    public static bool CanDodge(in ActionState a, long tick) =>
        CanDodge(in a) && !Staggered(in a, tick) && CutsIn(in a, tick, CancelBy.Roll);

    // Eating is a lock: until it ends, attacks and the bow wait.
    public static bool Eating(in ActionState a, long tick) => tick < a.EatUntil;

    /// <summary>
    /// Checked in order: no def, down, busy, out of food; null means eating may start. Unlike a
    /// cast, the whole attack recovery counts as busy.
    /// </summary>
    public static string EatRefusal(
        in ActionState a,
        long tick,
        int foodLeft,
        FoodDef def,
        bool rolling
    ) =>
        def is null
            ? "food.none"
            : a.Down
                ? "combat.down"
                : rolling
                || Guarding(in a, tick)
                || tick < a.AttackReadyAt
                || a.Drawing
                || tick < a.BowReadyAt
                || tick < a.SwapReadyAt
                || Eating(in a, tick)
                    ? "food.busy"
                    : foodLeft <= 0 ? "food.cap" : null;

    /// <summary>
    /// A 40-tick (800 ms) lock that ends the combo. Readiness is only pushed later, never brought
    /// forward.
    /// </summary>
    public static void LockEat(ref ActionState a, long tick)
    {
        var until = tick + 40;
        a.ComboStep = 0;
        a.EatUntil = until;
        if (a.AttackReadyAt < until)
            a.AttackReadyAt = until;
        if (a.BowReadyAt < until)
            a.BowReadyAt = until;
    }

    // Why a rune cast is refused, or null when it may start.
    public static string RuneRefusal(
        in ActionState a,
        in RuneState r,
        long tick,
        int socket,
        RuneDef def,
        bool rolling
    ) =>
        socket < 0
        || socket >= 3
        || def is null
            ? "rune.none"
            : a.Down
                ? "combat.down"
                : CastBusy(in a, tick, rolling)
                ? "rune.busy"
                : tick < r.ReadyAt(socket)
                ? "rune.cooldown"
                : r.Focus < def.FocusCost
                ? "rune.no-focus"
                : null;

    public static void StartRune(
        ref ActionState a,
        ref RuneState r,
        long tick,
        int socket,
        RuneDef def
    )
    {
        // Nothing is checked here, so RuneRefusal must have returned null first.
        r.Focus -= def.FocusCost;
        r.SetReadyAt(socket, tick + def.CooldownTicks);
        LockRune(ref a, tick, def.CastTicks);
    }

    public static void LockRune(ref ActionState a, long tick, int castTicks)
    {
        // Same lock as eating, but EatUntil is left alone.
        var until = tick + castTicks;
        a.ComboStep = 0;
        if (a.AttackReadyAt < until)
            a.AttackReadyAt = until;
        if (a.BowReadyAt < until)
            a.BowReadyAt = until;
    }

    public static bool Dashing(in ActionState a, long tick) => tick < a.DashUntil;

    // Forward/back: a velocity toward the aim (or facing) for the rune's dash
    // ticks, carried on the action state.
    public static void StartDash(
        ref ActionState a,
        long tick,
        RuneDef def,
        CastAim aim,
        int aimMm,
        byte facing
    )
    {
        if (def.Dash == RuneDash.None)
            return;
        aim.Direction(facing, out var dx, out var dy);
        if (def.Dash == RuneDash.Back)
            (dx, dy) = (-dx, -dy);
        // Per-tick speed is the length over the ticks, integer divided: 3000 mm over 12 ticks
        // gives 250 mm a tick.
        IntGeometry.ScaleTo(
            dx,
            dy,
            def.DashLengthMm(aimMm) / def.DashTicks,
            out var vx,
            out var vy
        );
        a.DashVx = (short)vx;
        a.DashVy = (short)vy;
        a.DashUntil = tick + def.DashTicks;
    }

    // Sprinting needs stamina and no draw, swing, guard or meal in progress.
    public static bool CanSprint(in ActionState a, long tick) =>
        !a.Down
        && a.Stamina > 0
        && !a.Drawing
        && !Swinging(in a, tick)
        && !Guarding(in a, tick)
        && !Eating(in a, tick);

    // A sprint point is due once 5 ticks have passed since the last spend.
    public static bool SprintSpendDue(in ActionState a, long tick) =>
        tick - (a.RegenAt - 25) >= 5;
}
