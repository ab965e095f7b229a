using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal sealed partial class DungeonModule
{
    /// <summary>
    /// The floor's tick: the arena's edits land, won slots are marked and paid for, a new wipe
    /// stands the barrels back up, the roots grow or burn back, the fire takes its route and
    /// lights what it reaches, every door takes its rule, and the portals keep their passes.
    /// </summary>
    private void Floor(SystemContext ctx)
    {
        var t = ctx.Write<DungeonTable>();
        if (!t.Active) return;
        long tick = ctx.Tick;
        bool changed = false;

        foreach (var m in ctx.Messages<ArenaObjectMessage>())
        {
            int p = m.Payload.Point;
            if ((uint)p >= (uint)t.On.Length) continue;
            switch (m.Payload.Op)
            {
                case ArenaOp.Douse: changed |= t.On[p]; t.On[p] = false; break;
                case ArenaOp.Break: changed |= !t.Rotted[p] || t.On[p]; t.Rotted[p] = true; t.On[p] = false; break;
                case ArenaOp.Mend: changed |= t.Rotted[p]; t.Rotted[p] = false; break;
            }
        }

        foreach (var m in ctx.Messages<EncounterClearedMessage>())
        {
            int s = t.Layout.SlotIndex(m.Payload.Slot);
            if (s < 0 || t.Slots[s] == EncounterSlotState.Cleared) continue;
            var slot = t.Layout.Slots[s];
            byte floor = t.Layout.Rooms[slot.Room].Floor;
            bool packed = t.PacksClear(floor);
            t.Slots[s] = EncounterSlotState.Cleared;
            changed = true;
            if (slot.Kind is EncounterSlotKind.MiniBoss or EncounterSlotKind.Boss)
                PayAll(ctx, new XpEarnedMessage(XpSource.BossClear, m.Payload.Level, 1000));
            // The floor pays once, on the clear that finishes its packs.
            else if (!packed && t.PacksClear(floor))
                PayAll(ctx, new XpEarnedMessage(XpSource.FloorClear, m.Payload.Level, 1000));
        }

        var health = ctx.Read<IHealthView>();
        // A new wipe stands every spilled barrel back up.
        if (health.LastWipeTick > t.WipeSeen)
        {
            t.WipeSeen = health.LastWipeTick;
            for (int p = 0; p < t.Spilled.Length; p++)
            {
                if (t.Layout.Points[p].Kind != DungeonPointKind.TarBarrel || t.Spilled[p] == 0) continue;
                t.Spilled[p] = 0;
                t.On[p] = false;
                changed = true;
            }
        }

        var doors = t.Layout.Doors;
        for (int d = 0; d < doors.Length; d++)
        {
            if (doors[d].Rule != DoorRule.Roots) continue;
            // Lit lanterns burn the roots back; left dark, they grow again.
            t.Roots[d] = t.SwitchesOn(d)
                ? IntMath.Max(0, t.Roots[d] - DungeonRules.RootShrinkPerTick)
                : IntMath.Min(DungeonRules.RootFull, t.Roots[d] + DungeonRules.RootGrowPerTick);
        }

        t.RouteFire();
        var channels = t.Layout.Channels;
        for (int c = 0; c < channels.Length; c++)
        {
            int lantern = channels[c].Lights;
            if (!t.Burning[c] || lantern < 0 || t.On[lantern] || t.Rotted[lantern]) continue;
            t.On[lantern] = true;
            changed = true;
        }

        var bodies = ctx.Read<IBodyView>();
        var bag = ctx.Read<IInventoryView>();
        for (int d = 0; d < doors.Length; d++)
        {
            bool open = doors[d].Rule switch
            {
                // These keys open where a standing player brings them, and stay open.
                DoorRule.Item or DoorRule.Carried or DoorRule.OneWay => t.Open[d] || Opener(t, bodies, health, bag, d, tick),
                _ => t.Rule(d),
            };
            if (open == t.Open[d]) continue;
            t.Open[d] = open;
            changed = true;
        }

        if (changed) t.ChangedTick = tick;
        Portals(ctx, t);
    }

    /// <summary>Whether a standing player within reach of the door opens it by its key: holding
    /// its item, carrying a brand, or on the side a one-way door opens from.</summary>
    private static bool Opener(DungeonTable t, IBodyView bodies, IHealthView health, IInventoryView bag, int d, long tick)
    {
        var door = t.Layout.Doors[d];
        long reach = DungeonRules.ReachMm;
        foreach (var p in bodies.PlayerIndices)
        {
            if (health.IsDown(p, tick)) continue;
            long dx = bodies.X[p] - door.X, dy = bodies.Y[p] - door.Y;
            if (dx * dx + dy * dy > reach * reach) continue;
            var e = bodies.EntityAt(p);
            bool opens = door.Rule switch
            {
                DoorRule.Item => Holds(bag, e, door.Key),
                DoorRule.Carried => t.CarriesBrand(e),
                _ => t.Layout.RoomOf(bodies.X[p], bodies.Y[p]) == door.Links[0],
            };
            if (opens) return true;
        }
        return false;
    }

    /// <summary>A slot's state from the encounter director: a slot this dungeon has, and a state
    /// there is.</summary>
    private CommandResult ValidateSlot(CommandReadContext ctx, SetEncounterSlotCommand c)
    {
        if (!_t.Active) return CommandResult.Reject("dungeon.none");
        if (_t.Layout.SlotIndex(c.Slot) < 0) return CommandResult.Reject("dungeon.no-such-object");
        return (byte)c.State <= (byte)EncounterSlotState.Win
            ? CommandResult.Accept
            : CommandResult.Reject("dungeon.bad-slot-step");
    }

    private void ExecuteTestBraziers(CommandContext ctx, TestBraziersCommand c)
    {
        var zone = ctx.View<IZoneView>().Zone;
        int b = BossRoom();
        switch (c.Op)
        {
            case TestBraziersOp.Back:
                PlacePlayers(ctx, zone, zone.SpawnX, zone.SpawnY);
                break;
            case TestBraziersOp.Light:
            {
                // Every brazier of the boss room is lit, and the players wait in the room beside it.
                for (int k = 0; BrazierPoint(b, k) is var p && p >= 0; k++) _t.On[p] = true;
                var beside = _t.Layout.Rooms[RoomBeside(b)];
                PlacePlayers(ctx, zone, beside.CentreX, beside.CentreY);
                break;
            }
            case TestBraziersOp.Douse:
                _t.On[BrazierPoint(b, c.Brazier)] = false;
                break;
        }
    }

    /// <summary>The first boss room of the layout, or -1.</summary>
    private int BossRoom()
    {
        for (int r = 0; r < _t.Layout.Rooms.Length; r++)
            if (_t.Layout.BossRoom(r)) return r;
        return -1;
    }

    /// <summary>The room the first door of <paramref name="room"/> leads to, or -1.</summary>
    private int RoomBeside(int room)
    {
        foreach (var d in _t.Layout.Doors)
        {
            if (d.A == room) return d.B;
            if (d.B == room) return d.A;
        }
        return -1;
    }

    /// <summary>The point of the room's <paramref name="n"/>th brazier, in point order, or -1.</summary>
    private int BrazierPoint(int room, int n) => NthPoint(DungeonPointKind.Brazier, room, n);

    /// <summary>The point of the layout's <paramref name="n"/>th tar barrel, in point order, or -1.</summary>
    private int BarrelPoint(int n) => NthPoint(DungeonPointKind.TarBarrel, -1, n);

    /// <summary>The <paramref name="n"/>th point of a kind, in one room or (room -1) anywhere.</summary>
    private int NthPoint(DungeonPointKind kind, int room, int n)
    {
        var points = _t.Layout.Points;
        for (int p = 0; p < points.Length && n >= 0; p++)
        {
            if (points[p].Kind != kind || (room >= 0 && points[p].Room != room)) continue;
            if (n-- == 0) return p;
        }
        return -1;
    }
}
