using Obririx.Sim.Kernel;
namespace Calrivan.World.Ports;

/// The food buff's bonus as it now stands.
public readonly record struct BuffChangedMessage(GearStats Bonus);
