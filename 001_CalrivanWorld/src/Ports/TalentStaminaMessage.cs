/*
 * Declares an immutable value record that carries one integer stamina amount for a talent.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public readonly record struct TalentStaminaMessage(int Amount);
