using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Calrivan.Client.Ui.Vendor.Model;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Trade.Model;

/// <summary>After the marketplace's counter: the session, the player types, the verb that closed it.</summary>
public sealed class TradeModel
{
    public TradeModel(ITradeSource source) => Source = source ?? throw new ArgumentNullException(nameof(source));
    public ITradeSource Source { get; }

    /// <summary>
    /// No session reads as None, so callers never see a null stage.
    /// </summary>
    public TradeStage Stage => Source.Trade?.Stage ?? TradeStage.None;
    public bool IsOpen => Stage == TradeStage.Open;
    /// <summary>Your lines, in your rows.</summary>
    public IReadOnlyList<TradeLine> Mine => Source.Trade?.Mine ?? Array.Empty<TradeLine>();

    /// <summary>True when a stack with this slot is already in your offer — a toggle, not a vendor cart line.</summary>
    public bool Offered(int slot) => Mine.Any(l => l.Slot == slot);

    /// <summary>Why a press changes nothing, mirrored before the wire meets the server's own refusals.</summary>
    public string AddBlock(TradeLine line)
    {
        // Untradable wins before the toggle check.
        if (!line.Tradable) return Untradable;
        // Taking a line off is never refused, even at the cap.
        if (Offered(line.Slot)) return ""; // a toggle off: nothing to refuse
        // Adding a ninth line is refused with Full.
        return Mine.Count >= MaxLines ? Full : "";
    }

    /// <summary>Press semantics of an inventory stack, for the offer side and the bag list alike.</summary>
    public IReadOnlyList<TradeLine> Toggled(TradeLine line)
        => Offered(line.Slot)
            ? Mine.Where(l => l.Slot != line.Slot).ToArray()
            : Mine.Append(line with { Tradable = true }).OrderBy(l => l.Slot).ToArray();

    /// <summary>Coins never go below nothing or above holding, whatever the steppers ask.</summary>
    public long Stepped(long coins, long step) => Math.Clamp(coins + step, 0, Math.Max(0, Source.Coins));

    /// <summary>
    /// Confirm's refusal line: empty when something is on the table, otherwise what keeps
    /// the press still — an empty build is what <c>Cancel</c> is for.
    /// </summary>
    public string ConfirmBlock()
    {
        var t = Source.Trade;
        // Only an Open table with nothing on either side blocks Confirm. Any other stage returns
        // "".
        return t is { Stage: TradeStage.Open, MyCoins: 0, TheirCoins: 0, Mine.Count: 0, Theirs.Count: 0 }
            ? Empty : "";
    }

    /// <summary>
    /// What a line set is worth at the vendor's sell prices (an arithmetic mirror of the server,
    /// no wire behind). -1: no price catalog or no priced line — nothing to compare against.
    /// </summary>
    public static long VendorValue(IReadOnlyList<TradeLine> lines, VendorCatalog catalog)
    {
        // An empty set is worth 0, which is distinct from -1 for unpriced.
        if (lines.Count == 0) return 0;
        if (!catalog.TryVendor(ContentId.Hash(ValueVendor), out var def)) return -1;
        long coins = 0;
        bool any = false;
        foreach (var l in lines)
        {
            // A count below 1 is priced as one item.
            long p = catalog.SellPrice(def, l.Def, Math.Max(1, l.Count));
            // Negative means unpriced. Such lines are skipped, so a mixed set is valued by its
            // priced lines alone.
            if (p < 0) continue;
            coins += p;
            any = true;
        }
        return any ? coins : -1;
    }

    /// <summary>
    /// The bench's answer line — same text whatever moves the seals (offer, coins, another
    /// revision), so it reads the same under every renderer and both sides agree.
    /// </summary>
    public string StateText()
    {
        // Slot 3 with 6 items reads "3x6", comma-joined with no spaces.
        static string Lines(IEnumerable<TradeLine> lines)
            => string.Join(",", lines.Select(l => l.Slot.ToString(CultureInfo.InvariantCulture) + "x"
                                                + l.Count.ToString(CultureInfo.InvariantCulture)));
        var t = Source.Trade;
        // A fresh fake with no session reads "stage=none end=- coins=1240".
        return t == null
            ? "stage=none end=" + (Source.LastEnd.Length > 0 ? Source.LastEnd : "-")
              + " coins=" + Source.Coins.ToString(CultureInfo.InvariantCulture)
            : $"stage={t.Stage.ToString().ToLowerInvariant()} partner={t.Partner}"
              + $" rev={t.Revision.ToString(CultureInfo.InvariantCulture)}"
              + $" confirmed={(t.MineConfirmed ? "me" : "")}{(t.TheirsConfirmed ? "+them" : "")}"
              + $" mine={CoinText.Format(t.MyCoins)}[{Lines(t.Mine)}]"
              + $" theirs={CoinText.Format(t.TheirCoins)}[{Lines(t.Theirs)}]"
              + $" coins={Source.Coins.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Shared cap: both sources refuse offers above it, and AddBlock stops the ninth line.
    /// </summary>
    public const int MaxLines = 8;

    public const string Empty = "ui.trade.empty";
    public const string Full = "ui.trade.full";
    /// <summary>
    /// Carries the "reject." prefix the sources put on rejections, so the same key serves both.
    /// </summary>
    public const string Untradable = "reject.trade.untradable";

    /// <summary>The vendor whose sell prices value a line set.</summary>
    public const string ValueVendor = "tardale:millbridge_general";

    /// <summary>"value X coins" — the comparison line, once both sides have something.</summary>
    public const string ValueKey = "ui.trade.value";

    /// <summary>"no value" — what the comparison line says while a line set has none.</summary>
    public const string NoValueKey = "ui.trade.no_value";
}
