/*
 * Holds a player's motion state and advances it one tick at a time in integer world units.
 * Integrate takes velocity from one source per tick: a dodge, a dash, a swing step, or walk intent
 * scaled by action, talent and ground. Move then clamps to the world, lets the zone resolve and
 * confine the position, and slides around body blockers. Dodge timing, sprint locking and the
 * swing's walk pace from MoveCast all feed into that choice.
 */
using System;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public struct MotionState
{
    public int X;
    public int Y;
    /// <summary>
    /// Octant 0 to 7, as returned by IntGeometry.Octant.
    /// </summary>
    public byte Facing;
    public short IntentVx;
    public short IntentVy;
    public bool Sprint;
    public SprintLock SprintLock;
    public bool Chased;
    /// <summary>
    /// The dodge is active while the tick is below this, and the roll-exit window runs for
    /// RollExitTicks after it.
    /// </summary>
    public long DodgeUntil;
    /// <summary>
    /// Tick from which the next dodge may start.
    /// </summary>
    public long DodgeReadyAt;
    public short DodgeVx;
    public short DodgeVy;

    public readonly bool IsDodging(long tick) => DodgeUntil > tick;

    public override readonly string ToString() =>
        $"({X},{Y}) f{Facing} v({IntentVx},{IntentVy}){(Sprint ? " sprint" : "")}" +
        $"{(SprintLock == 0 ? "" : " lock:" + SprintLock.ToString())}{(Chased ? " chased" : "")}" +
        $" dodge<{DodgeUntil} ready@{DodgeReadyAt} dv({DodgeVx},{DodgeVy})";
}

public static class PlayerMotion
{
    private const int WalkSpeed = 120;
    private const int SprintSpeed = 160;
    private const int DodgeSpeed = 250;
    private const long DodgeTicks = 12;
    private const long DodgeCooldown = 40;
    private const long RollExitTicks = 12;
    /// <summary>
    /// Both coordinates are clamped to 0 through this value.
    /// </summary>
    private const int WorldMax = 2047999;

    public static bool MoveAllowed(int vx, int vy, bool sprint = false)
    {
        // Squared lengths avoid a root. For example, (100, 80) squares to 16400, which is over
        // walk's 14400 but within sprint's 25600.
        var sq = (long)vx * vx + (long)vy * vy;
        long max = sprint ? SprintSpeed : WalkSpeed;
        return sq <= max * max;
    }

    public static bool CanDodge(in MotionState s, long tick) => tick >= s.DodgeReadyAt;

    /// <summary>
    /// With no intent, the current facing is kept.
    /// </summary>
    public static byte SwingFacing(in MotionState s) =>
        (s.IntentVx | s.IntentVy) != 0 ? IntGeometry.Octant(s.IntentVx, s.IntentVy) : s.Facing;

    public static byte SwingFacing(in MotionState s, CastAim aim) =>
        aim.IsSet ? IntGeometry.Octant(aim.X, aim.Y) : SwingFacing(in s);

    public static void SwingDirection(in MotionState s, CastAim aim, out int x, out int y) =>
        aim.Direction(SwingFacing(in s), out x, out y);

    public static void StartDodge(ref MotionState s, long tick, int dx, int dy)
    {
        // A dodge with no direction goes along the current facing.
        if (dx == 0 && dy == 0) IntGeometry.OctantVector(s.Facing, out dx, out dy);
        IntGeometry.ScaleTo(dx, dy, DodgeSpeed, out var vx, out var vy);
        s.DodgeVx = (short)vx;
        s.DodgeVy = (short)vy;
        s.DodgeUntil = tick + DodgeTicks;
        // The cooldown counts from the start, so the next dodge is ready 28 ticks after this one
        // ends.
        s.DodgeReadyAt = tick + DodgeCooldown;
    }

    public static void Integrate(ref MotionState s, long tick, ZoneCollision zone) =>
        Integrate(ref s, tick, zone, default(ActionState));

    public static void Integrate(ref MotionState s, long tick, ZoneCollision zone, in ActionState a,
        ReadOnlySpan<int> blockers = default, SurfaceType ground = SurfaceType.None)
    {
        int vx, vy;
        var keepFacing = false;
        var tar = ground == SurfaceType.Tar;
        var dodging = s.DodgeUntil > tick;
        // Outside a dodge, the body is first eased out of overlapping blockers, faster during the
        // roll-exit window, and settled into the zone again if it moved.
        if (!dodging && BodyBlock.EaseAt(ref s.X, ref s.Y, blockers, EaseRate(in s, tick))) Settle(ref s, zone);
        if (dodging)
        {
            vx = s.DodgeVx;
            vy = s.DodgeVy;
            if (tar)
            {
                // Tar slows a dodge to 80 per cent.
                vx = vx * 800 / 1000;
                vy = vy * 800 / 1000;
            }
        }
        else if (PlayerActions.Dashing(in a, tick))
        {
            vx = a.DashVx;
            vy = a.DashVy;
            // A dash stops short of the first blocker in its path, and the tick ends unmoved when
            // nothing is left.
            if (StopAtContact(s.X, s.Y, ref vx, ref vy, blockers)) return;
            Move(ref s, vx, vy, zone, blockers);
            return;
        }
        else if (PlayerActions.Swinging(in a, tick) && !MoveCast.Walks(in a, tick))
        {
            vx = 0;
            vy = 0;
            var t = tick - PlayerActions.SwingStart(in a);
            // While the step curve runs, the body moves only by the step along its facing. After
            // the curve, a swing that does not walk leaves zero velocity and no move.
            if (t < PlayerActions.StepTicksOf(in a))
            {
                if (t == 0) s.Facing = SwingFacing(in s, a.SwingAim);
                var step = PlayerActions.StepMmAt(in a, t);
                if (step == 0) return;
                IntGeometry.OctantVector(s.Facing, out var fx, out var fy);
                IntGeometry.ScaleTo(fx, fy, step, out vx, out vy);
                if (StopAtContact(s.X, s.Y, ref vx, ref vy, blockers)) return;
                Move(ref s, vx, vy, zone, blockers);
                s.Facing = IntGeometry.Octant(fx, fy);
                return;
            }
        }
        else
        {
            // A swing whose recovery allows walking keeps the swing's facing while the body walks.
            keepFacing = PlayerActions.Swinging(in a, tick);
            if (keepFacing && tick == PlayerActions.SwingStart(in a)) s.Facing = SwingFacing(in s, a.SwingAim);
            vx = s.IntentVx;
            vy = s.IntentVy;
            // A sprint that is not free is scaled down, so an intent of 160 becomes 100.
            if (s.Sprint && !SprintFree(in s, in a, tick)) SprintAsWalk(ref vx, ref vy);
            // Example: guarding at 40 per cent turns (120, 0) into (48, 0), and tar then makes it
            // (28, 0).
            var pct = WalkPercent(in a, tick);
            if (pct != 100)
            {
                vx = vx * pct / 100;
                vy = vy * pct / 100;
            }
            var gale = TalentPassives.GaleAt(in a, tick);
            if (gale > 0)
            {
                // Gale adds per thousand, so 100 turns a speed of 120 into 132.
                vx = (int)((long)vx * (1000 + gale) / 1000);
                vy = (int)((long)vy * (1000 + gale) / 1000);
            }
            if (tar)
            {
                vx = vx * 600 / 1000;
                vy = vy * 600 / 1000;
            }
        }
        if ((vx | vy) == 0) return;
        // A dodge moves through blockers.
        Move(ref s, vx, vy, zone, dodging ? default : blockers);
        if (!keepFacing) s.Facing = IntGeometry.Octant(vx, vy);
    }

    /// <summary>
    /// Easing out of blockers runs at 200 during the roll-exit window and 40 otherwise.
    /// </summary>
    public static int EaseRate(in MotionState s, long tick) => RollExitTicksLeft(in s, tick) > 0 ? 200 : 40;

    /// <summary>
    /// This is nonzero only in the RollExitTicks after a dodge ends. For example, DodgeUntil 100 at
    /// tick 105 gives 7.
    /// </summary>
    public static int RollExitTicksLeft(in MotionState s, long tick) =>
        s.DodgeUntil <= 0 || tick < s.DodgeUntil || tick >= s.DodgeUntil + RollExitTicks
            ? 0
            : (int)(s.DodgeUntil + RollExitTicks - tick);

    /// <summary>
    /// Rebuilds DodgeUntil from the two counters. For example, 5 roll-exit ticks left at tick 200
    /// gives 193, and RollExitTicksLeft at 200 then returns 5 again.
    /// </summary>
    public static long DodgeUntilOf(int dodgeTicksLeft, int rollExitTicksLeft, long tick) =>
        dodgeTicksLeft > 0 ? tick + dodgeTicksLeft
        : rollExitTicksLeft > 0 ? tick + rollExitTicksLeft - RollExitTicks
        : 0;

    private static int WalkPercent(in ActionState a, long tick)
    {
        // The checks run in priority: stagger stops walking, drawing gives 30, a swing's recovery
        // pace comes next, then guarding or eating gives 40.
        if (PlayerActions.Staggered(in a, tick)) return 0;
        if (a.Drawing) return 30;
        var cast = MoveCast.Percent(in a, tick);
        if (cast > 0) return cast;
        return PlayerActions.Guarding(in a, tick) || PlayerActions.Eating(in a, tick) ? 40 : 100;
    }

    private static void Move(ref MotionState s, int vx, int vy, ZoneCollision zone, ReadOnlySpan<int> blockers)
    {
        var fromX = s.X;
        var fromY = s.Y;
        s.X = IntMath.Clamp(s.X + vx, 0, WorldMax);
        s.Y = IntMath.Clamp(s.Y + vy, 0, WorldMax);
        Settle(ref s, zone);
        // Sliding can move the body again, so the zone is settled once more.
        if (BodyBlock.Slide(fromX, fromY, ref s.X, ref s.Y, blockers)) Settle(ref s, zone);
    }

    private static void Settle(ref MotionState s, ZoneCollision zone)
    {
        s.X = IntMath.Clamp(s.X, 0, WorldMax);
        s.Y = IntMath.Clamp(s.Y, 0, WorldMax);
        zone.Resolve(ref s.X, ref s.Y);
        zone.Confine(ref s.X, ref s.Y);
    }

    /// <summary>
    /// Blockers are flat triples of x, y and radius. For each blocker ahead and within reach, this
    /// solves where the move first enters its circle, scaled by len2: hit equals along minus the
    /// root of along squared less len2 times gap. The velocity is cut to the nearest hit, and the
    /// method returns true when nothing is left.
    /// </summary>
    public static bool StopAtContact(int x, int y, ref int vx, ref int vy, ReadOnlySpan<int> blockers)
    {
        if ((vx | vy) == 0) return true;
        var len2 = (long)vx * vx + (long)vy * vy;
        var reach = IntGeometry.ISqrt(len2) + 1;
        var best = len2;
        for (var i = 0; i + 3 <= blockers.Length; i += 3)
        {
            long r = blockers[i + 2];
            var r2 = r * r;
            var near = (r + reach) * (r + reach);
            long ox = blockers[i] - x;
            long oy = blockers[i + 1] - y;
            var d2 = ox * ox + oy * oy;
            if (d2 > near) continue;
            var along = vx * ox + vy * oy;
            if (along <= 0) continue;
            var gap = d2 > r2 ? d2 - r2 : 0;
            var disc = along * along - len2 * gap;
            if (disc < 0) continue;
            var root = IntGeometry.ISqrt(disc);
            // Rounding the root up rounds hit down, so the body stops at or just short of contact.
            if (root * root < disc) root++;
            var hit = along > root ? along - root : 0;
            if (hit < best) best = hit;
        }
        // When no blocker is hit within this move, the velocity is left unchanged.
        if (best >= len2) return false;
        vx = (int)(vx * best / len2);
        vy = (int)(vy * best / len2);
        return (vx | vy) == 0;
    }

    /// <summary>
    /// Sprinting needs the sprint input, some intent, no active dodge and a free sprint.
    /// </summary>
    public static bool Sprints(in MotionState s, in ActionState a, long tick) =>
        s.Sprint && (s.IntentVx | s.IntentVy) != 0 && s.DodgeUntil <= tick && SprintFree(in s, in a, tick);

    private static bool SprintFree(in MotionState s, in ActionState a, long tick) =>
        s.SprintLock == 0 && !s.Chased && PlayerActions.CanSprint(in a, tick);

    public static SprintLock NextSprintLock(SprintLock now, bool held, int stamina)
    {
        // Running dry while holding gives Spent, letting go gives Released, and stamina of 10 or
        // more clears the lock. The steps chain, so one call can go from Spent straight to None.
        if (now == SprintLock.None && held && stamina <= 0) now = SprintLock.Spent;
        if (now == SprintLock.Spent && !held) now = SprintLock.Released;
        if (now == SprintLock.Released && stamina >= 10) now = SprintLock.None;
        return now;
    }

    private static void SprintAsWalk(ref int vx, ref int vy)
    {
        vx = vx * 100 / SprintSpeed;
        vy = vy * 100 / SprintSpeed;
    }
}

public static partial class MoveCast
{
    /// <summary>
    /// The pace a swing lets its body walk at, in per cent: the recovery's own once the swing's
    /// step curve has run out, and 0 while it steps or when no swing is under way.
    /// </summary>
    public static int Percent(in ActionState a, long tick) =>
        PlayerActions.Swinging(in a, tick) && tick - PlayerActions.SwingStart(in a) >= RecoveryFromTicks(in a)
            ? RecoveryPercent(in a)
            : 0;

    /// <summary>
    /// Walks is true only once a swing's recovery sets a nonzero pace.
    /// </summary>
    public static bool Walks(in ActionState a, long tick) => Percent(in a, tick) > 0;

    /// <summary>
    /// Without a moveset, the recovery pace is 40 per cent.
    /// </summary>
    public static int RecoveryPercent(in ActionState a) => a.Moveset?.RecoveryWalkPercent ?? 40;

    /// <summary>
    /// Recovery begins where the step curve ends.
    /// </summary>
    public static int RecoveryFromTicks(in ActionState a) => PlayerActions.StepTicksOf(in a);
}
