using System;
using System.Collections.Generic;

namespace Calrivan.Client.Net.Views;

/// <summary>One band a ring mustn't paint through: the segment from A to B, padded by
/// <paramref name="Radius"/>. A zone with A equal to B is a circle.</summary>
public readonly record struct QuietZone(float Ax, float Az, float Bx, float Bz, float Radius);

/// <summary>One warning patch: its centre, its reach, and whether it's your own warning, which is
/// always drawn.</summary>
/// <param name="X">Metres on the client's axes.</param>
/// <param name="Z">Metres on the client's axes.</param>
/// <param name="Radius">How far the patch reaches.</param>
public readonly record struct PatchSpot(float X, float Z, float Radius, bool Own);

/// <summary>
/// Where a telegraph mustn't paint, and which patches get a ring.
/// </summary>
public static class QuietZones
{
    /// <summary>The monster's own zone is padded out by this much past its footprint.</summary>
    public const float MarginM = 1.5f;

    /// <summary>The padding each area zone gets past its own reach.</summary>
    public const float AreaMarginM = 0.5f;

    public const float FadeSeconds = 0.15f;

    /// <summary>The most ally patches drawn at once, nearest to the player first.</summary>
    public const int MaxAllyRings = 6;

    /// <summary>How close to a larger patch's centre one's pull is, as a share of that larger
    /// patch's radius, at which one counts as nearly covered by it and gets dropped to keep the
    /// rings down in a nova. Concentric patches drop whichever is smaller.</summary>
    public const float OverlapShare = 0.5f;

    /// <summary>
    /// A cone zone's radius per metre of the cone's depth.
    /// </summary>
    public const float ConeWidthShare = 0.71f;

    /// <summary>
    /// A wide cone zone's radius per metre of the cone's depth.
    /// </summary>
    public const float WideConeWidthShare = 0.87f;

    /// <summary>The shapes an area zone can take.</summary>
    public enum AreaKind : byte
    {
        /// <summary>No area zone, only the monster's own.</summary>
        None,

        /// <summary>A cone.</summary>
        Cone,

        /// <summary>A wider cone.</summary>
        WideCone,

        /// <summary>A circle round the first point.</summary>
        Circle,

        /// <summary>A lane from the first point to the second.</summary>
        Lane,
    }

    /// <summary>Which patches get a ring: your own always, others only when clear of every zone and
    /// not nearly covered by a larger patch, and then only the <see cref="MaxAllyRings"/> nearest
    /// to the player.</summary>
    /// <param name="patches">Every live patch, <see cref="PatchSpot.Own"/> saying whose.</param>
    /// <param name="zones">Every quiet zone, as <see cref="QuietZones.Of"/> built them.</param>
    /// <param name="fx">The player's position, metres, for choosing who to draw.</param>
    /// <param name="fz">The player's position, metres, for choosing who to draw.</param>
    /// <param name="show">One bool per patch, parallel to <paramref name="patches"/>: whether it
    /// gets a ring this tick.</param>
    public static void Pick(IReadOnlyList<PatchSpot> patches, IReadOnlyList<QuietZone> zones, float fx, float fz,
        List<bool> show)
    {
        show.Clear();
        // One static list shared by every call, so Pick must not run twice at once.
        var candidates = Candidates;
        candidates.Clear();
        for (var i = 0; i < patches.Count; i++)
        {
            var patch = patches[i];
            // Own patches skip both tests. A patch can be dropped under a larger one that is
            // itself hidden by a zone.
            var keep = patch.Own || (!Touches(zones, patch.X, patch.Z, patch.Radius) && !Overlapped(patches, i));
            show.Add(keep);
            if (keep && !patch.Own) Insert(i, Distance(patch.X, patch.Z, fx, fz));
        }
        // Own patches are never candidates, so they never count toward the cap. With nine ally
        // patches kept, the three farthest lose their ring.
        for (var j = MaxAllyRings; j < candidates.Count; j++)
            show[candidates[j].I] = false;
    }

    /// <summary>
    /// Keeps <see cref="Candidates"/> nearest first; ties stay in patch order.
    /// </summary>
    private static void Insert(int i, float distance)
    {
        var at = Candidates.Count;
        while (at > 0 && Candidates[at - 1].Distance > distance) at--;
        Candidates.Insert(at, (i, distance));
    }

    /// <summary>The ally patches worth a ring, nearest first, reused between calls.</summary>
    private static readonly List<(int I, float Distance)> Candidates = [];

    /// <summary>
    /// Patch <paramref name="i"/> is nearly covered by a larger ally patch. Ties go to the earlier
    /// patch, so of two equal concentric patches one stays.
    /// </summary>
    private static bool Overlapped(IReadOnlyList<PatchSpot> patches, int i)
    {
        var patch = patches[i];
        for (var j = 0; j < patches.Count; j++)
        {
            if (j == i) continue;
            var bigger = patches[j];
            // Own patches never cover another. Only a strictly larger patch covers, or an equal
            // one earlier in the list, so of two equal concentric patches the later drops.
            if (bigger.Own || !(bigger.Radius > patch.Radius || (bigger.Radius == patch.Radius && j < i)))
                continue;
            // Strict: a radius-4 patch covers anything whose centre is under 2 m away; at exactly
            // 2 m the smaller patch stays.
            if (Distance(patch.X, patch.Z, bigger.X, bigger.Z) < OverlapShare * bigger.Radius) return true;
        }
        return false;
    }

    private static float Distance(float ax, float az, float bx, float bz)
    {
        var dx = ax - bx;
        var dz = az - bz;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// The distance from (<paramref name="px"/>,<paramref name="pz"/>) to the nearest point of the
    /// segment from A to B.
    /// </summary>
    private static float SegmentDistance(float px, float pz, float ax, float az, float bx, float bz)
    {
        var dx = bx - ax; var dz = bz - az;
        var lengthSq = dx * dx + dz * dz;
        // A segment of near-zero length measures from A, which avoids dividing by zero. Clamping t
        // makes a point past either end measure to that end.
        var t = lengthSq <= 1e-6f ? 0f : Math.Clamp(((px - ax) * dx + (pz - az) * dz) / lengthSq, 0f, 1f);
        return Distance(px, pz, ax + dx * t, az + dz * t);
    }

    /// <summary>Adds the monster's own zone, padded by its footprint and <see cref="MarginM"/>, and
    /// the zone of an area of <paramref name="kind"/> from p0 to p1.</summary>
    public static void Of(List<QuietZone> into, float mx, float mz, float footprintM,
        AreaKind kind, float p0x, float p0z, float p1x, float p1z, float r)
    {
        // The monster's own circle is always added, even for AreaKind.None.
        into.Add(new QuietZone(mx, mz, mx, mz, footprintM + MarginM));

        // Only the cones use depth; Circle and Lane take their reach from r. A cone ignores r.
        var depth = Distance(p0x, p0z, p1x, p1z);
        switch (kind)
        {
            case AreaKind.Cone:
                // Depth 10 m gives a zone radius of 10 × 0.71 + 0.5 = 7.6 m.
                Cone(into, p0x, p0z, p1x, p1z, depth, depth * ConeWidthShare + AreaMarginM);
                break;
            case AreaKind.WideCone:
                Cone(into, p0x, p0z, p1x, p1z, depth, depth * WideConeWidthShare + AreaMarginM);
                break;
            case AreaKind.Circle:
                // A circle uses p0 alone; p1 is ignored.
                into.Add(new QuietZone(p0x, p0z, p0x, p0z, r + AreaMarginM));
                break;
            case AreaKind.Lane:
                into.Add(new QuietZone(p0x, p0z, p1x, p1z, r + AreaMarginM));
                break;
        }
    }

    /// <summary>
    /// A cone's zone: a band of radius <paramref name="r"/> along the cone's axis, starting
    /// <paramref name="r"/> out from the apex, at most at the far end, and ending at the far end.
    /// </summary>
    private static void Cone(List<QuietZone> into, float p0x, float p0z, float p1x, float p1z,
        float depth, float r)
    {
        // The band starts r along the axis, so it doesn't pad out behind the apex. At depth 10 and
        // r 7.6 it runs from 7.6 m to 10 m. When r reaches the depth, the zone shrinks to a circle
        // at the far end.
        var swing = depth <= 1e-4f ? 0f : MathF.Min(r / depth, 1f);
        into.Add(new QuietZone(p0x + (p1x - p0x) * swing, p0z + (p1z - p0z) * swing, p1x, p1z, r));
    }

    /// <summary>
    /// Whether a patch at (<paramref name="x"/>,<paramref name="z"/>), reaching
    /// <paramref name="radius"/>, would land inside any zone's padded radius.
    /// </summary>
    public static bool Touches(IReadOnlyList<QuietZone> zones, float x, float z, float radius)
    {
        foreach (var zone in zones)
            if (SegmentDistance(x, z, zone.Ax, zone.Az, zone.Bx, zone.Bz) < zone.Radius + radius) return true;
        return false;
    }

}
