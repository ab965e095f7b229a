using System.Collections.Generic;
using Godot;
using Calrivan.Client.Game;
using Calrivan.Client.Net;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Map;
using Calrivan.Client.Ui.Map.Model;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Tests;

// The scene's harness; reports the map's STATE as text so a test asserts on values, not on what it might look like.
public partial class MapProbe : Node
{
    public FakeMapSource Fake { get; } = new();

    private MinimapPart _part;
    private ISettingsStore _settings;
    private HybridSource _hybrid;
    private ZoneFile _zone;

    // Party members as local OFFSETS from the player (mm), so a walk takes every marker with it. They hold no CaveKey of
    // their own: NetMapSource stamps the player's key onto what it relays.
    private readonly List<MapBody> _offsets = new();

    public bool Attach(Node shell)
    {
        if (shell is not ClientShell s)
            return false;

        var part = s.Context.Service<MinimapPart>();

        if (part == null || part.Map == null)
            return false;

        _part = part;
        _settings = s.Context.Settings;
        _zone = s.Context.Service<ZoneFile>();

        return true;
    }

    public void Set(int shape, int corner, int size, int cells, bool monsters)
    {
        // Always sets the first flag to true.
        _settings.Update(s => s.With(new MinimapSettings(true, (MinimapShape)shape, (MinimapCorner)corner,
            (MinimapSize)size, cells, monsters)));
    }

    // The REAL path: the city's zone (for its floors) plus the real networking host, behind the hybrid the minimap uses in play.
    public void UseSession(Node host)
    {
        if (host is not NetSimHost h)
            return;

        _hybrid = new HybridSource(new NetMapSource(h, _zone), _offsets);
        _part.UseSource(_hybrid);
    }

    public void UseFake() => _part.UseSource(Fake);

    // Where the player is and facing, in floor-local METRES (0..width, 0..height); x is ascii-studio's px/10.
    public void Place(string zone, float x, float z, int facing)
    {
        // An empty zone name means zone id 0 and is not hashed.
        Fake.ZoneId = zone.Length == 0 ? 0u : ContentId.Hash(zone);
        // Clears any cave from an earlier PlaceInCave so the zone's origin is used.
        Fake.CaveKey = "";
        var f = _part.Data.For(Fake.ZoneId);
        PlaceIn(f, x, z, facing);
    }

    // Inside the instance the entrance was stood in, so the origin the metres resolve against is the CAVE's, not the zone's.
    public void PlaceInCave(string key, float x, float z, int facing)
    {
        Fake.ZoneId = 0u;
        Fake.CaveKey = key;
        PlaceIn(_part.Data.ForCave(key), x, z, facing);
    }

    private void PlaceIn(MapFeatures f, float x, float z, int facing)
    {
        // Without features for the floor, the metres resolve against origin 0.
        var originX = f?.OriginXMm ?? 0;
        var originY = f?.OriginYMm ?? 0;
        Fake.SelfX = originX + Mathf.RoundToInt(x * 1000f);
        // Metres become millimetres and z is flipped: with origin (10000, 20000), x=2.5, z=1.2
        // gives SelfX 12500 and SelfY 18800.
        Fake.SelfY = originY - Mathf.RoundToInt(z * 1000f);
        Fake.SelfFacing = (byte)facing;
    }

    public void AddMember(string name, int slot, float dx, float dz)
    {
        // Once a session is in use, members go to the shared offsets list, which the hybrid reads
        // by reference, so members added later still appear.
        if (_hybrid != null)
        {
            // Stored relative with the same flipped z, and with an empty cave key because
            // HybridSource stamps the player's key on each Poll.
            _offsets.Add(new MapBody(Mathf.RoundToInt(dx * 1000f), -Mathf.RoundToInt(dz * 1000f), name, slot, ""));
            return;
        }

        // Fake members are absolute, fixed from the player's position at call time, so Place must
        // come first and a later Place leaves them behind.
        Fake.PartyList.Add(new MapBody(Fake.SelfX + Mathf.RoundToInt(dx * 1000f),
            Fake.SelfY - Mathf.RoundToInt(dz * 1000f), name, slot, Fake.CaveKey));
    }

    public void AddMonster(float dx, float dz) =>
        Fake.MonsterList.Add(new MapBody(Fake.SelfX + Mathf.RoundToInt(dx * 1000f),
            Fake.SelfY - Mathf.RoundToInt(dz * 1000f), "", 0, Fake.CaveKey));

    public void ClearBodies()
    {
        // Offsets added under a session are kept.
        Fake.PartyList.Clear();
        Fake.MonsterList.Clear();
    }

    // The MAP'S own state, so a test asserts on values: what it's showing, its geometry and what it drew.
    // rect is its global rectangle; show is its own vote on visibility.
    public string State()
    {
        var m   = _part.Map;
        var map = m.FindChild("Map", recursive: true, owned: false) as MinimapCanvas;
        var pins= m.FindChild("Pins", recursive: true, owned: false) as MinimapPins;
        var s   = m.Settings;
        // Stack is looked up among direct children only.
        var r   = (m.FindChild("Stack", recursive: false, owned: false) as Control).GetGlobalRect();

        return $"visible={(m.IsVisibleInTree() ? 1 : 0)} hidden_by_key={(_part.HiddenByKey ? 1 : 0)} shape={s.Shape} size={s.Size} corner={s.Corner} " +
               $"cells={s.Cells} monsters={(s.Monsters ? 1 : 0)} shown={(s.Shown ? 1 : 0)} diameter={m.Diameter} party_drawn={map?.PartyDrawn ?? -1} " +
               $"monsters_drawn={map?.MonstersDrawn ?? -1} pins=[{pins?.Drawn}] floor={m.Floor} place={m.PlaceText} features={(m.Features != null ? 1 : 0)} " +
               $"rect={Mathf.RoundToInt(r.Position.X)},{Mathf.RoundToInt(r.Position.Y)},{Mathf.RoundToInt(r.Size.X)},{Mathf.RoundToInt(r.Size.Y)}";
    }

    // The one real net read, with the local party laid on top as offsets.
    private sealed class HybridSource : IMapSource
    {
        private readonly NetMapSource _net;
        private readonly List<MapBody> _offsets;
        private readonly List<MapBody> _party = new();

        public HybridSource(NetMapSource net, List<MapBody> offsets)
        {
            _net = net;
            _offsets = offsets;
        }

        public bool   Ready       => _net.Ready;
        public uint   ZoneId      => _net.ZoneId;
        public string CaveKey     => _net.CaveKey;
        public int    SelfX       => _net.SelfX;
        public int    SelfY       => _net.SelfY;
        public byte   SelfFacing  => _net.SelfFacing;
        public IReadOnlyList<MapBody> Party    => _party;
        public IReadOnlyList<MapBody> Monsters => _net.Monsters;

        public void Poll()
        {
            // Polled first so SelfX, SelfY and CaveKey are current before the offsets are resolved
            // against them.
            _net.Poll();
            // Rebuilt on every Poll; without the clear, relayed and offset members would pile up
            // each frame.
            _party.Clear();
            _party.AddRange(_net.Party);                                           // the host's own relayed members
            foreach (var o in _offsets)                                            // plus ours, stamped with the same cave
            {
                _party.Add(o with { X = SelfX + o.X, Y = SelfY + o.Y, CaveKey = CaveKey });
            }
        }
    }
}
