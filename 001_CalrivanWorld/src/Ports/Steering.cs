/*
 * Shapes monster movement for each species. Of turns the species' script or brain steering name
 * into a fixed Profile, and unknown or missing names get the non-steering None. The speed helpers
 * take that profile: Approach ramps speed, Aligned slows it by heading gap, and Arrive tapers it
 * near a target. HeadingOf turns a direction into one of 256 heading steps.
 */
using System;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public static class Steering
{
    public const int MaxSeparationScan = 128;
    public const int MaxPushers = 4;
    public const int PushDivisor = 6;
    public const int MaxPushMm = 30;
    public const int MaxTotalPushMm = 40;
    public const int ArrivalFloorMm = 15;

    public static readonly Profile None = new(false, 0, 0, 0, 0, 0, 0);
    public static readonly Profile RootWolf = new(true, 6, 12, 24, 1400, 2000, 2);
    public static readonly Profile Rotrat = new(true, 7, 14, 28, 700, 1500, 3);
    public static readonly Profile TarSow = new(true, 3, 6, 12, 1800, 3500, 1);
    public static readonly Profile Barkback = new(true, 0, 6, 12, 1600, 1500, 0);
    public static readonly Profile LivingStack = new(true, 0, 4, 8, 1800, 1500, 0);

    /// <summary>
    /// Must hold the same names as the Named switch, because Check rejects any name that is not in
    /// this list.
    /// </summary>
    public static readonly string[] Names = { "root_wolf", "rotrat", "tar_sow", "barkback", "living_stack" };

    public readonly record struct Profile(
        bool Steers,
        int TurnSteps,
        int AccelMm,
        int DecelMm,
        int SeparationMm,
        int ArrivalMm,
        int StrollTurnSteps);

    /// <summary>The species' profile: the script's steering name first, then the brain's.</summary>
    public static Profile Of(MonsterSpeciesDef sp)
    {
        var name = sp.Script?.Steering ?? sp.Brain?.Steering;
        return name is not null ? Named(name) : None;
    }

    public static Profile Named(string name) => name switch
    {
        "root_wolf" => RootWolf,
        "rotrat" => Rotrat,
        "tar_sow" => TarSow,
        "barkback" => Barkback,
        "living_stack" => LivingStack,
        _ => None,
    };

    internal static string Check(string id, string name)
    {
        if (Array.IndexOf(Names, name) < 0)
            throw new FormatException($"species {id}: script steering '{name}' is not one of {string.Join(", ", Names)}");
        return name;
    }

    /// <summary>Slows a speed by the heading gap, capped at 64 steps.</summary>
    public static int Aligned(int speed, int gap)
    {
        var capped = gap < 64 ? gap : 64;
        // Speed falls linearly from full at gap 0 to one third at a gap of 64 or more. For
        // example, speed 300 at gap 32 gives 300*128/192 = 200.
        return (int)((long)speed * (192 - 2 * capped) / 192L);
    }

    /// <summary>
    /// Moves toward target by at most AccelMm when rising or DecelMm when falling, and never
    /// overshoots it.
    /// </summary>
    public static int Approach(int current, int target, in Profile p) => target > current
        ? IntMath.Min(target, current + p.AccelMm)
        : IntMath.Max(target, current - p.DecelMm);

    public static int Arrive(int speed, long dist, in Profile p)
    {
        // Non-steering profiles keep their speed, and so does any distance at or beyond the
        // arrival radius.
        if (!p.Steers || dist >= p.ArrivalMm) return speed;

        // Scales speed linearly with distance: speed 200 at 750 of 1500 gives 100. The floor keeps
        // speed at least min(speed, 15), even at distance 0.
        var scaled = (int)(speed * dist / p.ArrivalMm);
        return IntMath.Max(IntMath.Min(speed, ArrivalFloorMm), scaled);
    }

    /// <summary>The heading step best aligned with a direction: a coarse pass, then a fine one around it.</summary>
    public static byte HeadingOf(int dx, int dy)
    {
        if ((dx | dy) == 0) return 0;

        var best = long.MinValue;
        var bestH = 0;
        // The coarse pass tries every 16th of the 256 steps. The fine pass then tries 15 steps
        // either side of the winner, wrapping with &255.
        for (var h = 0; h < 256; h += 16) Try(dx, dy, h, ref best, ref bestH);

        var coarse = bestH;
        for (var d = -15; d <= 15; d++) Try(dx, dy, (coarse + d) & 255, ref best, ref bestH);

        return (byte)bestH;
    }

    private static void Try(int dx, int dy, int h, ref long best, ref int bestH)
    {
        Lunge.Direction((byte)h, out var ux, out var uy);
        // The largest dot product with step h's direction marks the best-aligned heading. On a
        // tie, the step tried first is kept.
        var dot = (long)dx * ux + (long)dy * uy;
        if (dot > best)
        {
            best = dot;
            bestH = h;
        }
    }
}
