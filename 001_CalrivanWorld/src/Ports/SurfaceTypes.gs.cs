using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// Ground surfaces: tar slows, fire burns and fades, water puts fire out, and rot is the monster's own spreading
/// front that a tended tile keeps out.
/// </summary>
public static class Surfaces
{
    /// <summary>World scale: the map is 2048 metres square, the chunks 64 metres.</summary>
    public const int TileMm = 1000, ChunkSide = 64, ChunkTiles = ChunkSide * ChunkSide, MapTiles = 2048;

    /// <summary>The fixed step and the cadence policy re-evaluates at.</summary>
    public const int StepTicks = 5;

    // Durations, in ticks.
    public const int TarTicks = 1500, FireTicks = 100, TarFireTicks = 400, TarOnFireExtendTicks = 200,
    RotFireTicks = 150, WaterTicks = 500;

    // The spreader's clock.
    public const int SpreadToTarTicks = 10, SpreadToRotTicks = 25;

    // Rot's own creep rate; each chunk draws its own, and size caps one world round's decisions.
    public const int RotCreepTicks = 500, RotCreepOneIn = 4;
    /// <summary>
    /// How long after a fire goes out the tile still reads as burnt.
    /// </summary>
    public const int TendedAfterBurnTicks = 6000;
    public const int LightRadiusMm = 3 * 1000;
    public const int MaxRotPerChunk = 1024, MaxChunks = 64;

    /// <summary>
    /// The line a tile is told its own condition is ending at, before the tile reads out — so its light, its glow and
    /// the flicker sent for it all finish on the same mark and nothing keeps them burning past the end they were
    /// drawn for.
    /// </summary>
    public const int EndingTicks = 50;
    public const int MaxSizeMm = 15 * 1000, MaxLaneMm = 32 * 1000;

    /// <summary>
    /// Permille values are thousandths. For example, 600 leaves 60% of movement.
    /// </summary>
    public const int TarMovePermille = 600, TarRollPermille = 800,
    FireBurnPermille = 15, FireBurnTicks = 10,
    WetTicks = 5 * 50, WetBurnPermille = 500,
    RotDamagePermille = 800, RotStaminaPermille = 750, RotLingerTicks = 100,
    RotGrownHealPermille = 5, RotGrownHealTicks = 50,
    RotGrownFirePermille = 1500;

    /// <summary>The barrel: three metres either way of the cell it lands on — no line from it.</summary>
    public const int TarBarrelRadiusMm = 3 * 1000;

    /// <summary>A tended line: a little under half a tile either side.</summary>
    public const int ChannelHalfWidthMm = TileMm / 2 - TileMm / 20;
    /// <summary>
    /// Twenty-five ticks: five policy steps.
    /// </summary>
    public const int ChannelStampTicks = 5 * StepTicks;

    /// <summary>The radii of the floors rot and flood lay.</summary>
    public const int RotFloorRadiusMm = 5 * TileMm / 2, FloodFloorRadiusMm = 4 * TileMm;

    /// <summary>Long enough to cross the tile it is opened on, nothing more.</summary>
    public const int BrandReachMm = TileMm;

    /// <summary>A circle on a tile's own grid.</summary>
    public static ApplySurfaceMessage Circle(SurfaceType type, int x, int y, int radiusMm, SurfaceSource source,
    int durationTicks = 0) => new(SurfaceShape.Circle, x, y, x, y, radiusMm, type, durationTicks, source);

    /// <summary>A strip laid between two points of a tile's own grid, <paramref name="halfWidthMm"/> either side.</summary>
    public static ApplySurfaceMessage Lane(SurfaceType type, int x0, int y0, int x1, int y1, int halfWidthMm,
    SurfaceSource source, int durationTicks = 0) => new(SurfaceShape.Lane, x0, y0, x1, y1, halfWidthMm, type, durationTicks, source);

    /// <summary>The barrel strikes under its own cell and lets the world spread from it — no hard-coded line.</summary>
    public static ApplySurfaceMessage TarBarrel(int x, int y) =>
    Circle(SurfaceType.Tar, x, y, TarBarrelRadiusMm, SurfaceSource.Barrel, 0);

    /// <summary>The tile a world point is on. The map is square, so nothing is read off the grid's own width.</summary>
    public static int TileOf(int mm) => IntMath.Clamp(mm, 0, MapTiles * TileMm - 1) / TileMm;

    /// <summary>The chunk a tile is in.</summary>
    public static int ChunkOf(int tx, int ty) => ty / ChunkSide * (MapTiles / ChunkSide) + tx / ChunkSide;

    /// <summary>The cell of that tile within its own chunk.</summary>
    public static int IndexOf(int tx, int ty) => ty % ChunkSide * ChunkSide + tx % ChunkSide;

    /// <summary>
    /// Folds a new contribution into a tile that may already carry one, by its rules — never by its state order, so
    /// the player's extended fire and the monster's weakened fire are the same question: how much is left?
    /// </summary>
    public static bool Combine(ref SurfaceTile t, SurfaceType incoming, int durationTicks, long tick, bool tended)
    {
        // The snapshot tells the caller whether anything changed. This relies on Equals comparing
        // every field.
        SurfaceTile before = t;
        switch (incoming)
        {
            case SurfaceType.Tar:
            switch (t.Type)
            {
                case SurfaceType.None:
                // Only a bare tile takes the caller's duration; tar over water always gets
                // TarTicks. Rot is not under either kind of tile.
                case SurfaceType.Water: Set(ref t, SurfaceType.Tar, tick, t.Type == SurfaceType.None && durationTicks > 0 ? durationTicks : TarTicks); t.RotUnder = false; break;
                // Refreshes tar to at least TarTicks from now, and never shortens it.
                case SurfaceType.Tar: t.Expiry = IntMath.Max(t.Expiry, tick + TarTicks); break;
                // Each tar hit adds another 200 ticks, with no cap on repeats.
                case SurfaceType.Fire: t.Expiry += TarOnFireExtendTicks; break;                      // catches harder than a bare floor
                // The rot is kept underneath, to return when the tar expires.
                case SurfaceType.Rot: Set(ref t, SurfaceType.Tar, tick, TarTicks); t.RotUnder = true; break;
            }
            break;
            case SurfaceType.Fire:
            switch (t.Type)
            {
                case SurfaceType.None: Set(ref t, SurfaceType.Fire, tick, durationTicks > 0 ? durationTicks : FireTicks); break;
                // Ignite clears RotUnder, so burning tar never gives rot back.
                case SurfaceType.Tar: Ignite(ref t, tick, TarFireTicks); break;
                case SurfaceType.Fire: t.Expiry = IntMath.Max(t.Expiry, tick + FireTicks); break;
                case SurfaceType.Water: break;                                                        // water does not catch
                // Burnt rot is gone for good: it ends as a bare tile, not rot.
                case SurfaceType.Rot: Ignite(ref t, tick, RotFireTicks); break;
            }
            break;
            case SurfaceType.Water:
            switch (t.Type)
            {
                case SurfaceType.None: Set(ref t, SurfaceType.Water, tick, durationTicks > 0 ? durationTicks : WaterTicks); break;
                // Water over tar or rot has no case and leaves the tile as it is.
                case SurfaceType.Fire: Set(ref t, SurfaceType.Water, tick, WaterTicks); t.BurntAt = tick; break; // out, and dated as burnt
                case SurfaceType.Water: t.Expiry = IntMath.Max(t.Expiry, tick + WaterTicks); break;
            }
            break;
            case SurfaceType.Rot:
            // A spreading front takes only a bare or wet tile, and never a tended one.
            if (t.Type is SurfaceType.None or SurfaceType.Water && !tended) Set(ref t, SurfaceType.Rot, tick, 0);
            break;
        }
        return !t.Equals(before);
    }

    /// <summary>A tile's bounded life running out leaves its last condition, seen and read like any other.</summary>
    public static void Expire(ref SurfaceTile t, long tick)
    {
        // Only a fire running out stamps BurntAt.
        if (t.Type is SurfaceType.Fire) t.BurntAt = tick;
        // Tar with rot under it reverts to rot without an end. Every other surface becomes bare.
        if (t.Type is SurfaceType.Tar && t.RotUnder) Set(ref t, SurfaceType.Rot, tick, 0);
        else Set(ref t, SurfaceType.None, tick, 0);
        t.RotUnder = false;
    }

    /// <summary>Sets a tile burning for <paramref name="ticks"/>, clearing any rot under it.</summary>
    public static void Ignite(ref SurfaceTile t, long tick, int ticks)
    {
        Set(ref t, SurfaceType.Fire, tick, ticks);
        t.RotUnder = false;
    }

    private static void Set(ref SurfaceTile t, SurfaceType type, long tick, int ticks)
    {
        t.Type = type;
        t.Since = tick;
        // Zero or fewer ticks gives Expiry zero, meaning the surface has no end.
        t.Expiry = ticks > 0 ? tick + ticks : 0;
    }

    /// <summary>
    /// A held warden's turn in fire reads this: fifteen permille of its health, halved wet, then scaled by the
    /// kind's own permille; never less than one.
    /// </summary>
    public static int BurnDamage(int maxHp, bool wet, int extraPermille = 1000)
    {
        // Example: maxHp 1000 gives 15; wet gives 7; an extraPermille of 1000 leaves 7. The result
        // is clamped to at least 1.
        long d = (long)maxHp * FireBurnPermille / 1000;
        if (wet) d = d * WetBurnPermille / 1000;
        d = d * extraPermille / 1000;
        return (int)IntMath.Clamp(d, 1, int.MaxValue);
    }

    /// <summary>A blow of a weakened front: four out of five.</summary>
    public static int Weakened(int damage) => damage <= 0 ? damage : IntMath.Max(1, (int)((long)damage * RotDamagePermille / 1000));

    /// <summary>Rot regenerates on three marks in four.</summary>
    public static bool RegensWeakened(long tick) => tick % RotCreepOneIn != 0;
}
