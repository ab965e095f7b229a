namespace Calrivan.World.Ports;

using Obririx.Sim.Kernel;

/// <summary>
/// The bank view of <paramref name="Player"/> changed.
/// </summary>
public sealed record BankChangedEvent(int Player) : SimEvent;
