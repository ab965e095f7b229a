/*
 * Sealed SimEvent record reporting that a character's trade with a partner ended, with the
 * TradeEnd value saying why.
 */
namespace Calrivan.World.Ports;

using Obririx.Sim.Kernel;

public sealed record TradeEndedEvent : SimEvent
{
  public TradeEndedEvent(EntityId Character, EntityId Partner, TradeEnd Why)
  {
    this.Character = Character;
    this.Partner = Partner;
    this.Why = Why;
  }

  public EntityId Character { get; init; }

  public EntityId Partner { get; init; }

  public TradeEnd Why { get; init; }

  /// <summary>
  /// Outputs follow the constructor's parameter order.
  /// </summary>
  public void Deconstruct(out EntityId Character, out EntityId Partner, out TradeEnd Why)
  {
    Character = this.Character;
    Partner = this.Partner;
    Why = this.Why;
  }
}
