using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// The route table - who has a planned route and how far along it is. Everything
/// about the terrain and the search lives in WalkGrid and PathSearch.
/// </summary>
internal sealed class MonsterPaths
{
    public const int ExpansionsPerTick = 1000;
    public const int ChaseCheckTicks = 4;
    /// <summary>
    /// This works out to 16 ticks between rechecks when not chasing.
    /// </summary>
    public const int CheckTicks = ChaseCheckTicks * 4;
    public const int WaypointReachMm = 600;
    public const int ReplanMm = 2000;

    public readonly EntityTable<PathRow> Rows = new EntityTable<PathRow>("monsters");

    private int[] _aimDx = Array.Empty<int>();
    private int[] _aimDy = Array.Empty<int>();
    private bool[] _aimed = Array.Empty<bool>();

    private readonly PathSearch _search = new PathSearch();
    private WalkGrid _grid;
    private ZoneData _gridZone;
    private int _expansionsLeft;

    public int Searches { get; private set; }

    public void BeginThink(ZoneData zone, IEntityView entities)
    {
        // The grid is rebuilt only when the zone object itself changes, not for an equal one.
        if (_grid == null || !ReferenceEquals(_gridZone, zone))
        {
            _grid = new WalkGrid(zone.Collision, zone.Safe);
            _gridZone = zone;
        }

        // This resets the search budget for every tick.
        _expansionsLeft = ExpansionsPerTick;
        Rows.PruneDead(entities);
    }

    public void ClearAim(int i)
    {
        if (i >= _aimed.Length)
        {
            int n = EntityColumns.GrownCapacity(_aimed.Length, i);
            EntityColumns.Grow(ref _aimDx, n);
            EntityColumns.Grow(ref _aimDy, n);
            EntityColumns.Grow(ref _aimed, n);
        }

        _aimed[i] = false;
    }

    /// <summary>
    /// ClearAim must already have run for this index, since only ClearAim grows the columns.
    /// </summary>
    public void Aim(int i, long dx, long dy)
    {
        _aimDx[i] = (int)dx;
        _aimDy[i] = (int)dy;
        _aimed[i] = true;
    }

    public bool InSight(int x0, int y0, int x1, int y1)
    {
        WalkGrid g = _grid;
        // With no grid yet, everything counts as in sight.
        return g == null || g.Clear(x0, y0, x1, y1);
    }

    /// <summary>Out of waypoints, and the closest one is still not the goal - no route.</summary>
    public bool Stranded(EntityId e)
    {
        if (!Rows.Has(e))
            return false;
        ref PathRow q = ref Rows.Get(e);
        // Only Closest rows are kept once spent, which is what makes this test meaningful.
        return q.End == PathEnd.Closest && q.Next >= q.Count;
    }

    public void Drop(EntityId e) => Rows.Remove(e);

    /// <summary>
    /// Steer the move the dispatcher claimed this tick at the path instead, when that
    /// is what the line of sight says to do. No pathfinding at all until something has
    /// decided on a destination and found a wall in it.
    /// </summary>
    public void Follow(EntityId e, int x, int y, MonsterState state, long tick, ref short wx, ref short wy)
    {
        int i = (int)e.Index;
        WalkGrid grid = _grid;
        if (grid == null || state != MonsterState.Idle && state != MonsterState.Chase && state != MonsterState.Return)
            return;
        if (i >= _aimed.Length || !_aimed[i] || (wx | wy) == 0)
            return;

        bool chasing = state == MonsterState.Chase;
        int goalX = x + _aimDx[i];
        int goalY = y + _aimDy[i];

        // Each monster rechecks on a different tick.
        bool due = (tick + i) % (chasing ? ChaseCheckTicks : CheckTicks) == 0;
        if (!Rows.Has(e))
        {
            // A monster without a route searches only on its due tick and only when the straight
            // line is blocked.
            if (!due || grid.Clear(x, y, goalX, goalY))
                return;
            Plan(grid, e, x, y, goalX, goalY);
        }
        else if (due)
            Recheck(grid, e, x, y, goalX, goalY);

        if (!Rows.Has(e))
            return;

        ref PathRow p = ref Rows.Get(e);
        // This skips every waypoint already within reach, not just one.
        while (p.Next < p.Count && IntGeometry.DistSq(
                   x, y, p.Points[2 * p.Next], p.Points[2 * p.Next + 1]) <= (long)WaypointReachMm * WaypointReachMm)
            p.Next++;

        if (p.Next >= p.Count)
        {
            // Spent rows that reached the goal are dropped, and Closest rows stay so Stranded can
            // report them.
            if (p.End != PathEnd.Closest)
                Rows.Remove(e);
            return;
        }

        // Keep the dispatcher's magnitude so the path changes only the direction.
        int speed = (int)IntGeometry.ISqrt((long)wx * wx + (long)wy * wy);
        IntGeometry.ScaleTo(
            p.Points[2 * p.Next] - x, p.Points[2 * p.Next + 1] - y, speed, out int ux, out int uy);
        wx = (short)ux;
        wy = (short)uy;
    }

    /// <summary>Nothing planned while the goal is clear; a crossing or a goal that moved drops it.</summary>
    private void Recheck(WalkGrid grid, EntityId e, int x, int y, int ax, int ay)
    {
        if (grid.Clear(x, y, ax, ay))
        {
            // With the goal in sight the route is dropped and the dispatcher's move is used as is.
            Rows.Remove(e);
            return;
        }

        ref PathRow p = ref Rows.Get(e);
        bool spent = p.Next >= p.Count;
        bool goalMoved = IntGeometry.DistSq(p.GoalX, p.GoalY, ax, ay) > (long)ReplanMm * ReplanMm;
        bool crossed = !spent && !grid.Clear(x, y, p.Points[2 * p.Next], p.Points[2 * p.Next + 1]);
        // A More route ends short of the goal, so reaching its last waypoint asks for the next
        // stretch.
        bool atRest = p.End == PathEnd.More && p.Next + 1 >= p.Count;
        if (goalMoved || crossed || atRest)
        {
            // A failed replan keeps the old route unless its next waypoint is blocked.
            if (!Plan(grid, e, x, y, ax, ay) && crossed)
                Rows.Remove(e);
        }
        else if (p.Next + 1 < p.Count && grid.Clear(x, y, p.Points[2 * p.Next + 2], p.Points[2 * p.Next + 3]))
            p.Next++; // past a waypoint, back in view of the next: start a leg late
    }

    private bool Plan(WalkGrid grid, EntityId e, int x, int y, int ax, int ay)
    {
        // A search runs only while nothing has been expanded this tick, so at most one search that
        // expands anything runs per tick.
        if (_expansionsLeft < ExpansionsPerTick)
            return false; // look again next tick; the rows keep what they had

        Searches++;
        PathRow row = new PathRow { GoalX = ax, GoalY = ay };
        int n = _search.Find(grid, x, y, ax, ay, row.Points, out row.End);
        _expansionsLeft -= _search.LastExpanded;
        if (n == 0)
        {
            // An empty result also removes any older route.
            Rows.Remove(e);
            return false;
        }

        row.Count = (byte)n;
        Rows.Set(e, ref row);
        return true;
    }

    public void Write(SimWriter w) => Rows.Write(w, static (SimWriter w, in PathRow row) =>
    {
        w.WriteInt32(row.GoalX);
        w.WriteInt32(row.GoalY);
        w.WriteByte(row.Count);
        w.WriteByte(row.Next);
        w.WriteByte((byte)row.End);
        for (int i = 0; i < row.Count * 2; i++)
            w.WriteInt32(row.Points[i]);
    });

    public void Read(ref SimReader r, int version) => Rows.Read(ref r, version, 30, 30, static (ref SimReader r, int _) =>
    {
        PathRow row = new PathRow
        {
            GoalX = r.ReadInt32(),
            GoalY = r.ReadInt32(),
            Count = r.ReadByte(),
            Next = r.ReadByte(),
            End = (PathEnd)r.ReadByte(),
        };
        if (row.Count is 0 or > 8 || row.Next > row.Count || row.End > PathEnd.Closest
            || row.Next == row.Count && row.End != PathEnd.Closest)
            throw new SimFormatException("monster path: a row out of range");
        for (int i = 0; i < row.Count * 2; i++)
            row.Points[i] = r.ReadInt32();
        return row;
    });
}
