/*
 * Message asking to heal a monster by a percentage.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public readonly record struct MonsterHealMessage(int Percent);
