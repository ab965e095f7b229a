using System;
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Modules;

/// <summary>
/// The zone: one authored board and the doors on it. The doors live here and nowhere else, so
/// entering has one owner.
/// </summary>
internal sealed partial class ZoneModule(ZoneData zone) : IModule
{
    public const string Id = "zone";

    public ModuleManifest Manifest { get; } = new(
        Id,
        1,
        new[] { BodiesModule.Id, CellsModule.Id, CombatModule.Id, TuningModule.Id });

    /// <summary>
    /// The table wraps the zone data passed to the constructor. A save load can replace it.
    /// </summary>
    private readonly ZoneTable _t = new(zone);

    public void Build(IModuleBuilder b)
    {
        b.Table(_t);
        b.View<IZoneView, ZoneTable>(_t);

        BuildDoors(b);

        b.System("publish", Phase.Publish, s =>
        {
            ZoneTable t = s.Write<ZoneTable>();
            for (int i = 0; i < t.Journal.Count; i++)
            {
                s.Publish(t.Journal[i]);
            }
            t.Journal.Clear();
        }).Writes<ZoneTable>();

        // Section 11. Loading replaces the whole zone and clears the journal, so events journaled
        // before the load are never published.
        b.SaveSection(11, w => _t.Value.Write(w), (ref SimReader r, int v) =>
        {
            _t.Value = ZoneData.Read(ref r, v);
            _t.Journal.Clear();
        });
    }

    private void BuildDoors(IModuleBuilder b)
    {
        b.Command<UseDoorCommand>("hg.use-door", ValidateUseDoor, ExecuteUseDoor,
            static (w, c) => w.WriteUInt32(c.Door),
            static (ref SimReader r) => new UseDoorCommand(r.ReadUInt32()));
        b.Command<TestDoorCommand>("hg.test-door", ValidateTestDoor, ExecuteTestDoor,
            static (w, c) => w.WriteInt32(c.Index),
            static (ref SimReader r) => new TestDoorCommand(r.ReadInt32()));
    }

    private void ExecuteUseDoor(CommandContext ctx, UseDoorCommand c)
    {
        IBodyView bodies = ctx.View<IBodyView>();
        bodies.TryGetPlayer(c.Player, out EntityId who);
        ZoneDoor door = _t.Value.Doors[_t.Value.DoorIndex(c.Door)];
        TeleportBodyCommand tp = Teleport(bodies, who, in door);
        ctx.Issue(tp);
        // Side reads the body's current position, the same one Teleport judged. This keeps the
        // event's outside flag consistent with the direction taken; the return value is not needed
        // here.
        Side(bodies, (int)who.Index, in door, out bool outside);
        _t.Journal.Add(new DoorUsedEvent(c.Player, who, door.Id, tp.FadeTicks, outside));
    }

    /// <summary>Entering and leaving are the same interaction, so they produce the same commands. The
    /// side is judged by where the body *is*: from the outer side you go in, otherwise out.</summary>
    private static TeleportBodyCommand Teleport(IBodyView bodies, EntityId e, in ZoneDoor door)
    {
        Side(bodies, (int)e.Index, in door, out bool outside);
        return outside
            ? new TeleportBodyCommand(e, door.InnerX, door.InnerY, door.InnerFacing, door.FadeTicks)
            : new TeleportBodyCommand(e, door.OuterX, door.OuterY, door.OuterFacing, door.FadeTicks);
    }

    private static bool Side(IBodyView bodies, int i, in ZoneDoor door, out bool outside) {
        // Within 2000 units of a side. When neither side is near, Teleport treats the body as not
        // outside and sends it to the outer point.
        DoorSide s = DoorRules.SideNear(in door, bodies.X[i], bodies.Y[i], 2000);
        outside = s == DoorSide.Outer;
        return s != DoorSide.None;
    }

    /// <summary>Hunted: whether a *living* monster is within reach of body p.</summary>
    private static bool MonsterNear(IBodyView bodies, ICellView cells, IHealthView health, int p)
    {
        int x = bodies.X[p];
        int y = bodies.Y[p];
        int c = CellGrid.CellOf(cells, p, x, y);
        ReadOnlySpan<int> hp = health.Hp;
        ReadOnlySpan<BodyKind> kind = bodies.Kind;
        foreach (int j in CellGrid.Near(cells, c))
        {
            // Cell indices are bounds-checked against both spans before use, and dead monsters are
            // skipped.
            if (j >= kind.Length || kind[j] != BodyKind.Monster || j >= hp.Length || hp[j] <= 0)
            {
                continue;
            }
            // The deltas are held in long so squaring them cannot overflow int.
            long dx = bodies.X[j] - x;
            long dy = bodies.Y[j] - y;
            // 64,000,000 is 8000 squared, and the boundary is inclusive.
            if (dx * dx + dy * dy <= 64000000L)
            {
                return true;
            }
        }
        return false;
    }

    private CommandResult ValidateTestDoor(CommandReadContext ctx, TestDoorCommand c)
    {
        if (!ctx.View<ITuningView>().Tuning.TestHooks)
        {
            return CommandResult.Reject("monsters.test-hooks-off");
        }
        if (!ctx.View<IBodyView>().TryGetPlayer(c.Player, out EntityId who))
        {
            return CommandResult.Reject("body.not-joined");
        }
        // The uint cast rejects negatives in the same compare: -1 becomes 4,294,967,295.
        if ((uint)c.Index >= (uint)_t.Value.Doors.Length) {
            return CommandResult.Reject("door.none");
        }
        ZoneDoor d = _t.Value.Doors[c.Index];
        // Checked through the same gate a real teleport goes through, so the test answers to what the
        // game does, not to a forked path.
        return ctx.Check(new TeleportBodyCommand(who, d.OuterX, d.OuterY, d.OuterFacing, 0));
    }

    private void ExecuteTestDoor(CommandContext ctx, TestDoorCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out EntityId who);
        ZoneDoor d = _t.Value.Doors[c.Index];
        // This always sends the player to the outer point with no fade, whichever side they stand
        // on.
        ctx.Issue(new TeleportBodyCommand(who, d.OuterX, d.OuterY, d.OuterFacing, 0));
    }
}
