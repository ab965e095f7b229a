/*
 * Adapts a game client, a clock and the zone data, all fetched through delegates, into the craft
 * view the page reads. Every member re-reads the client through Live on each access, so nothing is
 * cached but the Swings counter. Until a client is welcomed, reads fall back to 0, -1, null, false
 * or an empty list, and sends report false. The proximity queries scan the zone's stations or
 * nodes against the predicted position using squared integer distances. The send methods pass
 * straight to the client's request calls.
 */
using System;
using System.Collections.Generic;
using Godot;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Craft.Model;

/// <summary>
/// Craft state off the wire: the nearest station and node by the predicted position, the swing timing,
/// the craft, salvage and parts requests and the last reject reason. Nothing here decides an outcome.
/// </summary>
public sealed class NetCraftSource : ICraftSource
{
    public const int PromptMarginMm = 200;

    private readonly Func<GameClient?> _client;
    private readonly Func<long> _now;
    private readonly Func<ZoneData?> _zone;

    public NetCraftSource(Func<GameClient?> client, Func<long> now, Func<ZoneData?> zone)
    {
        _client = client;
        _now = now;
        _zone = zone;
    }

    /// <summary>
    /// The delegate is called anew on each read, so a replaced or dropped client takes effect at
    /// once, and an unwelcomed client counts as none.
    /// </summary>
    private GameClient? Live
        => _client() is { Welcomed: true } c ? c : null;

    public bool Ready => Live is not null;
    public WorkMeterPacket? Meter => Live?.WorkMeter;
    public WorkStepPacket? Step => Live?.WorkStep;
    public SwingResultPacket? LastSwing => Live?.LastSwing;
    public SwingGrade? Predicted => Live?.PredictedSwing;
    public int Swings { get; private set; }

    /// <summary>
    /// Gives -1 when there is no live client, the same as WorkPhaseMs when no step is running.
    /// </summary>
    public int MeterPhaseMs => Live?.MeterPhaseMs(_now()) ?? -1;

    // The same phase arithmetic off the step's own anchor, while the step has no outcome yet.
    public int WorkPhaseMs => Live is { WorkStep: { Outcome: WorkOutcome.Running } s } c
        ? SwingMeter.PhaseMs(s.MeterStartMs, c.MeterClock(_now())) : -1;

    public long Steps => Live?.WorkStepsReceived ?? 0;

    /// <summary>The kind of the zone node the running meter works, or 0.</summary>
    public uint MeterKind => Meter is { Running: true } m && _zone() is { } zone && m.Node < zone.Nodes.Length
        ? zone.Nodes[m.Node].Kind : 0;
    /// <summary>
    /// Gives an empty list rather than null when offline, so callers can iterate without a check.
    /// </summary>
    public IReadOnlyList<SkillXpEntry> Skills => Live?.Skills ?? Array.Empty<SkillXpEntry>();

    public int Held(uint def)
    {
        var c = Live;
        if (c is null) return 0;
        // Sums across every stack of the same def, so stacks of 5 and 3 give 8.
        var n = 0;
        foreach (var e in c.OwnBag)
        {
            if (e.Def == def) n += e.Count;
        }
        return n;
    }

    // The nearest station kind within 2.8 m of the predicted position, or 0.
    public uint StationNear
    {
        get
        {
            var c = Live;
            // Gives no station inside an instance, without a predicted position, while the player
            // is down, or with no zone loaded.
            if (c is null || c.InInstance || !c.HasPrediction || c.OwnDown || _zone() is not { } zone) return 0;
            var stations = zone.Stations;
            var fx = c.Predicted.X; var fy = c.Predicted.Y;
            // Distances are compared squared in millimetres to avoid a square root, and long
            // arithmetic keeps 2800 squared and the squared deltas from overflowing int.
            var limit = 2800L * 2800; var best = long.MaxValue; uint bestKind = 0;
            foreach (var s in stations)
            {
                var dx = (long)s.X - fx;
                var dy = (long)s.Y - fy;
                var d = dx * dx + dy * dy;
                // Strict less-than keeps the first of several equally near stations.
                if (d <= limit && d < best)
                {
                    best = d;
                    bestKind = s.Kind;
                }
            }
            return bestKind;
        }
    }

    // The nearest node kind within 2.3 m of the predicted position that is not a spot, or 0.
    public uint NodeNear
    {
        get
        {
            var c = Live;
            if (c is null || c.InInstance || !c.HasPrediction || c.OwnDown || _zone() is not { } zone) return 0;
            var nodes = zone.Nodes;
            var fx = c.Predicted.X; var fy = c.Predicted.Y;
            var limit = 2300L * 2300; var best = long.MaxValue; uint bestKind = 0;
            foreach (var nd in nodes)
            {
                // Only kinds the shipped catalog knows as spots are skipped; a kind missing from
                // the catalog still counts as a node.
                var k = CraftCatalog.Shipped.Node(nd.Kind);
                if (k is not null && k.IsSpot) continue;
                var dx = (long)nd.X - fx;
                var dy = (long)nd.Y - fy;
                var d = dx * dx + dy * dy;
                if (d <= limit && d < best)
                {
                    best = d;
                    bestKind = nd.Kind;
                }
            }
            return bestKind;
        }
    }

    public SwingGrade? Swing()
    {
        var sent = Live?.RequestSwing(_now());
        // Counts only the swings for which the client returned a grade.
        if (sent is not null) Swings++;
        return sent;
    }

    /// <summary>
    /// True only when the send returns a positive value, and false when offline.
    /// </summary>
    public bool Start(uint recipe, int count, uint property = 0)
        => Live?.SendCraftIntent(CraftOp.Start, recipe, count, default, 0L, property) is > 0;

    public bool Act(CraftAction action)
        => Live?.SendCraftIntent(CraftOp.Act, action: action, nowMs: _now()) is > 0;

    public bool Abandon()
        => Live?.SendCraftIntent(CraftOp.Abandon) is > 0;

    public IReadOnlyList<BagStack> Bag
    {
        get
        {
            var list = new List<BagStack>();
            var c = Live;
            if (c is null) return list;
            foreach (var e in c.OwnBag)
            {
                // Def 0 marks an empty slot, which the page does not show.
                if (e.Def == 0) continue;
                // A stack counts as runed when any one of its three rune fields is nonzero.
                var runed = (e.Rune0 | e.Rune1 | e.Rune2) != 0;
                list.Add(new BagStack(e.Slot, e.Def, e.Count, e.ItemId, runed));
            }
            return list;
        }
    }

    public bool IsHunted(uint part)
    {
        var c = Live;
        return c is not null && Array.IndexOf(c.HuntedParts, part) >= 0;
    }

    public bool Render(uint npc, int slot, uint give, uint want)
        => Live?.SendRenderParts(npc, slot, give, want) is > 0;

    public bool Salvage(int slot, long itemId)
        => Live?.SendSalvage(slot, itemId) is > 0;

    public string LastReject
    {
        get
        {
            var c = Live;
            // Gives an empty string until at least one reject has been counted.
            return c is { CraftRejects: > 0 } ? c.LastCraftReject.Item2 : "";
        }
    }

    public int Rejects => Live?.CraftRejects ?? 0;
}
