/*
 * Sealed SimEvent record naming the one character whose trade changed, built and deconstructed
 * positionally.
 */
namespace Calrivan.World.Ports;

using Obririx.Sim.Kernel;

public sealed record TradeChangedEvent : SimEvent
{
  public TradeChangedEvent(EntityId Character)
      => this.Character = Character;

  public EntityId Character { get; init; }

  public void Deconstruct(out EntityId Character)
      => Character = this.Character;
}
