/*
 * Sealed SimEvent record reporting a finished trade between two entities, A and B, with a coin
 * amount and an item count for each side.
 */
namespace Calrivan.World.Ports;

using Obririx.Sim.Kernel;

public sealed record TradeCompletedEvent : SimEvent
{
  /// <summary>
  /// Each argument is copied straight into the property of the same name, with no checks, so zero
  /// or negative values are kept as given.
  /// </summary>
  public TradeCompletedEvent(long TradeId,
                             EntityId A,
                             EntityId B,
                             long CoinsA,
                             int ItemsA,
                             long CoinsB,
                             int ItemsB)
  {
    this.TradeId = TradeId;
    this.A = A;
    this.B = B;
    this.CoinsA = CoinsA;
    this.ItemsA = ItemsA;
    this.CoinsB = CoinsB;
    this.ItemsB = ItemsB;
  }

  public long TradeId { get; init; }

  public EntityId A { get; init; }

  public EntityId B { get; init; }

  public long CoinsA { get; init; }

  /// <summary>
  /// Item counts are int while coin amounts are long.
  /// </summary>
  public int ItemsA { get; init; }

  public long CoinsB { get; init; }

  public int ItemsB { get; init; }

  /// <summary>
  /// Outputs follow the constructor's parameter order, so a positional pattern lines up with the
  /// constructor arguments.
  /// </summary>
  public void Deconstruct(out long TradeId,
                          out EntityId A,
                          out EntityId B,
                          out long CoinsA,
                          out int ItemsA,
                          out long CoinsB,
                          out int ItemsB)
  {
    TradeId = this.TradeId;
    A = this.A;
    B = this.B;
    CoinsA = this.CoinsA;
    ItemsA = this.ItemsA;
    CoinsB = this.CoinsB;
    ItemsB = this.ItemsB;
  }
}
