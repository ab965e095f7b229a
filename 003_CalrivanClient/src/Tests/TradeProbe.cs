/*
 * Links the shell's trade part to a fake trade source, then reports window, toast, cancel and bag
 * state as strings or counts. Attach must return true before any other member is called, because
 * the rest use _part and _source without null checks.
 */
using System.Linq;
using Godot;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Trade;
using Calrivan.Client.Ui.Trade.Model;

namespace Calrivan.Client.Tests;

/// <summary>
/// proves the trade window is reachable from the shell.
/// </summary>
public partial class TradeProbe : Node
{
    private TradePart _part;
    private FakeTradeSource _source;

    public bool Attach(Node shell)
    {
        if (shell is not ClientShell host)
        {
            return false;
        }

        _part = host.Context.Service<TradePart>();
        if (_part is null)
        {
            return false;
        }

        _source = new FakeTradeSource(1240);
        _part.UseSource(_source);
        return true;
    }

    public string Trade()
    {
        TradeWindow window = _part.Window;
        // A window that is null, already freed, or no longer in the scene tree all read as
        // "closed".
        if (window is null || !GodotObject.IsInstanceValid(window) || !window.IsInsideTree())
        {
            return "closed";
        }

        return window.StateText();
    }

    public string Ink()
    {
        return RowInk.Check(_part.Window);
    }

    public string Toast()
    {
        // With no toast, this returns "none".
        return _part.Toast?.StateText() ?? "none";
    }

    public void Ask() { _source.Ask(); }
    public void PartnerConfirms(bool yes) { _source.PartnerConfirms = yes; }
    public int Cancels() { return _source.Cancels; }
    public string Bag()
    {
        // Each bag entry becomes "slot:count", joined by commas, e.g. "3:2,5:1".
        return string.Join(",", _source.Bag.Select(b => b.Slot + ":" + b.Count));
    }

    public void Open() { _part.Open(); }
}
