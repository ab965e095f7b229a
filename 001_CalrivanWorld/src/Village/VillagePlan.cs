/*
 * Plans a whole village day ahead of time and then answers position queries from the result. Build
 * first computes a first-hop routing table over the node graph. It then runs one Planner per
 * villager in list order, and every Planner shares a ledger of spot bookings, so villagers planned
 * earlier claim spots before later ones. Each Planner walks its villager through shifts, scoring
 * needs and work and emitting timed Hidden, Walk and Act segments. Sample finds the segment
 * covering a time and interpolates along walked paths with rounded corners. DoorOpen scans all
 * door passes to get an opening amount.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Village;

/// <summary>One village day: each villager's routed, timed route for the whole day, made
/// ahead (an all-pairs table for routing; seeded draws against a shared ledger of held spots),
/// then only sampled — nothing here ticks. Plain ints, so it runs headless and replays.</summary>
public sealed class VillagePlan
{
    /// <summary>
    /// One segment list per villager, in the order of d.Villagers, and the index Sample takes is
    /// that position. Each list is ordered by Start, which the binary search in Find relies on.
    /// </summary>
    public List<List<VSeg>> Days { get; } = new();
    /// <summary>
    /// Upper bound on how far before and after a route corner the arc begins and ends; Corner also
    /// caps it at half the shorter adjacent leg.
    /// </summary>
    const int CornerMm = 600;
    /// <summary>
    /// A door starts opening 250 ms before a pass begins and is fully open at its Start. It stays
    /// fully open until 650 ms after End, then closes over another 250 ms.
    /// </summary>
    const int DoorLeadMs = 250, DoorHoldMs = 650;

    readonly VillageData _d;
    /// <summary>
    /// First-hop table from Routes: _next[a, b] is the node after a on a shortest path to b, a
    /// itself when a equals b, and -1 when b is unreachable.
    /// </summary>
    readonly int[,] _next;
    /// <summary>A day shorter than a minute is refused.</summary>
    public const int MinCycleMs = 60000;
    /// <summary>
    /// Day number that Planner.Range mixes into every draw, so the same seed on another day plans a
    /// different day.
    /// </summary>
    public long Day { get; }
    /// <summary>
    /// Length of the planned day in ms; segment times and Sample's t are measured from 0 within it.
    /// </summary>
    public int CycleMs { get; }

    VillagePlan(VillageData d, long day, int cycleMs)
    {
        _d = d; Day = day; CycleMs = cycleMs;
        (_, _next) = Routes(d);
    }

    public static VillagePlan Build(VillageData d, long day, int cycleMs)
    {
        if (cycleMs < MinCycleMs)
            throw new ArgumentOutOfRangeException(nameof(cycleMs),
                "village: a day under a minute");
        var p = new VillagePlan(d, day, cycleMs);
        // Shared ledger of (start, end, villager id) bookings per spot id, which every Planner
        // reads through Free and Company and appends to in Decide.
        var held = new Dictionary<string, List<(int, int, int)>>(StringComparer.Ordinal);
        // Every spot gets an empty list before planning, so the ledger lookups by spot id in the
        // planners always find an entry.
        foreach (var spot in d.Spots) held[spot.Id] = new List<(int, int, int)>();
        // Planning runs one villager at a time, so each villager sees only the bookings of those
        // before them in the list.
        foreach (var v in d.Villagers) p.Days.Add(new Planner(p, v, held).Run());
        return p;
    }

    /// <summary>Where `index` is, as a single plain struct — at `t` ms into its loop.</summary>
    public VPose Sample(int index, int t)
    {
        var segs = Days[index];
        // Takes the last segment whose Start is at or before t.
        var s = segs[Find(segs, t)];
        switch (s.Kind)
        {
            case VSegKind.Walk:
            {
                // Cum holds running distances along Path, so its last entry is the total path
                // length in mm.
                int dist = s.Cum[^1];
                // Distance moves in proportion to elapsed time, e.g. a 10000 mm path over 0..5000
                // ms gives 4000 mm at t = 2000. A segment with no duration jumps straight to the
                // end.
                int along = s.End > s.Start
                    ? (int)((long)dist * (t - s.Start) / (s.End - s.Start)) : dist;
                // The clamp keeps along inside the path when t lies outside the segment's
                // Start..End.
                along = IntMath.Clamp(along, 0, dist);
                (VPoint p, int fx, int fz) = Along(s.Path, s.Cum, along, round: s.Door.Length == 0);
                return new VPose(true, p, fx, fz,
                    true, s.Activity, s.Clip, t - s.Start, 0, s.Hold);
            }
            case VSegKind.Act:
                // The facing passed here is the vector from the standing point to the spot's Look
                // point.
                return new VPose(true, s.Path[0],
                    s.Look.X - s.Path[0].X, s.Look.Z - s.Path[0].Z, false,
                    s.Activity, s.Clip, t - s.Start, s.EveryMs, s.Hold);
            default:
                // Hidden segments pass false where the other cases pass true, and a fixed facing
                // of (0, 1).
                return new VPose(false, s.Path[0], 0, 1, false,
                    s.Activity, s.Clip, t - s.Start, 0, "");
        }
    }

    /// <summary>The point `along` mm down the path and the facing there, cutting corners by an
    /// arc when `round`.</summary>
    static (VPoint P, int Fx, int Fz) Along(VPoint[] path, int[] cum, int along, bool round)
    {
        // i stops at the first vertex whose running distance reaches along, capped at the last
        // index, so the current leg runs from i - 1 to i.
        int i = 1;
        while (i < path.Length - 1 && cum[i] < along) i++;
        // The arc at the leg's start vertex is tried first; only interior vertices (index 1 and
        // up, below the last) have a corner.
        if (round && i > 1 && Corner(path, cum, i - 1, along) is var a1 && a1 is not null)
            return a1.Value;
        // If the start vertex's arc does not cover along, the leg's end vertex is tried, which
        // handles positions just before a corner.
        if (round && i < path.Length - 1 && Corner(path, cum, i, along) is var a2 && a2 is not null)
            return a2.Value;
        var a = path[i - 1];
        var b = path[i];
        int leg = cum[i] - cum[i - 1];
        // The point is interpolated linearly within the leg using long arithmetic so large
        // coordinates do not overflow. A zero-length leg returns its end point.
        var p = leg > 0
            ? new VPoint(a.X + (int)((long)(b.X - a.X) * (along - cum[i - 1]) / leg),
                         a.Z + (int)((long)(b.Z - a.Z) * (along - cum[i - 1]) / leg))
            : b;
        // The facing is the leg's direction vector and is left unnormalised.
        return (p, b.X - a.X, b.Z - a.Z);
    }

    static (VPoint P, int Fx, int Fz)? Corner(VPoint[] path, int[] cum, int v, int along)
    {
        // Example: legs of 2000 and 800 mm give half = min(600, 400) = 400, so the arc spans 400
        // mm on each side of the vertex.
        int half = IntMath.Min(CornerMm, IntMath.Min(cum[v] - cum[v - 1], cum[v + 1] - cum[v]) / 2);
        // Returns null outside that ±half window, which sends Along back to plain leg
        // interpolation.
        if (half <= 0 || along < cum[v] - half || along > cum[v] + half) return null;
        var cpt = path[v];
        var p0 = path[v - 1];
        var p2 = path[v + 1];
        int l0 = cum[v] - cum[v - 1], l2 = cum[v + 1] - cum[v];
        // This is the dot product of the incoming and outgoing leg vectors, which equals l0 * l2
        // times the cosine of the turn angle.
        long cos2 = (long)(cpt.X - p0.X) * (p2.X - cpt.X) + (long)(cpt.Z - p0.Z) * (p2.Z - cpt.Z);
        // The test is true when the cosine is below -1/2, meaning a turn of more than 120 degrees,
        // and such corners are walked sharp.
        if (2 * cos2 < -(long)l0 * l2) return null; // too tight an angle
        // a and c lie half mm back along the incoming leg and half mm forward along the outgoing
        // leg, and they are the arc's ends.
        var a = new VPoint(cpt.X - (int)((long)(cpt.X - p0.X) * half / l0),
                           cpt.Z - (int)((long)(cpt.Z - p0.Z) * half / l0));
        var c = new VPoint(cpt.X + (int)((long)(p2.X - cpt.X) * half / l2),
                           cpt.Z + (int)((long)(p2.Z - cpt.Z) * half / l2));
        var arc = new VArc(a, cpt, c);
        // The straight 2 * half mm window is mapped onto the arc's own length, so along equal to
        // cum[v] lands at the arc's midpoint.
        return arc.Walk((int)((long)(along - (cum[v] - half)) * arc.LengthMm() / (2 * half)));
    }

    /// <summary>How far open `door` is at `t`, 0..1000 — any pass through it, easing open
    /// before and closed after.</summary>
    public int DoorOpen(string door, int t)
    {
        // Overlapping passes by several villagers take the largest opening rather than adding
        // together, so the result stays within 0..1000.
        int open = 0;
        foreach (var segs in Days)
        foreach (var s in segs)
        {
            if (s.Door != door || t < s.Start - DoorLeadMs || t > s.End + DoorHoldMs + DoorLeadMs)
                continue;
            // Example: at t = Start - 125 the rising term is 500, and at t = End + 775 the falling
            // term is 500.
            int f = IntMath.Min(IntMath.Min(1000, (t - (s.Start - DoorLeadMs)) * 1000 / DoorLeadMs),
                (s.End + DoorHoldMs + DoorLeadMs - t) * 1000 / DoorLeadMs);
            open = IntMath.Max(open, IntMath.Clamp(f, 0, 1000));
        }
        return open;
    }

    static int Find(List<VSeg> segs, int t)
    {
        int lo = 0, hi = segs.Count - 1;
        while (lo < hi)
        {
            // The +1 rounds mid upward so that lo = mid always makes progress; a t before the
            // first Start still returns index 0.
            int mid = (lo + hi + 1) / 2;
            if (segs[mid].Start <= t) lo = mid;
            else hi = mid - 1;
        }
        return lo;
    }

    /// <summary>All-pairs shortest paths with first hops, by Floyd-Warshall, so each villager
    /// can route to their own home.</summary>
    static (int[,] Dist, int[,] Next) Routes(VillageData d)
    {
        int n = d.Nodes.Count;
        var dist = new int[n, n];
        var next = new int[n, n];
        for (int i = 0; i < n; i++)
        for (int j = 0; j < n; j++)
        {
            // A quarter of int.MaxValue stands for no path, so adding two of them in the
            // relaxation step cannot overflow.
            dist[i, j] = i == j ? 0 : int.MaxValue / 4;
            next[i, j] = i == j ? i : -1;
        }
        // Links are undirected and weighted by the straight distance between their nodes.
        foreach (var (a, b) in d.Links)
        {
            int len = VPoint.Dist(d.Nodes[a], d.Nodes[b]);
            dist[b, a] = dist[a, b] = len;
            next[a, b] = b; next[b, a] = a;
        }
        // k must be the outermost loop, because paths through nodes 0..k are only complete once k
        // has been added as an intermediate.
        for (int k = 0; k < n; k++)
        for (int i = 0; i < n; i++)
        for (int j = 0; j < n; j++)
            if (dist[i, k] + dist[k, j] < dist[i, j])
            {
                dist[i, j] = dist[i, k] + dist[k, j];
                // When the path i→j improves by going through k, the first hop from i toward j
                // becomes the first hop toward k.
                next[i, j] = next[i, k];
            }
        // Every door and spot must reach every other before a day is walked.
        var where = new List<int>();
        // Only door and spot nodes have to be mutually reachable; any unreachable pair fails Build
        // with both node ids named.
        foreach (var door in d.Doors) where.Add(door.Node);
        foreach (var spot in d.Spots) where.Add(spot.Node);
        foreach (int a in where)
        foreach (int b in where)
            if (next[a, b] < 0)
                throw new InvalidOperationException(
                    $"village: no path {d.NodeIds[a]} to {d.NodeIds[b]}");
        return (dist, next);
    }

    /// <summary>The walked route, exact corners at both ends.</summary>
    VPoint[] Route(VPoint from, int fromNode, VPoint to, int toNode)
    {
        // The raw route goes from the exact start point to its graph node, follows first hops to
        // toNode, then ends at the exact target point. When both nodes are the same it is just
        // [from, node, to].
        var pts = new List<VPoint> { from };
        pts.Add(_d.Nodes[fromNode]);
        for (int cur = fromNode; cur != toNode; )
        {
            cur = _next[cur, toNode];
            pts.Add(_d.Nodes[cur]);
        }
        pts.Add(to);
        // String-pull at both ends only.
        if (pts.Count >= 4 &&
            VPoint.Dist(pts[0], pts[2]) <= VPoint.Dist(pts[1], pts[2]) &&
            _d.Nav.Clear(pts[0], pts[2], true))
            pts.RemoveAt(1);
        // The same shortcut is applied at the end: the last graph node is dropped when the point
        // before it reaches `to` no farther and clear.
        if (pts.Count >= 4 &&
            VPoint.Dist(pts[^3], pts[^1]) <= VPoint.Dist(pts[^3], pts[^2]) &&
            _d.Nav.Clear(pts[^3], pts[^1], true))
            pts.RemoveAt(pts.Count - 2);
        // Consecutive equal points are removed, such as a start point that sits exactly on its own
        // node.
        for (int i = pts.Count - 1; i > 0; i--)
            if (pts[i] == pts[i - 1]) pts.RemoveAt(i);
        // A route that collapses to one point gets `to` appended again, so it always has two
        // points and Along always has a leg to index.
        if (pts.Count == 1) pts.Add(to);
        return pts.ToArray();
    }

    int RouteLength(VPoint from, int fromNode, VPoint to, int toNode)
    {
        // Builds the same string-pulled route that would be walked, so the time estimates match
        // the walk segments.
        var r = Route(from, fromNode, to, toNode);
        int d = 0;
        for (int i = 1; i < r.Length; i++) d += VPoint.Dist(r[i - 1], r[i]);
        return d;
    }

    /// <summary>
    /// Plans one villager's day forward in time. _t is the current time in ms, _pos and _node are
    /// where the villager stands, and the needs are kept on a 0..1000 scale.
    /// </summary>
    sealed class Planner
    {
        readonly VillagePlan _p;
        readonly VillageData _d;
        readonly VVillager _v;
        readonly VRole _role;
        readonly VDoor _home;
        readonly Dictionary<string, List<(int S, int E, int Who)>> _held;
        readonly List<VSeg> _segs = new();
        /// <summary>
        /// Time at which the villager last left each spot; PickSpot uses it to favour spots left
        /// longest ago.
        /// </summary>
        readonly Dictionary<string, int> _visited = new(StringComparer.Ordinal);
        string _lastSpot = "";
        /// <summary>
        /// Counter advanced by every Range call, so all draws depend on call order: adding or
        /// reordering any Range call reshuffles the rest of the day.
        /// </summary>
        uint _draw;
        int _t;
        VPoint _pos;
        int _node;
        /// <summary>
        /// Count of gather acts since the last delivery, compared against the role's Cap.
        /// </summary>
        int _load;
        int _hunger, _fatigue, _social;
        readonly int _hungerFullMs, _fatigueFullMs, _socialFullMs;

        public Planner(VillagePlan p, VVillager v,
            Dictionary<string, List<(int, int, int)>> held)
        {
            _p = p; _d = p._d; _v = v; _role = _d.Role(v.Role); _home = _d.Door(v.Home);
            _held = held;
            // How long a villager goes before each need is full, a share of the day and a
            // little their own each.
            _hungerFullMs = Share(420) * Range(85, 116) / 100;
            _fatigueFullMs = Share(260) * Range(85, 116) / 100;
            _socialFullMs = Share(480) * Range(80, 121) / 100;
        }

        /// <summary>
        /// Turns a permille of the day into ms using long arithmetic, e.g. 70 of a 600000 ms day
        /// gives 42000.
        /// </summary>
        int Share(int permille) => (int)((long)_p.CycleMs * permille / 1000);

        /// <summary>A draw in [lo, hiExclusive) from the villager's seed, the day and a running
        /// counter, mixed by splitmix64.</summary>
        int Range(int lo, int hiExclusive)
        {
            // The seed goes into the high 32 bits and is XORed with the day scaled by a large odd
            // constant, so each seed and day pair gets its own stream.
            long mix = (long)_v.Seed << 32 ^ _p.Day * -7046029254386353131L;
            // Each call advances the counter before mixing, and the shifts and multiplies that
            // follow are the splitmix64 finaliser.
            ulong x = (ulong)mix ^ ++_draw * 0xBF58476D1CE4E5B9UL;
            x = (x ^ x >> 30) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ x >> 27) * 0x94D049BB133111EBUL;
            x ^= x >> 31;
            // An empty or inverted range returns lo, although the counter has still moved on;
            // Range(0, 9) yields 0..8.
            return hiExclusive <= lo ? lo : lo + (int)(x % (ulong)(long)(hiExclusive - lo));
        }

        /// <summary>
        /// Decide tries the kinds in this order, and a tie keeps the earlier kind because a new
        /// score must be strictly greater.
        /// </summary>
        enum Kind { Gather, Deliver, Eat, Chat, Rest }

        public List<VSeg> Run()
        {
            int day = _p.CycleMs;
            VSpot? post = _role.Post.Length > 0 ? _d.Spot(_role.Post) : null;
            // Each day starts indoors at home.
            _pos = _home.Inside;
            _node = _home.Node;
            _hunger = Range(0, 260); _social = Range(150, 450);
            // Shifts holds pairs of start and end permille values for the day.
            for (int i = 0; i < _role.Shifts.Length; i += 2)
            {
                // A start of 0 means exactly at dawn; any other start is pushed up to 2.5% of the
                // day later.
                int ws = _role.Shifts[i] == 0 ? 0 : Share(_role.Shifts[i]) + Range(0, Share(25));
                // An end of 1000 or more runs to the day's end; any other end is pulled up to 2.5%
                // of the day earlier.
                int we = _role.Shifts[i + 1] >= 1000
                    ? day : Share(_role.Shifts[i + 1]) - Range(0, Share(25));
                // With a post, a shift from dawn begins already standing at the post, and a shift
                // to day's end finishes there on watch instead of going home.
                bool enter = ws == 0 && post is not null, leave = we == day && post is not null;
                if (enter) { _pos = post!.P; _node = post.Node; }
                else
                {
                    Add(new VSeg { Start = _t, End = ws, Kind = VSegKind.Hidden,
                        Path = new[] { _home.Inside }, Activity = "indoors" });
                    _t = ws;
                    // Both trips through the home door carry the door id, which is what DoorOpen
                    // looks for.
                    Walk(new[] { _home.Inside, _home.Step }, "door_out", door: _home.Id);
                    _pos = _home.Step; _node = _home.Node;
                }
                var target = leave ? post!.P : _home.Step;
                int targetNode = leave ? post!.Node : _home.Node;
                // Decide keeps adding activities until only the trip back to the target still fits
                // before the shift ends.
                while (Decide(we, target, targetNode)) { } // the day routes itself
                WalkTo(target, targetNode, "walk");
                if (leave)
                {
                    // The closing watch at the post reuses the role's gather clip and timing until
                    // the day ends.
                    Add(new VSeg { Start = _t, End = day, Kind = VSegKind.Act,
                        Path = new[] { post!.P }, Look = post.Look, Activity = "watch",
                        Clip = _role.Gather.Clip, EveryMs = _role.Gather.EveryMs,
                        Hold = _role.Gather.Hold, Spot = post.Id });
                    _t = day;
                }
                else
                {
                    Walk(new[] { _home.Step, _home.Inside }, "door_in", door: _home.Id);
                    _pos = _home.Inside;
                }
            }
            // Any time left after the last shift is filled indoors, so the segments reach the
            // day's end.
            if (_t < day)
                Add(new VSeg { Start = _t, End = day, Kind = VSegKind.Hidden,
                    Path = new[] { _home.Inside }, Activity = "indoors" });
            return _segs;
        }

        /// <summary>One step of their day: the best-scoring thing done, else six seconds idle
        /// where they are. False once only the way back still fits in the shift.</summary>
        bool Decide(int shiftEnd, VPoint target, int targetNode)
        {
            int best = int.MinValue;
            var bestKind = Kind.Gather;
            VAct? bestAct = null;
            VSpot? bestSpot = null;
            int bestDur = 0;
            foreach (var kind in new[] { Kind.Gather, Kind.Deliver, Kind.Eat, Kind.Chat, Kind.Rest })
            {
                var (act, score) = Score(kind, shiftEnd);
                if (act is null || score <= 0) continue;
                // The duration is drawn before a spot is chosen, because PickSpot needs it to
                // check that the act fits the shift and the spot is free.
                int dur = Range(act.MinMs, act.MaxMs + 1);
                var spot = PickSpot(act, kind, dur, shiftEnd, target, targetNode, out int walkMs);
                if (spot is null) continue;
                // Adds a jitter of 0..8 and takes off one point per 2 s of walking; e.g. 55 + 4 -
                // 10000 / 2000 gives 54.
                score += Range(0, 9) - walkMs / 2000; // the day does not repeat itself
                if (score > best) { best = score; bestKind = kind; bestAct = act;
                    bestSpot = spot; bestDur = dur; }
            }
            if (bestAct is null || bestSpot is null)
            {
                // Estimated time back to the target, with a 3 s margin.
                int e = _p.RouteLength(_pos, _node, target, targetNode) * 1000
                    / _d.WalkMmPerS + 3000;
                // Ending here hands control back to Run, which then walks to the target.
                if (_t + e + 6000 > shiftEnd) return false;
                Add(new VSeg { Start = _t, End = _t + 6000, Kind = VSegKind.Act,
                    Path = new[] { _pos }, Look = Ahead(), Activity = "idle",
                    Clip = new[] { "idle" } });
                Pass(6000);
                _t += 6000;
                return true;
            }
            WalkTo(bestSpot.P, bestSpot.Node, bestKind == Kind.Deliver ? "haul" : "walk",
                bestKind == Kind.Deliver ? _role.Deliver!.Carry : "");
            int t = _t;
            Add(new VSeg { Start = t, End = t + bestDur, Kind = VSegKind.Act,
                Path = new[] { bestSpot.P }, Look = bestSpot.Look,
                Activity = bestKind == Kind.Gather ? _role.Id
                    : bestKind == Kind.Deliver ? "stack" : bestKind.ToString().ToLowerInvariant(),
                Clip = bestAct.Clip, EveryMs = bestAct.EveryMs, Hold = bestAct.Hold,
                Spot = bestSpot.Id });
            // The booking goes into the shared ledger, so later villagers avoid this spot and its
            // time window.
            _held[bestSpot.Id].Add((t, t + bestDur, _v.Id));
            _t = t + bestDur;
            // Only gathering and delivering count as work and add fatigue.
            Pass(bestDur, work: bestKind is Kind.Gather or Kind.Deliver);
            _lastSpot = bestSpot.Id;
            _visited[bestSpot.Id] = _t;
            switch (bestKind)
            {
                // Roles with a Cap of 0 never build up a load, so for them Deliver never scores.
                case Kind.Gather: if (_role.Cap > 0) _load++; break;
                case Kind.Deliver: _load = 0; break;
                case Kind.Eat: _hunger = 0; break;
                case Kind.Chat: _social = 0; break;
                // Resting removes 700 fatigue, with a floor of zero.
                case Kind.Rest: _fatigue = IntMath.Max(0, _fatigue - 700); break;
            }
            return true;
        }

        /// <summary>Each kind's bid: the act it would do and how pressing it is.</summary>
        (VAct? Act, int Score) Score(Kind kind, int shiftEnd)
        {
            int left = shiftEnd - _t;
            switch (kind)
            {
                case Kind.Gather:
                    // At a fatigue of 1000 the gather score drops from 55 to 30.
                    return _role.Cap > 0 && _load >= _role.Cap ? (null, 0)
                        : (_role.Gather, 55 - _fatigue / 40);
                case Kind.Deliver:
                    if (_role.Deliver is null || _load == 0) return (null, 0);
                    // Delivery takes priority at 95 when the load reaches Cap, scores 75 when less
                    // than 7% of the day is left in the shift, and otherwise scores 0, which skips
                    // it.
                    return (_role.Deliver,
                        _load >= _role.Cap ? 95 : left < Share(70) ? 75 : 0);
                case Kind.Eat:
                    // Eating becomes possible from a hunger of 450; e.g. a hunger of 600 scores
                    // 65.
                    return _hunger >= 450 && _d.Needs.TryGetValue("eat", out var eat)
                        ? (eat, _hunger / 10 + 5) : (null, 0);
                case Kind.Chat:
                {
                    if (_social < 500 || !_d.Needs.TryGetValue("chat", out var chat))
                        return (null, 0);
                    bool company = Company(chat);
                    // Without company, chatting waits until social reaches 900. With company, e.g.
                    // social 700 scores 50 + 22 = 72.
                    return !company && _social < 900 ? (null, 0)
                        : (chat, _social / 14 + (company ? 22 : 0));
                }
                default:
                    // Resting becomes possible from a fatigue of 600; e.g. 720 scores 60.
                    return _fatigue >= 600 && _d.Needs.TryGetValue("rest", out var rest)
                        ? (rest, _fatigue / 12) : (null, 0);
            }
        }

        bool Company(VAct act)
        {
            foreach (var spot in act.At)
                foreach (var (s, e, who) in _held[spot])
                    if (who != _v.Id && s < _t + 40000 && e > _t + 10000) return true;
            return false;
        }

        /// <summary>Cheapest in time to be somewhere that could take `dur` from now and still
        /// get back to the target under `shiftEnd`. Gatherers without a load cap skip the spot
        /// they just left and lean to the one left longest ago.</summary>
        VSpot? PickSpot(VAct act, Kind kind, int dur, int shiftEnd, VPoint target, int targetNode,
            out int walkMs)
        {
            VSpot? best = null;
            int bestCost = int.MaxValue;
            walkMs = 0;
            foreach (var name in act.At)
            {
                // A gatherer without a cap skips the spot just left, unless it is the only spot
                // for the act.
                if (kind == Kind.Gather && _role.Cap == 0 && name == _lastSpot && act.At.Length > 1)
                    continue;
                var spot = _d.Spot(name);
                int w = _p.RouteLength(_pos, _node, spot.P, spot.Node) * 1000 / _d.WalkMmPerS;
                int arrive = _t + w;
                // Estimated time from the spot back to the target, with the same 3 s margin Decide
                // uses.
                int home = _p.RouteLength(spot.P, spot.Node, target, targetNode) * 1000
                    / _d.WalkMmPerS + 3000;
                if (arrive + dur + home > shiftEnd || !Free(name, arrive, arrive + dur)) continue;
                int cost = w + Range(0, 2500); // a day is not the same day
                if (kind == Kind.Gather && _role.Cap == 0)
                    cost -= IntMath.Min(_t - (_visited.TryGetValue(name, out var last) ? last : -1_000_000),
                        300_000) / 5; // prefer the spot not just left, up to five minutes
                if (cost < bestCost) { bestCost = cost; best = spot; walkMs = w; }
            }
            return best;
        }

        /// <summary>No two villagers on one spot.</summary>
        bool Free(string spot, int s, int e)
        {
            foreach (var (hs, he, who) in _held[spot])
                if (who != _v.Id && hs < e + 1500 && he + 1500 > s) return false;
            return true;
        }

        void WalkTo(VPoint to, int toNode, string activity, string hold = "")
        {
            // Already standing at the target adds no segment and uses no time.
            if (to == _pos) return;
            Walk(_p.Route(_pos, _node, to, toNode), activity, hold);
            _pos = to;
            _node = toNode;
        }

        void Walk(VPoint[] path, string activity, string hold = "", string door = "")
        {
            var cum = new int[path.Length];
            for (int i = 1; i < path.Length; i++) cum[i] = cum[i - 1] + VPoint.Dist(path[i - 1], path[i]);
            // At least 1 ms, so even a zero-length walk survives Add. Example: 4200 mm at 1400
            // mm/s takes 3000 ms.
            int ms = IntMath.Max(1, cum[^1] * 1000 / _d.WalkMmPerS);
            Add(new VSeg { Start = _t, End = _t + ms, Kind = VSegKind.Walk,
                Path = path, Cum = cum, Activity = activity, Clip = new[] { "walk" },
                Hold = hold, Door = door });
            _t += ms;
            Pass(ms);
        }

        /// <summary>Time passing fills hunger and the wish for company; work also tires.</summary>
        void Pass(int ms, bool work = false)
        {
            // Each need rises in proportion to its full time; e.g. 6000 ms against 252000 adds 23,
            // and the value is capped at 1000.
            _hunger = IntMath.Min(1000, _hunger + (int)((long)ms * 1000 / _hungerFullMs));
            _social = IntMath.Min(1000, _social + (int)((long)ms * 1000 / _socialFullMs));
            if (work) _fatigue = IntMath.Min(1000, _fatigue + (int)((long)ms * 1000 / _fatigueFullMs));
        }

        /// <summary>A point straight ahead along the last walk, so an idle villager keeps
        /// facing the way they came in; else one metre towards +Z.</summary>
        VPoint Ahead()
        {
            if (_segs.Count > 0 && _segs[^1].Kind == VSegKind.Walk
                && _segs[^1].Path.Length >= 2)
            {
                var before = _segs[^1].Path[^2];
                // Mirrors the walk's second-to-last point through the current position; e.g.
                // coming from (0,0) to (1000,0) gives (2000,0).
                return new VPoint(2 * _pos.X - before.X, 2 * _pos.Z - before.Z);
            }
            return new VPoint(_pos.X, _pos.Z + 1000);
        }

        /// <summary>
        /// Segments with no duration, such as a hidden span ending at a shift that starts at 0, are
        /// dropped here.
        /// </summary>
        void Add(VSeg s) { if (s.End > s.Start) _segs.Add(s); }
    }
}
