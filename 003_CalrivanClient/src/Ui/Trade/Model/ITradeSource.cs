using System;
using System.Collections.Generic;
using Calrivan.Client.Ui.Inventory;

namespace Calrivan.Client.Ui.Trade.Model;

/// <summary>The trade window's whole world: the open offer, the names, the bag and the verbs. Nothing here
/// knows there is a connection.</summary>
public interface ITradeSource
{
    /// <summary>The open trade and both offers, or null when there isn't one.</summary>
    TradeView? Trade { get; }

    /// <summary>What ended last. Empty when nothing has.</summary>
    string LastEnd { get; }

    long Coins { get; }
    /// <summary>
    /// Bag lines in the same TradeLine form that Offer takes.
    /// </summary>
    IReadOnlyList<TradeLine> Bag { get; }

    /// <summary>Opens a trade with the nearest other player in zone, if any.</summary>
    bool RequestNearest();

    /// <summary>Opens a trade with a named entity.</summary>
    bool Request(uint entity);

    /// <summary>Answers a request that arrived. Only callable while <see cref="TradeStage.Asked"/>.</summary>
    bool Answer(bool accept);

    /// <summary>
    /// Sends the whole offer, coins and lines together, rather than one line at a time.
    /// </summary>
    bool Offer(long coins, IReadOnlyList<TradeLine> lines);

    /// <summary>Agrees to what is on the table. The server swaps once both sides have.</summary>
    bool Confirm();

    bool Cancel();

    /// <summary>Reads what arrived since the last frame into the state the view reads, publishing one
    /// <see cref="Changed"/>.</summary>
    public void Poll();

    /// <summary>
    /// Raised by Poll, once per call, after the state the view reads is updated.
    /// </summary>
    public event Action? Changed;

    /// <summary>One refusal.</summary>
    public event Action<string>? Rejected;
}
