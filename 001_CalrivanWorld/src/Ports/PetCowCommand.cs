using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// Asks to pet the cow at index `Cow` in the herd plan.
public sealed record PetCowCommand(int Cow) : Command;
