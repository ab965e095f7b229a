using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal sealed partial class CombatModule : IModule
{
    /// <summary>A health row for a new body, standing at its full max.</summary>
    private static void AddTableHealth(HealthTable t, AddHealthCommand c) => t.Add(c.Entity, c.MaxHp);

    /// <summary>The body's health row goes, with nothing scored.</summary>
    private static void RemoveHealth(HealthTable t, RemoveHealthCommand c) => t.Remove(c.Entity);

    /// <summary>Where a downed player gets up: around the dungeon's last lit rest hearth when
    /// there is one, else around the zone's hearth, each slot on its own point of the ring.</summary>
    private static void RespawnPoint(SystemContext ctx, ZoneData zone, int i, out int x, out int y)
    {
        var dungeon = ctx.Read<IDungeonView>();
        int cx = zone.HearthX, cy = zone.HearthY;
        if (dungeon.Active && dungeon.LastHearth >= 0)
        {
            var hearth = dungeon.Data.Points[dungeon.LastHearth];
            cx = hearth.X;
            cy = hearth.Y;
        }
        zone.PointAround(cx, cy, i, out x, out y);
    }

    /// <summary>Whether any live hazard is a fire.</summary>
    private static bool AnyFireHazard(IHazardView hazards)
    {
        foreach (var h in hazards.Live)
            if (Hazards.Of(h.Kind)?.Type == HazardType.Fire) return true;
        return false;
    }

    /// <summary>Whether a live fire hazard covers the point.</summary>
    private static bool InFireHazard(IHazardView hazards, int x, int y)
    {
        foreach (var h in hazards.Live)
            if (Hazards.Of(h.Kind)?.Type == HazardType.Fire && Hazards.Covers(x, y, h.X, h.Y, h.RadiusMm)) return true;
        return false;
    }

    private static void EncodeEatStart(SimWriter w, EatStartCommand c) => w.WriteEntity(c.Entity);

    private static EatStartCommand DecodeEatStart(ref SimReader r) => new(r.ReadEntity());

    private static void EncodeTestHealth(SimWriter w, TestHealthCommand c) => w.WriteInt32(c.Percent);

    private static TestHealthCommand DecodeTestHealth(ref SimReader r) => new(r.ReadInt32());

    private static void EncodeAdminHeal(SimWriter w, AdminHealCommand c) { }

    private static AdminHealCommand DecodeAdminHeal(ref SimReader r) => new();
}
