using System;
using System.Collections.Generic;
using System.Linq;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Trade.Model;

/// <summary>
/// Offline table with a player across: request → accept → both offer → both confirm. Ids,
/// coins and revisions follow the server's rules, so what you walk here is what the wire does.
/// </summary>
public sealed class FakeTradeSource : ITradeSource
{
    public const string PartnerName = "Wren";
    public const long PartnerCoins = 250;

    private readonly List<TradeLine> _bag;
    private readonly TradeLine[] _partnerLines;

    private long _myCoins;
    private TradeStage _stage = TradeStage.None;
    private int _revision;
    private bool _mineConfirmed;
    private TradeLine[] _mine = Array.Empty<TradeLine>();

    /// <summary>False leaves yourself waiting — to drive Cancel by hand or show a stall.</summary>
    public bool PartnerConfirms { get; set; } = true;
    /// <summary>What the fake last ended with, resource key — what travels the wire as a reason.</summary>
    public string LastEnd { get; private set; } = "";

    /// <summary>
    /// Defaults to 1240 coins. The bag holds slots 0 to 3, and slot 2 is the one untradable stack,
    /// so offering it drives the untradable refusal.
    /// </summary>
    public FakeTradeSource(long coins = 1240)
    {
        Coins = coins;
        _bag = new List<TradeLine>
        {
            new(0, ContentId.Hash("tardale:rootwolf_pelt"), 37, ItemId: 0),
            new(1, ContentId.Hash("tardale:spore_dust"), 9, ItemId: 0),
            new(2, ContentId.Hash("base:head_hood"), 1, ItemId: 9001, Tradable: false),
            new(3, ContentId.Hash("tardale:bark_chip"), 6, ItemId: 0),
        };
        // The partner's single stack sits in slot 5. On completion it lands in the first free bag
        // slot, not slot 5.
        _partnerLines = new[] { new TradeLine(5, ContentId.Hash("tardale:rotrat_tooth"), 3, ItemId: 0) };
    }

    /// <summary>Every request that reached this source, busy or not.</summary>
    public int Requests { get; private set; }
    public int Cancels { get; private set; }

    /// <summary>
    /// Null means no session. The partner's coins and lines show only once Open, and their seal
    /// never shows.
    /// </summary>
    public TradeView Trade => _stage == TradeStage.None ? null
        : new TradeView(_stage, PartnerName, _revision, _mineConfirmed, TheirsConfirmed: false,
            MyCoins: _myCoins, Mine: _mine,
            TheirCoins: _stage == TradeStage.Open ? PartnerCoins : 0,
            Theirs: _stage == TradeStage.Open ? _partnerLines : Array.Empty<TradeLine>());

    public long Coins { get; private set; }
    public IReadOnlyList<TradeLine> Bag => _bag;
    public event Action Changed;
    public event Action<string> Rejected;

    /// <summary>Jump straight to Asked so the offline bar shows itself.</summary>
    public void Ask() => Set(TradeStage.Asked);

    /// <summary>No other player to ask offline; the meeting would start at <c>Ask</c> instead.</summary>
    public bool Request(uint entity) => RequestNearest();

    /// <summary>Count it, then go the way the wire does: a busy table refuses, a free one opens.</summary>
    public bool RequestNearest()
    {
        Requests++;
        // Counted before the check, so Requests also counts refused requests.
        if (_stage != TradeStage.None) return Reject("trade.busy");
        // Goes straight to Open and skips Asked; only Ask reaches Asked.
        Set(TradeStage.Open);
        return true;
    }

    public bool Answer(bool accept)
    {
        if (_stage != TradeStage.Asked) return Reject("trade.not-asked");
        if (accept) Set(TradeStage.Open);
        else End("ui.trade.end.declined");
        return true;
    }

    public bool Offer(long coins, IReadOnlyList<TradeLine> lines)
    {
        if (_stage != TradeStage.Open) return Reject("trade.not-open");
        // Offering more than 8 lines or more coins than held is refused before any line is looked
        // at.
        if (coins < 0 || coins > Coins || lines.Count > TradeModel.MaxLines) return Reject("trade.bad-offer");
        foreach (var l in lines)
        {
            var haveYou = _bag.FirstOrDefault(b => b.Slot == l.Slot);
            // Each line must name a bag slot holding the same Def, with a count from 1 up to the
            // stack's size.
            if (haveYou == null || haveYou.Def != l.Def || l.Count < 1 || l.Count > haveYou.Count)
                return Reject("trade.bad-offer");
            // Tradability is checked only after the line's shape passes, so a malformed line
            // reports bad-offer first.
            if (!haveYou.Tradable) return Reject("trade.untradable");
        }
        _myCoins = coins;
        _mine = lines.ToArray();
        // A changed offer lifts your seal and moves the revision.
        Bump();
        return true;
    }

    public bool Confirm()
    {
        if (_stage != TradeStage.Open) return Reject("trade.not-open");
        _mineConfirmed = true;
        // Without the partner's seal your own stays on. Changed fires but the revision does not
        // move.
        if (!PartnerConfirms)
        {
            Changed?.Invoke();
            return true;
        }
        // Net coin move. Holding 1240 and offering 100 gives 1240 + 250 - 100 = 1390.
        Coins += PartnerCoins - _myCoins;
        foreach (var l in _mine)
        {
            var i = _bag.FindIndex(b => b.Slot == l.Slot);
            // A stack offered whole leaves the bag; a partial offer shrinks it.
            if (_bag[i].Count == l.Count) _bag.RemoveAt(i);
            else _bag[i] = _bag[i] with { Count = _bag[i].Count - l.Count };
        }
        // Items arrive in the first free slot.
        int free = Enumerable.Range(0, 24).First(s => _bag.All(b => b.Slot != s));
        _bag.Add(_partnerLines[0] with { Slot = free });
        // Keeps the bag ordered by slot after the new stack is appended.
        _bag.Sort((a, b) => a.Slot.CompareTo(b.Slot));
        End("ui.trade.end.completed");
        return true;
    }

    public bool Cancel()
    {
        Cancels++;
        // Counted even with no session. Cancelling nothing returns false without a rejection.
        if (_stage == TradeStage.None) return false;
        End("ui.trade.end.cancelled");
        return true;
    }

    /// <summary>Nothing to receive; everything is a decision.</summary>
    public void Poll() { }

    /// <summary>Open a fresh table: no offer, no seals.</summary>
    private void Set(TradeStage stage)
    {
        _stage = stage;
        _myCoins = 0;
        _mine = Array.Empty<TradeLine>();
        Bump();
    }

    /// <summary>Terms moved — both seals off, revision up, the panel should say so.</summary>
    private void Bump()
    {
        _revision++;
        _mineConfirmed = false;
        Changed?.Invoke();
    }

    private void End(string key)
    {
        // The revision carries on across sessions; the next Set clears the old offer.
        _stage = TradeStage.None;
        _mineConfirmed = false;
        LastEnd = key;
        Changed?.Invoke();
    }

    private bool Reject(string code)
    {
        // Codes go out prefixed, for example "reject.trade.busy".
        Rejected?.Invoke("reject." + code);
        return false;
    }
}
