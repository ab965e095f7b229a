/*
 * A sealed command record that carries two bytes, a source and a destination.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public sealed record MoveItemCommand(byte From, byte To) : Command;
