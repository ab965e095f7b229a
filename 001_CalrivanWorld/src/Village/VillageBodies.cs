using System;
using System.Threading;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Village;

/// Villager bodies in the world's own body space. The day's plan is shared by
/// everyone who asks, so a villager is where they are for all of them, and a
/// player walking at someone meets the body they see.
public sealed class VillageBodies
{
    public VillageBodies(VillageData data, int originX, int originY)
    {
        Data = data;
        _originX = originX; _originY = originY;
        // The span starts inverted. With no nodes, spots or doors it stays that way, and
        // AddBodies' box test then rejects every point.
        _minX = int.MaxValue; _minY = int.MaxValue; _maxX = int.MinValue; _maxY = int.MinValue;
        foreach (var n in data.Nodes) Grow(n);
        foreach (var s in data.Spots) Grow(s.P);
        foreach (var d in data.Doors) Grow(d.Face);
    }

    public const int RadiusMm = 400;

    /// The village in the zone's space, or null when its span is outside
    /// the zone rectangle — no bodies, as in a world with no village at all.
    public static VillageBodies? In(VillageData? data, ZoneData zone)
    {
        // No zone wired means no body space, so no bodies.
        if (data is null || ReferenceEquals(zone, ZoneData.Empty)) return null;
        var v = new VillageBodies(data, zone.OriginX, zone.OriginY);
        // The whole span must fit inside the zone rectangle, or the village gets no bodies at all.
        return v._minX >= zone.MinX && v._maxX <= zone.MaxX && v._minY >= zone.MinY && v._maxY <= zone.MaxY
            ? v : null;
    }

    public VillageData Data { get; }
    private readonly int _originX, _originY;
    private int _minX, _minY, _maxX, _maxY; // world-space span of anchor nodes, spots and doors

    // The active and one prepared schedule, swapped by reference.
    private VillagePlan? _plan;
    private VillagePlan? _next;

    /// The day's plan, rebuilt only when the day or the cycle changes. The
    /// reference swap is the publication.
    public VillagePlan PlanFor(long day, int cycleMs)
    {
        // If two threads miss at once, each may build a plan. The later write replaces the
        // earlier, and both return a plan for the requested day and cycle.
        var plan = Volatile.Read(ref _plan);
        if (Is(plan, day, cycleMs)) return plan!;
        plan = Volatile.Read(ref _next);
        if (!Is(plan, day, cycleMs)) plan = VillagePlan.Build(Data, day, cycleMs);
        Volatile.Write(ref _plan, plan);
        return plan;
    }

    /// Prebuild the given day's plan on the calling thread, unless the active
    /// or the prepared plan already is that day's.
    public void Prepare(long day, int cycleMs)
    {
        if (!Is(Volatile.Read(ref _plan), day, cycleMs)
            && !Is(Volatile.Read(ref _next), day, cycleMs))
            Volatile.Write(ref _next, VillagePlan.Build(Data, day, cycleMs));
    }

    /// The bodies answer. Every visible villager within reach of the point
    /// has one at their recomputed spot; sleepers and indoors-hidden ones do
    /// not. Returns the new count of written values.
    public int AddBodies(long tick, int cycleMs, int dayOffsetMs, int x, int y, long reachMm, Span<int> dest, int n)
    {
        // A world under 60 seconds per day gets no village bodies.
        if (cycleMs < 60000 || n + 3 > dest.Length) return n;
        // A cheap box reject, coarser than the per-villager circle test below.
        var reach = reachMm + RadiusMm;
        if (x < _minX - reach || x > _maxX + reach || y < _minY - reach || y > _maxY + reach) return n;
        // One tick is 20 ms. For example, tick 3000 with offset 0 is 60000 ms, so with a 60000 ms
        // cycle that is day 1 at 0 ms.
        var dayMs = tick * 20 + dayOffsetMs;
        var day = DayAt(tick, cycleMs, dayOffsetMs);
        // FloorDiv keeps the time of day in [0, cycleMs), even before day 0. For example, dayMs
        // -1000 with a 60000 ms cycle is day -1 at 59000 ms.
        var spots = Spots(PlanFor(day, cycleMs), (int)(dayMs - day * cycleMs));
        // One squared-distance test per visible villager.
        for (int i = 0; i + 1 < spots.Length; i += 2)
        {
            var sx = spots[i]; var sy = spots[i + 1];
            // Strict comparison, so a villager exactly at reach still gets a body.
            if (IntGeometry.DistSq(x, y, sx, sy) > reachMm * reachMm) continue;
            if (n + 3 > dest.Length) break;
            // Output is triples: x, y, contact.
            dest[n++] = sx; dest[n++] = sy;
            dest[n++] = BodyBlock.Contact(RadiusMm); // a crowd cannot be walked through
        }
        return n;
    }

    // The visible spots, cached per plan and time of day.
    private int[] _spots = Array.Empty<int>();
    private VillagePlan? _spotsPlan; private int _spotsMs; private int _spotsN;

    private ReadOnlySpan<int> Spots(VillagePlan plan, int planMs)
    {
        // The cache is recomputed only when the plan object or the time of day changes.
        if (!ReferenceEquals(plan, _spotsPlan) || planMs != _spotsMs)
        {
            // The buffer only grows: two ints per villager, reused across calls.
            if (_spots.Length < 2 * Data.Villagers.Count) _spots = new int[2 * Data.Villagers.Count];
            _spotsN = 0;
            for (var v = 0; v < Data.Villagers.Count; v++)
            {
                var pose = plan.Sample(v, planMs);
                if (!pose.Visible) continue;
                _spots[_spotsN++] = _originX + pose.Pos.X;
                // Village Z runs opposite to world y, the same mapping as Grow.
                _spots[_spotsN++] = _originY - pose.Pos.Z;
            }
            (_spotsPlan, _spotsMs) = (plan, planMs);
        }
        // The span views the shared buffer and is overwritten on the next recompute.
        return _spots.AsSpan(0, _spotsN);
    }

    /// Which day a tick belongs to.
    public static long DayAt(long tick, int cycleMs, int dayOffsetMs)
        => IntMath.FloorDiv(tick * 20 + dayOffsetMs, cycleMs);

    /// <summary>
    /// The cycle is checked as well as the day, so a cycle change forces a rebuild.
    /// </summary>
    private static bool Is(VillagePlan? p, long day, int cycleMs)
        => p is not null && p.Day == day && p.CycleMs == cycleMs;

    private void Grow(VPoint p)
    {
        var (x, y) = (_originX + p.X, _originY - p.Z);
        _minX = IntMath.Min(_minX, x); _maxX = IntMath.Max(_maxX, x);
        _minY = IntMath.Min(_minY, y); _maxY = IntMath.Max(_maxY, y);
    }
}
