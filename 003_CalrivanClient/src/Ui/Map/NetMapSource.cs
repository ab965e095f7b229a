using System.Collections.Generic;
using Calrivan.Client.Cave;
using Calrivan.Client.Net;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Map;

/// <summary>Map source fed by the live network client; the optional zone file resolves cave keys.</summary>
public sealed class NetMapSource : IMapSource
{
    readonly NetSimHost _host;
    readonly ZoneFile? _zone;
    public string CaveKey { get; private set; } = "";

    public NetMapSource(NetSimHost host, ZoneFile? zone = null)
    { _host = host; _zone = zone; }

    /// <summary>True once the host's client is welcomed and has a prediction.</summary>
    public bool Ready { get; private set; }
    public uint ZoneId { get; private set; }
    public int SelfX { get; private set; }
    public int SelfY { get; private set; }
    public byte SelfFacing { get; private set; }

    readonly List<MapBody> _party = new();
    readonly List<MapBody> _monsters = new();
    readonly List<uint> _ids = new();
    public IReadOnlyList<MapBody> Party => _party;
    public IReadOnlyList<MapBody> Monsters => _monsters;

    /// <summary>Read each frame by the caller before redraw.</summary>
    public void Poll()
    {
        // The lists are cleared before the readiness check, so a source that is not ready reports
        // no bodies. Self position keeps its last values.
        _party.Clear(); _monsters.Clear();
        var c = _host.Client;
        Ready = c is { Welcomed: true, HasPrediction: true };
        if (!Ready || c is null) return;

        // Outside an instance, ZoneId is 0, and only then are cave keys resolved.
        ZoneId = c.InInstance ? c.ZoneId : 0;
        SelfX = c.Predicted.X; SelfY = c.Predicted.Y; SelfFacing = c.Predicted.Facing;
        CaveKey = ZoneId == 0 ? CaveKeyAt(SelfX, SelfY) : "";

        var members = c.PartyMembers;
        for (var i = 0; i < members.Length; i++)
        {
            var m = members[i];
            if (m.Entity == c.Self || !m.Online) continue;            // self: where WE are, not twice
            // Entity uint.MaxValue skips the tracked lookup and goes straight to the reported
            // party position. Slot i counts skipped members too, so slots keep their party index.
            if (m.Entity != uint.MaxValue && c.TryLatest(m.Entity, out var r, out _) && r.Kind == 1)
                _party.Add(new MapBody(r.X, r.Y, m.Name, i, ZoneId == 0 ? CaveKeyAt(r.X, r.Y) : ""));       // slot = party index
            else if (c.TryPartyPosition(m.CharacterId, _host.NowMs, out var p))   // reported party position — no cave key
                _party.Add(new MapBody(p.X, p.Y, m.Name, i));   // slot = party index
        }

        // _ids is refilled in place each poll.
        c.NewestIds(_ids);                                            // no per-frame allocation
        foreach (var id in _ids)
        {
            if (id == c.Self) continue;
            // Monsters take the player's own cave key, not a key looked up at their position.
            if (c.TryLatest(id, out var r, out _) && r.Kind == 2)
                _monsters.Add(new MapBody(r.X, r.Y, "", 0, CaveKey));
        }
    }

    /// <summary>Key of the cave holding the server position; empty without a zone file or outside every cave.</summary>
    private string CaveKeyAt(int x, int y)
    {
        if (_zone is null) return "";
        var zi = CaveView.CaveAt(_zone.Zone, x, y);
        // A negative or out-of-range cave index yields an empty key.
        return zi < 0 || zi >= _zone.CaveFiles.Count ? "" : _zone.CaveFiles[zi].Key;
    }
}
