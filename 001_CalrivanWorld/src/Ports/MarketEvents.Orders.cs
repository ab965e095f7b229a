/*
 * Records for market order events raised through the simulation kernel: an order placed with its
 * fee, a fill pairing one buy order with one sell order, and a closed order returning items and
 * coins.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public sealed record MarketOrderPlacedEvent(
    uint Market,
    long OrderId,
    long Owner,
    MarketSide Side,
    uint Item,
    long Price,
    int Qty,
    long Fee) : SimEvent;

public sealed record MarketFillEvent(
    uint Market,
    uint Item,
    long BuyOrder,
    long SellOrder,
    long Buyer,
    long Seller,
    int Qty,
    long Price,
    long Tax,
    long Refund) : SimEvent;

public sealed record MarketOrderClosedEvent(
    uint Market,
    long OrderId,
    long Owner,
    MarketClose Reason,
    uint Item,
    int ItemsBack,
    long CoinsBack) : SimEvent;
