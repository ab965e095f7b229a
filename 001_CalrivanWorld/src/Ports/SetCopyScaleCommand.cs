/*
 * Command carrying health and damage scales for copies, in per mille.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public sealed record SetCopyScaleCommand(int HealthPerMille, int DamagePerMille) : Command;
