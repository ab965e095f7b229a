using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>The floor. Combinations, expiry, fire spread, Rot creep, and body contact.</summary>
internal sealed partial class SurfacesModule : IModule
{
    public const string Id = "surfaces";

    public ModuleManifest Manifest { get; } = new(Id, 1,
        new[] { "bodies", "dungeon", "hazards", "tuning" });

    private readonly SurfaceTable _t = new();

    // Fire spreading schedules ignitions; applied after the loop so the iteration stays
    // deterministic and a tile ignited this tick does not itself spread this tick.
    private readonly List<int> _pending = new();
    private readonly List<int> _pendingTicks = new();

    public void Build(IModuleBuilder b)
    {
        b.Table<SurfaceTable>(_t);
        b.View<ISurfaceView, SurfaceTable>(_t);

        b.Command<TestSurfaceCommand>("hg.test-surface",
            ValidateTest, ExecuteTest,
            (w, c) =>
            {
                // Field order must match the reader below: type byte, then radius.
                w.WriteByte((byte)c.Type);
                w.WriteInt32(c.RadiusMm);
            },
            (ref SimReader r) => new TestSurfaceCommand((SurfaceType)r.ReadByte(), r.ReadInt32()));

        b.System("apply", Phase.Hazards, Apply)
            .Reads<IDungeonView>().Reads<IHazardView>().Writes<SurfaceTable>()
            .After("hazards/expire").After("dungeon/floor");

        // All three surface systems share a phase, so they are ordered by their After links.
        b.System("step", Phase.Hazards, Step)
            .Reads<IDungeonView>().Writes<SurfaceTable>()
            .After("surfaces/apply").After("dungeon/floor");

        b.System("marks", Phase.Hazards, Marks)
            .Reads<IBodyView>().Writes<SurfaceTable>().After("surfaces/step").After("bodies/aftermath");

        b.SaveSection(2,
            w => _t.Write(w),
            (ref SimReader r, int v) => _t.Read(ref r, v),
            Array.Empty<SaveMigration>());
    }

    /// <summary>
    /// Water in every flooded room whose water has not drained, laid as a circle at each
    /// flood point.
    /// </summary>
    private void FloodWater(IDungeonView dungeon, long tick)
    {
        foreach (var p in dungeon.Data.Points)
        {
            if (p.Kind != DungeonPointKind.FloodFloor || Drained(dungeon, p.Room)) continue;
            var m = Surfaces.Circle(SurfaceType.Water, p.X, p.Y, 4000, SurfaceSource.Dungeon, 0);
            Stamp(in m, tick, dungeon);
        }
    }

    /// <summary>True when any open Vents door opens onto the room: its water drained away.</summary>
    private static bool Drained(IDungeonView dungeon, int room)
    {
        var doors = dungeon.Data.Doors;
        for (int i = 0; i < doors.Length; i++)
        {
            var d = doors[i];
            if (d.Rule == DoorRule.Vents && (d.A == room || d.B == room) && dungeon.DoorOpen(i))
                return true;
        }
        return false;
    }

    /// <summary>The surface a Monster Strike lays: a lane along the strike or a circle at its end.</summary>
    internal static ApplySurfaceMessage OfStrike(SurfaceSpec spec, in MonsterStrikeMessage s)
        => spec.Shape == SurfaceShape.Lane
            ? Surfaces.Lane(spec.Type, s.X0, s.Y0, s.X1, s.Y1, spec.SizeMm, SurfaceSource.Attack, spec.DurationTicks)
            : Surfaces.Circle(spec.Type, s.X1, s.Y1, spec.SizeMm, SurfaceSource.Attack, spec.DurationTicks);

    // ------------------------------------------------------------------ stamping

    private void Stamp(in ApplySurfaceMessage m, long tick, IDungeonView dungeon)
    {
        if (m.Type is not (SurfaceType.Tar or SurfaceType.Fire or SurfaceType.Water
            or SurfaceType.Rot)) return;

        // Positions are in millimetres over 2048 tiles of 1000 mm each, so 2047999 is the last
        // millimetre of tile 2047.
        int sx = IntMath.Clamp(m.X, 0, 2047999);
        int sy = IntMath.Clamp(m.Y, 0, 2047999);
        // The far end of a lane is clamped to 32 tiles from its start.
        int ex = m.Shape == SurfaceShape.Lane
            ? IntMath.Clamp(m.X1, IntMath.Max(0, sx - 32000), IntMath.Min(2047999, sx + 32000))
            : sx;
        int ey = m.Shape == SurfaceShape.Lane
            ? IntMath.Clamp(m.Y1, IntMath.Max(0, sy - 32000), IntMath.Min(2047999, sy + 32000))
            : sy;
        // Radius is capped at 15 tiles and duration at 30000 ticks, whatever the message asks for.
        int r = IntMath.Clamp(m.SizeMm, 0, 15000);
        int dur = IntMath.Clamp(m.DurationTicks, 0, 30000);

        // Tile bounding box of the capsule; a circle at x=4500 with r=4000 spans x from 500 to
        // 8500, so tiles 0 to 8.
        int tx0 = Surfaces.TileOf(IntMath.Min(sx, ex) - r), tx1 = Surfaces.TileOf(IntMath.Max(sx, ex) + r);
        int ty0 = Surfaces.TileOf(IntMath.Min(sy, ey) - r), ty1 = Surfaces.TileOf(IntMath.Max(sy, ey) + r);
        int stx = Surfaces.TileOf(sx), sty = Surfaces.TileOf(sy);

        for (int ty = ty0; ty <= ty1; ty++)
        for (int tx = tx0; tx <= tx1; tx++)
        {
            // Tests use the tile centre; tile 3 has its centre at 3500 mm.
            int ctx = tx * 1000 + 500, cty = ty * 1000 + 500;
            // The start tile is laid whatever the radius.
            if ((tx != stx || ty != sty) && !Lunge.InCapsule(ctx, cty, sx, sy, ex, ey, r)) continue;
            Lay(tx, ty, m.Type, dur, tick, m.IgniteOnly, dungeon);
        }
    }

    private void Lay(int tx, int ty, SurfaceType type, int dur, long tick, bool igniteOnly, IDungeonView dungeon)
    {
        var chunk = _t.Find(Surfaces.ChunkOf(tx, ty));
        var current = chunk != null ? chunk.Tiles[Surfaces.IndexOf(tx, ty)] : default;

        // Ignite lands on settled Tar or Rot only.
        if (igniteOnly && current.Type is not (SurfaceType.Tar or SurfaceType.Rot))
            return;

        bool tended = type == SurfaceType.Rot && Tended(in current, tx, ty, tick, dungeon);
        // A chunk is only created once Combine accepts the change, so a rejected stamp allocates
        // nothing.
        if (!Surfaces.Combine(ref current, type, dur, tick, tended)) return;

        chunk ??= _t.Ensure(Surfaces.ChunkOf(tx, ty));
        // Ensure can yield null, and then the tile is dropped.
        if (chunk != null) _t.Set(chunk, Surfaces.IndexOf(tx, ty), in current);
    }

    /// <summary>A tile is tended when burnt, or within three metres of a lit Lantern or Rest Hearth.</summary>
    private static bool Tended(in SurfaceTile t, int tx, int ty, long tick, IDungeonView dungeon)
    {
        if (t.Burnt(tick)) return true;
        if (!dungeon.Active) return false;
        var pts = dungeon.Data.Points;
        // Long arithmetic because squared distances across the map, up to about 4e12, overflow
        // int.
        long cx = tx * 1000L + 500, cy = ty * 1000L + 500;
        for (int i = 0; i < pts.Length; i++)
        {
            var p = pts[i];
            if (p.Kind is not (DungeonPointKind.Lantern or DungeonPointKind.RestHearth) || !dungeon.PointOn(i))
                continue;
            long dx = cx - p.X, dy = cy - p.Y;
            // Squared distances are compared to avoid a square root; 3 m squared is 9,000,000 mm².
            if (dx * dx + dy * dy <= 3000L * 3000) return true;
        }
        return false;
    }

    // ------------------------------------------------------------------ the step

    private void Step(SystemContext ctx)
    {
        long tick = ctx.Tick;
        // The step runs on every fifth tick and does nothing while no chunk exists.
        if (tick % 5 != 0 || _t.Chunks.Count == 0) return;

        var dungeon = ctx.Read<IDungeonView>();

        Spread(tick);
        // 500 is a multiple of 5, so every creep tick is also a step tick.
        if (tick % 500 == 0) Creep(ctx.Rng, tick, dungeon);

        // Clear every tile whose expiry has come; a zero expiry never lapses.
        foreach (var c in _t.Chunks)
        {
            if (c.Live == 0) continue;
            // A chunk holds 64 by 64 tiles.
            for (int i = 0; i < 4096; i++)
            {
                var t = c.Tiles[i];
                if (t.Type == SurfaceType.None || t.Expiry == 0 || t.Expiry > tick) continue;
                Surfaces.Expire(ref t, tick);
                _t.Set(c, i, in t);
            }
        }

        _t.FreeEmpty(tick);
    }

    /// <summary>Fire meets Tar and Rot on the four neighbours, on the ascending tile walk.</summary>
    private void Spread(long tick)
    {
        _pending.Clear();
        _pendingTicks.Clear();
        foreach (var c in _t.Chunks)
        {
            if (c.Live == 0) continue;
            // Chunks form a 32 by 32 grid of 64-tile blocks, matching 2048 tiles; cell 33 starts
            // at tile (64, 64).
            int ox = (c.Cell % 32) * 64;
            int oy = (c.Cell / 32) * 64;
            for (int i = 0; i < 4096; i++)
            {
                ref var t = ref c.Tiles[i];
                if (t.Type != SurfaceType.Fire) continue;
                long age = tick - t.Since;
                // Fire needs 10 ticks of age before it spreads to Tar and 25 before it spreads to
                // Rot.
                if (age < 10) continue;

                int tx = ox + i % 64, ty = oy + i / 64;
                for (int d = 0; d < 4; d++)
                {
                    int nx = tx + Dx(d), ny = ty + Dy(d);
                    // The uint cast also rejects negative neighbours at the map's low edge.
                    if ((uint)nx >= 2048 || (uint)ny >= 2048) continue;
                    var n = TileAt(nx, ny);
                    // The value queued here is what Ignite receives: 400 for Tar, 150 for Rot.
                    if (n == SurfaceType.Tar) Add(nx, ny, 400);
                    else if (n == SurfaceType.Rot && age >= 25) Add(nx, ny, 150);
                }
            }
        }
        for (int i = 0; i < _pending.Count; i++)
        {
            // Keys are ty * 2048 + tx; tile (5, 3) is key 6149.
            int tx = _pending[i] % 2048, ty = _pending[i] / 2048;
            var c = _t.Find(Surfaces.ChunkOf(tx, ty));
            int at = Surfaces.IndexOf(tx, ty);
            // The chunk exists because the tile was Tar or Rot when queued, and chunks are only
            // freed after the loop.
            var t = c.Tiles[at];
            // Re-check at apply time: an earlier apply in this batch may have changed it.
            if (t.Type is not (SurfaceType.Tar or SurfaceType.Rot)) continue;
            Surfaces.Ignite(ref t, tick, _pendingTicks[i]);
            _t.Set(c, at, in t);
        }
    }

    private void Add(int tx, int ty, int ticks)
    {
        _pending.Add(ty * 2048 + tx);
        _pendingTicks.Add(ticks);
    }

    /// <summary>
    /// Rot creeps. Every 500 ticks each Rot tile, with a one-in-four chance from the
    /// tile-keyed stream, takes one of its untended bare or wet neighbours in the same room.
    /// </summary>
    private void Creep(ModuleRng rng, long tick, IDungeonView dungeon)
    {
        _pending.Clear();
        // A tile has at most four candidates, one per neighbour.
        Span<int> cand = stackalloc int[4];
        foreach (var c in _t.Chunks)
        {
            if (c.Rot == 0) continue;
            int ox = (c.Cell % 32) * 64;
            int oy = (c.Cell / 32) * 64;
            for (int i = 0; i < 4096; i++)
            {
                if (c.Tiles[i].Type != SurfaceType.Rot) continue;
                int tx = ox + i % 64, ty = oy + i / 64;
                // Without an active dungeon the room is -1 and the same-room test is skipped.
                int room = dungeon.Active ? dungeon.RoomOf(tx * 1000 + 500, ty * 1000 + 500) : -1;

                int n = 0;
                for (int d = 0; d < 4; d++)
                {
                    int nx = tx + Dx(d), ny = ty + Dy(d);
                    if ((uint)nx >= 2048 || (uint)ny >= 2048) continue;
                    var ch = _t.Find(Surfaces.ChunkOf(nx, ny));
                    var t = ch != null ? ch.Tiles[Surfaces.IndexOf(nx, ny)] : default;
                    if (t.Type is not (SurfaceType.None or SurfaceType.Water)) continue;
                    if (Tended(in t, nx, ny, tick, dungeon)) continue;
                    // Rot spreads only within a room, not through a door.
                    if (dungeon.Active && (room < 0 || dungeon.RoomOf(nx * 1000 + 500, ny * 1000 + 500) != room))
                        continue;
                    cand[n++] = ny * 2048 + nx;
                }
                if (n == 0) continue;

                // key * 2 and key * 2 + 1 give each tile two separate draws, so its result depends
                // only on the tile and the stream, not on the scan order.
                uint key = (uint)(ty * 2048 + tx);
                // One chance in four per tile per creep.
                if (rng.Below(EntityId.None, key * 2, 4) != 0) continue;
                _pending.Add(cand[(int)rng.Below(EntityId.None, key * 2 + 1, (uint)n)]);
            }
        }

        // Applied in scan order; a chunk at its Rot limit is skipped.
        foreach (int key in _pending)
        {
            int tx = key % 2048, ty = key / 2048;
            var c = _t.Ensure(Surfaces.ChunkOf(tx, ty));
            // A chunk holds at most 1024 Rot tiles, a quarter of its 4096.
            if (c == null || c.Rot >= 1024) continue;
            int idx = Surfaces.IndexOf(tx, ty);
            var t = c.Tiles[idx];
            // Two Rot tiles may pick the same neighbour; the second finds it already Rot and is
            // skipped.
            if (t.Type is not (SurfaceType.None or SurfaceType.Water)) continue;
            // Rot creeps over Water and bare ground only; the tile keeps its other fields.
            t.Type = SurfaceType.Rot;
            t.Since = tick;
            t.Expiry = 0;
            _t.Set(c, idx, in t);
        }
    }

    private SurfaceType TileAt(int tx, int ty)
    {
        var c = _t.Find(Surfaces.ChunkOf(tx, ty));
        return c == null ? SurfaceType.None : c.Tiles[Surfaces.IndexOf(tx, ty)].Type;
    }

    private static int Dx(int d) => d == 0 ? 1 : d == 1 ? -1 : 0;
    private static int Dy(int d) => d == 2 ? 1 : d == 3 ? -1 : 0;

    // ------------------------------------------------------------------ the marks

    private void Marks(SystemContext ctx)
    {
        if (_t.Chunks.Count == 0) return;

        var bodies = ctx.Read<IBodyView>();
        long tick = ctx.Tick;
        int slots = bodies.SlotCount;
        // Mark arrays must cover every body slot before indexing.
        _t.GrowMarks(slots);
        var gen = bodies.Generation;
        var x = bodies.X;
        var y = bodies.Y;

        // The gen.Length bound guards against a slot count larger than the generation array.
        for (int i = 0; i < slots && i < gen.Length; i++)
        {
            // Generation 0 marks an empty slot.
            if (gen[i] == 0) continue;
            var type = _t.TypeAt(x[i], y[i]);
            if (type is not (SurfaceType.Water or SurfaceType.Rot)) continue;

            // A reused slot starts with unmarked clothes.
            if (_t.MarkGen[i] != gen[i])
            {
                _t.MarkGen[i] = gen[i];
                _t.WetUntil[i] = 0;
                _t.RotUntil[i] = 0;
            }

            // Marks are renewed each tick a body stands on the surface. Wet lasts 250 ticks after
            // the last contact and Rot lasts 100.
            if (type == SurfaceType.Water) _t.WetUntil[i] = tick + 250;
            else _t.RotUntil[i] = tick + 100;
        }
    }

    // ------------------------------------------------------------------ commands

    private static CommandResult ValidateTest(CommandReadContext ctx, TestSurfaceCommand c)
    {
        if (!ctx.View<ITuningView>().Tuning.TestHooks) return CommandResult.Reject("monsters.test-hooks-off");
        if (c.Type is not (SurfaceType.Tar or SurfaceType.Fire or SurfaceType.Water or SurfaceType.Rot)
            || c.RadiusMm is < 0 or > 15000)
            return CommandResult.Reject("monsters.test-hooks-off");
        return ctx.View<IBodyView>().TryGetPlayer(c.Player, out _) ? CommandResult.Accept : CommandResult.Reject("body.not-joined");
    }

    private void ExecuteTest(CommandContext ctx, TestSurfaceCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        bodies.TryGetPlayer(c.Player, out var body);
        // Validation has already found the player, so the lookup result is used unchecked.
        int i = (int)body.Index;
        // A zero duration is passed for the test patch.
        var m = Surfaces.Circle(c.Type, bodies.X[i], bodies.Y[i], c.RadiusMm, SurfaceSource.Test, 0);
        Stamp(in m, ctx.Tick, ctx.View<IDungeonView>());
    }
}
