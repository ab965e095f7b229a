using Obririx.Sim.Kernel;
namespace Calrivan.World.Ports;

/// Eat what the bag holds in that slot.
public sealed record EatCommand(byte BagSlot) : Command;
