using System;
using System.Collections.Generic;
using Calrivan.ClientCore;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Trade.Model;

/// <summary>
/// The same window, laid onto the <see cref="GameClient"/>'s TRADESTATE reports and answering
/// back with TRADE INTENTs (protocol §16.9).
///
/// The server is the calculator. Lines and coins leave as offers;
/// only a completed trade in the inventory report says the goods are here.
/// </summary>
public sealed class NetTradeSource : ITradeSource
{
    /// <summary>How far a request reaches.</summary>
    public const int RequestRangeMm = 5000;

    /// <summary>Item flag bit that keeps a stack out of trade.</summary>
    private const byte HandedOverFlag = 0x02;

    /// <summary>
    /// Asked for on every call because the client can be replaced. Poll notices a new instance and
    /// starts over.
    /// </summary>
    private readonly Func<GameClient> _client;
    private readonly string _noName;
    private GameClient _seen;
    private TradeStatePacket? _packet;
    private TradeView _view;
    private int _rejects;
    private uint _coins;
    private readonly List<TradeLine> _bag = new();
    private int _bagUpdates = -1;

    /// <summary>The resource key of the last end this saw — what closing the panel heard why.</summary>
    public string LastEnd { get; private set; } = "";

    public NetTradeSource(Func<GameClient> client, string noName = "?")
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _noName = noName;
    }

    public TradeView Trade => _view;
    public long Coins => _coins;
    public IReadOnlyList<TradeLine> Bag => _bag;
    public event Action Changed;
    public event Action<string> Rejected;

    /// <summary>Ask the nearest player in reach; nobody in reach is reported as a rejection.</summary>
    public bool RequestNearest()
    {
        var c = _client();
        // Without a welcomed client nothing is sent and no rejection is raised.
        if (c == null || !c.Welcomed) return false;
        uint who = c.NearestPlayer(maxMm: RequestRangeMm);
        // uint.MaxValue is the "nobody in range" answer, and it is the only case reported to the
        // player.
        if (who == uint.MaxValue) { Rejected?.Invoke("ui.trade.nobody"); return false; }
        return Request(who);
    }

    public bool Request(uint entity)
    {
        if (entity == uint.MaxValue) return false;
        var c = _client();
        // True only means the intent was sent. The server's verdict arrives later through Poll as
        // a report or a rejection.
        return c != null && c.Welcomed && c.SendTradeIntent(TradeOp.Request, entity) != 0;
    }

    public bool Answer(bool accept)
    {
        var t = _packet;
        // The answer goes to the partner named in the last report, so it needs an Asked report in
        // hand.
        if (t is not { Stage: TradeStageWire.Asked }) return false;
        var c = _client();
        return c != null && c.SendTradeIntent(TradeOp.Answer, t.Value.Partner, accept) != 0;
    }

    public bool Offer(long coins, IReadOnlyList<TradeLine> lines)
    {
        var t = _packet;
        if (t is not { Stage: TradeStageWire.Open }) return false;
        // The wire carries coins as a uint. Anything negative or larger is refused rather than
        // cut.
        if (coins < 0 || coins > uint.MaxValue) return false;
        var client = _client();
        if (client == null) return false;
        if (lines.Count > TradeModel.MaxLines) return false;
        // A line that does not fit the wire's field would ride it cut off — refuse it here
        // instead of selling something else.
        var ol = new TradeOfferLine[lines.Count];
        for (int i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            // The cast makes a negative slot huge, so it fails too. Slots must fit a byte (0 to
            // 255) and counts must be 1 to 65535.
            if ((uint)l.Slot > byte.MaxValue || l.Count < 1 || l.Count > ushort.MaxValue) return false;
            ol[i] = new TradeOfferLine { Slot = (byte)l.Slot, ItemId = l.ItemId, Def = l.Def, Count = (ushort)l.Count };
        }
        // Lines are not checked against the bag here; the server is the judge.
        return client.SendTradeIntent(TradeOp.Offer, coins: (uint)coins, lines: ol) != 0;
    }

    public bool Confirm()
    {
        var t = _packet;
        if (t is not { Stage: TradeStageWire.Open }) return false;
        var c = _client();
        // The seal carries the revision this client last saw, tying it to those exact terms.
        return c != null && c.SendTradeIntent(TradeOp.Confirm, revision: t.Value.Revision) != 0;
    }

    public bool Cancel()
    {
        var c = _client();
        // Only sent while a report is held.
        return _packet != null && c != null && c.SendTradeIntent(TradeOp.Cancel) != 0;
    }

    public void Poll()
    {
        var c = _client();
        var flip = false;
        // On a new client instance, drop the old report and take the current reject count as the
        // baseline, so earlier rejections are not replayed.
        if (!ReferenceEquals(c, _seen))
        {
            _seen = c;
            _packet = null;
            _rejects = c?.TradeRejects ?? 0;
            _bagUpdates = -1;
            flip = true;
        }
        if (c != null)
        {
            // A counter comparison. Several rejects between polls raise one event carrying only
            // the last reason.
            if (c.TradeRejects != _rejects)
            {
                _rejects = c.TradeRejects;
                Rejected?.Invoke("reject." + c.LastTradeReject.Item2);
            }
            // Re-build only when the packet actually changed.
            var p = c.Trade;
            if (!SamePacket(p, _packet))
            {
                // Name the end here with the same `ui.trade.end.*` keys the fake keeps.
                if (p == null && _packet != null)
                    LastEnd = EndKey(c.LastTradeEnd);
                _packet = p;
                flip = true;
            }
            // The inventory is the truth about goods: rebuild when it or the coins move.
            if (c.BagUpdates != _bagUpdates || c.Coins != _coins)
            {
                _bagUpdates = c.BagUpdates;
                _coins = c.Coins;
                flip = true;
            }
        }
        else if (_packet != null || _coins != 0)
        {
            // Session gone: nothing the old one knew still holds.
            _packet = null;
            _coins = 0;
            flip = true;
        }
        // Rebuild and Changed run only when the client, the report, the bag or the coins moved.
        if (!flip) return;
        Rebuild(c);
        Changed?.Invoke();
    }

    /// <summary>The resource key for an end wire reason — unknown reads as cancelled.</summary>
    public static string EndKey(TradeEndWire end) => end switch
    {
        TradeEndWire.Completed => "ui.trade.end.completed",
        TradeEndWire.Declined => "ui.trade.end.declined",
        TradeEndWire.TooFar => "ui.trade.end.too_far",
        TradeEndWire.Gone => "ui.trade.end.gone",
        TradeEndWire.Expired => "ui.trade.end.expired",
        TradeEndWire.Down => "ui.trade.end.down",
        _ => "ui.trade.end.cancelled",
    };

    /// <summary>Same stage, revision, seals, both sides: nothing the window shows has moved.</summary>
    private static bool SamePacket(TradeStatePacket? a, TradeStatePacket? b)
        => a.HasValue && b.HasValue
            ? a.Value.Revision == b.Value.Revision && a.Value.Stage == b.Value.Stage
              && a.Value.Flags == b.Value.Flags && a.Value.Mine == b.Value.Mine && a.Value.Theirs == b.Value.Theirs
            : !a.HasValue && !b.HasValue;

    /// <summary>
    /// The bag and view are rebuilt from scratch each time, and are empty with no client.
    /// </summary>
    private void Rebuild(GameClient c)
    {
        Appearance a = default;
        _bag.Clear();
        _view = null;
        if (c == null) return;
        foreach (var e in c.OwnBag)
            if (e.Def != 0) _bag.Add(Line(e));
        // A report at stage None shows as no trade. Flag bit 0x01 is your seal, 0x02 theirs.
        if (_packet is not { Stage: not TradeStageWire.None } t) return;
        // A partner without a shown name reads as the placeholder.
        _view = new TradeView((TradeStage)t.Stage,
            Partner: c.TryAppearance(t.Partner, out a) && !string.IsNullOrEmpty(a.Name) ? a.Name : _noName,
            Revision: (int)t.Revision,
            MineConfirmed: (t.Flags & 0x01) != 0,
            TheirsConfirmed: (t.Flags & 0x02) != 0,
            MyCoins: t.MyCoins, Mine: Lines(t.Mine),
            TheirCoins: t.TheirCoins, Theirs: Lines(t.Theirs));
    }

    private static TradeLine[] Lines(ItemSlotEntry[] entries)
    {
        // A report without lines reads as an empty side.
        entries ??= Array.Empty<ItemSlotEntry>();
        var a = new TradeLine[entries.Length];
        for (int i = 0; i < entries.Length; i++) a[i] = Line(entries[i]);
        return a;
    }

    private static TradeLine Line(ItemSlotEntry e)
        // An item hands over unless one of its flags says no.
        => new((int)e.Slot, e.Def, (int)e.Count, (long)e.ItemId, Tradable: (e.Flags & (0x01 | HandedOverFlag)) == 0);
}
