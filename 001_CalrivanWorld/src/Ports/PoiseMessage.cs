using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>What a shield bash lands on a heavy at the shoved tile: poise pushed, by whom.</summary>
public readonly record struct PoiseMessage(EntityId Attacker, int Poise);
