/*
 * Test command that carries a hazard kind and a damage amount.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public sealed record TestHazardCommand(HazardKind Kind, int Damage) : Command;
