using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Modules;

internal sealed partial class ZoneModule
{
    /// <summary>A door is used by a standing player at one of its ends with no living monster
    /// near, and only where the teleport it makes would be taken.</summary>
    private CommandResult ValidateUseDoor(CommandReadContext ctx, UseDoorCommand c)
    {
        IBodyView bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out EntityId who)) return CommandResult.Reject("body.not-joined");
        int d = _t.Value.DoorIndex(c.Door);
        if (d < 0) return CommandResult.Reject(RejectCodes.NoZoneDoor);
        int i = (int)who.Index;
        IHealthView health = ctx.View<IHealthView>();
        if (health.IsDown(i, ctx.Tick)) return CommandResult.Reject("combat.down");
        ZoneDoor door = _t.Value.Doors[d];
        if (!Side(bodies, i, in door, out _)) return CommandResult.Reject(RejectCodes.DoorTooFar);
        if (MonsterNear(bodies, ctx.View<ICellView>(), health, i)) return CommandResult.Reject(RejectCodes.DoorMonsterNear);
        return ctx.Check(Teleport(bodies, who, in door));
    }
}
