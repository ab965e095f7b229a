/*
 * Simulation command requesting that an entity be placed at X, Y with a given facing and fade.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public sealed record TeleportBodyCommand(EntityId Entity, int X, int Y, byte Facing, int FadeTicks) : Command;
