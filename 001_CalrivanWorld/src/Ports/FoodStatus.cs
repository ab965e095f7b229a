using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// The eating state: the food's cap, what is left, the buff it
/// grants, when that buff ends, and what the player is eating now.
/// Hashes rather than names.
public readonly record struct FoodStatus(int Cap, int Left, uint Buff,
    long BuffUntil, uint Eating);
