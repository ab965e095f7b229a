using System.Collections.Generic;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Craft.Model;

/// <summary>Fishing over the wire (#271). Everything here is read from the
/// live client; nothing changes before the server's answer arrives.</summary>
public sealed partial class NetFishSource : IFishSource
{
    private readonly System.Func<GameClient?> _client;
    private readonly System.Func<long> _now;
    private readonly System.Func<Calrivan.World.Ports.ZoneData?> _zone;

    public NetFishSource(System.Func<GameClient?> client, System.Func<long> now, System.Func<Calrivan.World.Ports.ZoneData?> zone)
    {
        _client = client;
        _now = now;
        _zone = zone;
    }

    /// <summary>
    /// A client that has not yet been welcomed reads as absent, so every property below falls back
    /// to its empty value.
    /// </summary>
    private GameClient? Live => _client() is { Welcomed: true } c ? c : null;

    public bool Ready => Live is not null;

    /// <summary>What the line is doing right now, as the client sees it at
    /// this moment.</summary>
    public FishLook Look => Live?.FishAt(_now()) ?? default;
    /// <summary>
    /// -1 when there is no live client or no cast.
    /// </summary>
    public int CastSpot { get { var fc = Live?.FishCast; return fc == null ? -1 : fc.Value.Spot; } }
    public FishResultPacket? LastResult => Live?.LastFishResult;
    public long Results => Live?.FishResults ?? 0;
    /// <summary>Predicted ONLY once the needle has been pressed.</summary>
    public (FishOutcome, ReelGrade)? Predicted => Live?.PredictedFish;
    /// <summary>Presses the player has made.</summary>
    public int Presses { get; private set; }
    public IReadOnlyList<SkillXpEntry> Skills => Live?.Skills ?? [];

    /// <summary>
    /// Sums every bag entry of this def, since one def can appear in several entries.
    /// </summary>
    public int Held(uint def)
    {
        if (Live is not { } c)
        {
            return 0;
        }
        var n = 0;
        foreach (var e in c.OwnBag)
        {
            if (e.Def == def)
            {
                n += e.Count;
            }
        }
        return n;
    }

    /// <summary>The nearest fishable spot.</summary>
    public int SpotNear => Nearest().Item1;
    public uint SpotKind => Nearest().Item2;

    /// <summary>The cast spot's node kind, 0 while nothing is cast.</summary>
    public uint CastKind => CastSpot is var spot and >= 0 && _zone() is { } zone && spot < zone.Nodes.Length
        ? zone.Nodes[spot].Kind : 0;

    /// <summary>
    /// The nearest spot node within the cast's 3 m, less the prompt margin, of the predicted
    /// position: its index and kind, or (-1, 0).
    /// </summary>
    private (int, uint) Nearest()
    {
        var c = Live;
        if (c is null || c.InInstance || !c.HasPrediction || c.OwnDown || _zone() is not { } zone) return (-1, 0);
        var nodes = zone.Nodes;
        var fx = c.Predicted.X; var fy = c.Predicted.Y;
        var reach = 3000L - NetCraftSource.PromptMarginMm;
        var limit = reach * reach; var best = long.MaxValue; var at = -1;
        for (var i = 0; i < nodes.Length; i++)
        {
            if (CraftCatalog.Shipped.Node(nodes[i].Kind) is not { IsSpot: true }) continue;
            var dx = (long)nodes[i].X - fx;
            var dy = (long)nodes[i].Y - fy;
            var d = dx * dx + dy * dy;
            if (d <= limit && d < best)
            {
                best = d;
                at = i;
            }
        }
        return at < 0 ? (-1, 0) : (at, nodes[at].Kind);
    }

    /// <summary>Where THIS press leaves the needle (#280). Counted only when
    /// the press was made.</summary>
    public (FishOutcome, ReelGrade)? Press()
    {
        (FishOutcome, ReelGrade)? p = Live?.RequestFishPress(_now());
        // Counted only when the client returned a prediction; with no live client the press
        // returns null.
        if (p is not null)
        {
            Presses++;
        }
        return p;
    }
}
