using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal sealed partial class SurfacesModule
{
    /// <summary>
    /// Lays this tick's surfaces: every stamp sent, the surface each monster strike names, the
    /// floors' rot once and their standing water, the fire along every burning channel, the tar
    /// of every spilled barrel, and what the live hazards leave under them.
    /// </summary>
    private void Apply(SystemContext ctx)
    {
        long tick = ctx.Tick;
        var dungeon = ctx.Read<IDungeonView>();
        var sent = ctx.Messages<ApplySurfaceMessage>();
        for (int k = 0; k < sent.Count; k++) Stamp(sent[k].Payload, tick, dungeon);

        var attacks = MonsterAttackTable.For(ctx.Defs);
        var strikes = ctx.Messages<MonsterStrikeMessage>();
        for (int k = 0; k < strikes.Count; k++)
        {
            var s = strikes[k].Payload;
            if (attacks.Of(s.Attack) is { Surface.Lays: true } a) Stamp(OfStrike(a.Surface, in s), tick, dungeon);
        }

        foreach (var h in ctx.Read<IHazardView>().Live)
        {
            // Embers set fire to what burns under them; a rot pool leaves its rot.
            var type = Hazards.Of(h.Kind)?.Type;
            if (type == HazardType.Fire)
                Stamp(Surfaces.Circle(SurfaceType.Fire, h.X, h.Y, h.RadiusMm, SurfaceSource.Hazard) with { IgniteOnly = true }, tick, dungeon);
            else if (type == HazardType.Rot)
                Stamp(Surfaces.Circle(SurfaceType.Rot, h.X, h.Y, h.RadiusMm, SurfaceSource.Hazard), tick, dungeon);
        }

        if (!dungeon.Active) return;
        var points = dungeon.Data.Points;
        if (!_t.FloorsLaid)
        {
            // Rot floors are laid once and have no end of their own.
            foreach (var p in points)
                if (p.Kind == DungeonPointKind.RotFloor)
                    Stamp(Surfaces.Circle(SurfaceType.Rot, p.X, p.Y, Surfaces.RotFloorRadiusMm, SurfaceSource.Dungeon), tick, dungeon);
            _t.FloorsLaid = true;
        }
        FloodWater(dungeon, tick);

        var channels = dungeon.Data.Channels;
        for (int c = 0; c < channels.Length; c++)
        {
            if (!dungeon.ChannelBurning(c)) continue;
            var path = channels[c].Path;
            // One lane per leg of the path, renewed while the channel burns.
            for (int k = 0; k + 3 < path.Length; k += 2)
                Stamp(Surfaces.Lane(SurfaceType.Fire, path[k], path[k + 1], path[k + 2], path[k + 3],
                    Surfaces.ChannelHalfWidthMm, SurfaceSource.Dungeon, Surfaces.ChannelStampTicks), tick, dungeon);
        }

        for (int i = 0; i < points.Length; i++)
        {
            // A spilled barrel lays its tar on the tick it spills; a clean one's tick reads 0, the first.
            if (points[i].Kind == DungeonPointKind.TarBarrel && dungeon.PointOn(i) && dungeon.SpilledTick(i) == tick)
                Stamp(Surfaces.TarBarrel(points[i].X, points[i].Y), tick, dungeon);
        }
    }
}
