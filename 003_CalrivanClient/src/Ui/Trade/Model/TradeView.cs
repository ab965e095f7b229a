using System.Collections.Generic;

namespace Calrivan.Client.Ui.Trade.Model;

/// <summary>A desk read model: pure data, the window draws only this. One model for both sides of the trade: the same rows,
/// coins and confirmations.</summary>
/// <param name="Stage">This shell's trade stage.</param>
/// <param name="Partner">The partner by their screen name.</param>
/// <param name="Revision">The desk revision.</param>
/// <param name="MineConfirmed">Whether this shell has confirmed the pair's state as it stands.</param>
/// <param name="TheirsConfirmed">Whether the partner has.</param>
/// <param name="MyCoins">This shell's coin offer.</param>
/// <param name="Mine">This shell's desk, its own items.</param>
/// <param name="TheirCoins">The partner's coin offer.</param>
/// <param name="Theirs">The partner's desk.</param>
public sealed record TradeView(
    TradeStage Stage,
    string Partner,
    int Revision,
    bool MineConfirmed,
    bool TheirsConfirmed,
    long MyCoins,
    IReadOnlyList<TradeLine> Mine,
    long TheirCoins,
    IReadOnlyList<TradeLine> Theirs);
