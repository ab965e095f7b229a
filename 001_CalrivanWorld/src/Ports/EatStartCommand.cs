using Obririx.Sim.Kernel;
namespace Calrivan.World.Ports;

/// Start eating the given entity.
public sealed record EatStartCommand(EntityId Entity) : Command;
