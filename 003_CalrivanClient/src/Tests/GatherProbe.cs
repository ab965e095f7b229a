/*
 * Test probe that hooks into a ClientShell, swaps its GatherPart's data source for a
 * FakeCraftSource and pins the widget in place. Scripts then start or stop gathering, move the
 * clock, set the nearby node and bag contents, and read back the widget's state text. Attach must
 * succeed first.
 */
using Godot;
using Calrivan.Client.Ui.Craft;
using Calrivan.Client.Ui.Craft.Model;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Tests;

/// <summary>Drives the real GatherPart widget over a scripted bag and work-meter.</summary>
public partial class GatherProbe : Node
{
    GatherPart _part;
    FakeCraftSource _source;

    public bool Attach(Node shell, float x, float y)
    {
        if (shell is not ClientShell s || s.Context.Service<GatherPart>() is not { } p) return false;
        _part = p;
        _source = new FakeCraftSource();
        _part.UseSource(_source);
        _part.FixedAt = new Vector2(x, y);
        return true;
    }

    public void StartGather(int work, string node)
    {
        _source.StartGather((WorkKind)(byte)work, node);
    }

    public void StopGather() { _source.StopGather(GatherStop.Moved); }

    /// <summary>
    /// Sets the clock relative to the meter's start, or to 0 when there is no meter: StartMs 1000
    /// and ms 250 give NowMs 1250.
    /// </summary>
    public void SetPhase(long ms) { _source.NowMs = (uint)(_source.Meter?.StartMs ?? 0) + ms; }

    public void NodeNear(string node) { _source.NodeNear = node.Length == 0 ? 0u : ContentId.Hash(node); }

    public void Hold(string item, bool held)
    {
        if (held) _source.Give(item, 1); else _source.Take(item);
    }

    public string State() => _part.StateText();
}
