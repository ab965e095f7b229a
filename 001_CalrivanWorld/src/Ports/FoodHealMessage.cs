using Obririx.Sim.Kernel;
namespace Calrivan.World.Ports;

/// The restored health.
public readonly record struct FoodHealMessage(int Amount);
