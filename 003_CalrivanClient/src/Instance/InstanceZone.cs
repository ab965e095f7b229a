using System;
using System.Collections.Generic;
using Calrivan.Client.World;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Instance;

/// One loaded dungeon zone: its wire id (a stable hash of the content id), its content key,
/// its display name, and the parsed dungeon file.
public sealed record InstanceZone(uint Id, string Key, string Name, Protocol.DungeonFile File);

/// Every instance zone this client can stand in — built once at boot. Each known zone file is
/// found under the data roots and registered under the stable hash of its content id.
public sealed class InstanceZones
{
    /// <summary>
    /// Content key of the run-level zone. It is registered under the fixed DescentLevel.ZoneId, not
    /// under a hash like the static zones.
    /// </summary>
    public const string RunLevelKey = "descent";

    /// <summary>
    /// Set on the first read of Arenas together with _arenasTried, so the arena file is looked up
    /// once per instance. A missing or unreadable file stays null for good, and it warns only once.
    /// </summary>
    private Protocol.DescentArenas? _arenas;
    private bool _arenasTried;
    /// <summary>
    /// The last packet that built successfully. A failed build leaves it unchanged.
    /// </summary>
    private Protocol.RunLevelPacket? _levelPacket;

    /// Loads every known zone file; a missing file warns and an unreadable one logs an error,
    /// and either is skipped rather than crashing boot.
    public static InstanceZones Load()
    {
        var zones = new InstanceZones();
        foreach ((string id, string key, string name, string relativePath) in Known)
        {
            string? path = Protocol.DungeonFile.Find(relativePath, CozyKit.DataRoots());
            if (path == null)
            {
                Godot.GD.PushWarning($"instance: no dungeon file ({relativePath}); {id} loads empty");
                continue;
            }

            try
            {
                var file = Protocol.DungeonFile.Load(path);
                // Static zones are keyed by this hash, so lookups must hash the same content id,
                // as Rootcellar() does with "tardale:rootcellar".
                uint wireId = ContentId.Hash(id);
                zones._zones[wireId] = new InstanceZone(wireId, key, name, file);
                Godot.GD.Print($"instance: zone {path} ({file.Zone.Colliders.Length} colliders, {file.Dungeon.Rooms.Length} rooms)");
            }
            catch (Exception exception) when (
                exception is System.IO.IOException or FormatException or InvalidOperationException
                    or System.Text.Json.JsonException or ArgumentException or OverflowException
                    or System.Collections.Generic.KeyNotFoundException)
            {
                Godot.GD.PushError($"instance: dungeon file {path} unreadable: {exception.Message}");
            }
        }

        return zones;
    }

    public InstanceZone? Get(uint id)
        => _zones.TryGetValue(id, out var zone) ? zone : null;

    /// The zone a client renders for `(id, tier)`: the static file pinned to the shipped tier
    /// definition matching `tier` (none when no definition matches). The run level is returned
    /// as-is. Each per-tier copy is built once and cached; the shared zone is never mutated.
    public InstanceZone? For(uint id, byte tier)
    {
        InstanceZone? shared = Get(id);
        // The run level is rebuilt per packet, not per tier, so it is never pinned or cached here.
        if (shared == null || id == Protocol.DescentLevel.ZoneId)
        {
            return shared;
        }

        // One copy per (zone, tier), never evicted, so repeat calls for a tier get the same
        // instance.
        if (_runs.TryGetValue((id, tier), out InstanceZone? pinned))
        {
            return pinned;
        }

        DungeonTierDef? selected = null;
        // There is no break, so if several definitions share a tier the last one wins. If none
        // matches, selected stays null and null is passed to At.
        foreach (DungeonTierDef def in HgContent.DungeonTiers(HgContent.Shipped, id))
        {
            if (def.Tier == tier)
            {
                selected = def;
            }
        }

        // The with-expression copies the record, so the shared zone in _zones keeps its original
        // File.
        pinned = shared with { File = shared.File.At(selected) };
        _runs[(id, tier)] = pinned;
        return pinned;
    }

    public ZoneData? ZoneFor(uint id) => Get(id)?.File.Zone;

    /// The level the last run packet built (null until one arrives, when the arena file is
    /// missing, or when the packet failed to build).
    public Protocol.DescentLevel? Level { get; private set; }

    /// The 0-based run depth of that level.
    public byte Depth => _levelPacket?.Depth ?? (byte)0;

    /// How many distinct levels this client has built: a re-sent identical packet builds none.
    public int LevelBuilds { get; private set; }

    /// The downloaded arena catalog, loaded once for run levels.
    public Protocol.DescentArenas? Arenas
    {
        get
        {
            if (_arenasTried)
            {
                return _arenas;
            }

            _arenasTried = true;
            string? path = Protocol.DungeonFile.Find("data/descent/arenas/rootcellar.json", CozyKit.DataRoots());
            if (path == null)
            {
                Godot.GD.PushWarning("instance: no descent arena file (data/descent/arenas/rootcellar.json); run levels load empty");
                return null;
            }

            try
            {
                _arenas = Protocol.DescentArenas.Load(path);
            }
            catch (Exception exception) when (
                exception is System.IO.IOException or FormatException or System.Text.Json.JsonException or ArgumentException)
            {
                Godot.GD.PushError($"instance: descent arena file {path} unreadable: {exception.Message}");
            }

            return _arenas;
        }
    }

    /// The level zone a run packet builds.
    public ZoneData? RunZoneFor(Protocol.RunLevelPacket packet) => RunLevel(in packet)?.File.Zone;

    /// The run level as a registered instance zone, rebuilt only when the packet's mechanical
    /// fields differ from the held one. A missing arena catalog yields null; a packet that fails
    /// to build logs, drops the held level, and yields null.
    public InstanceZone? RunLevel(in Protocol.RunLevelPacket packet)
    {
        // Both checks are needed. After a failed build the zone is removed but _levelPacket still
        // holds the older packet, so an identical packet must rebuild rather than return nothing.
        if (_levelPacket is { } current && Same(current, packet)
            && Get(Protocol.DescentLevel.ZoneId) is { } existing)
        {
            return existing;
        }

        // Without arenas this returns before touching Level or the registered zone, so a
        // previously built level stays held.
        Protocol.DescentArenas? arenas = Arenas;
        if (arenas == null)
        {
            return null;
        }

        try
        {
            Level = Protocol.DescentLevel.Build(packet, arenas);
        }
        catch (FormatException exception)
        {
            Godot.GD.PushError($"instance: run level {packet.InstanceId} does not build: {exception.Message}");
            Level = null;
            // Dropping the zone means Get and For stop serving the stale level, and the next
            // packet is built afresh.
            _zones.Remove(Protocol.DescentLevel.ZoneId);
            return null;
        }

        // This is reached only after a successful build, so LevelBuilds counts distinct successful
        // builds.
        _levelPacket = packet;
        LevelBuilds++;
        var zone = new InstanceZone(Protocol.DescentLevel.ZoneId, RunLevelKey, "Rootcellar", Level.File);
        // This overwrites the previous run level in place. There is only ever one run-level zone.
        _zones[Protocol.DescentLevel.ZoneId] = zone;
        Godot.GD.Print($"instance: run level depth {packet.Depth} {RunLevelArt.Text(packet, arenas)} ({Level.File.Zone.Colliders.Length} colliders)");
        return zone;
    }

    /// The held level's decoded arena pieces for the cave to mount (empty before a packet lands).
    public RunLevelArtPiece[] LevelArt()
        => Level is { } level && Arenas is { } arenas
            ? RunLevelArt.Pieces(level, arenas)
            : [];

    /// The held packet's text for the HUD, or "-" before one lands.
    public string PacketText()
        => _levelPacket is { } packet && Arenas is { } arenas ? RunLevelArt.Text(packet, arenas) : "-";

    /// Compares the mechanical fields only: instance, depth, and pieces.
    private static bool Same(in Protocol.RunLevelPacket a, in Protocol.RunLevelPacket b)
    {
        // Count is compared first, so the loop reads only indices below both counts. Entries past
        // Count never affect the comparison.
        if (a.InstanceId != b.InstanceId || a.Depth != b.Depth || a.Count != b.Count)
        {
            return false;
        }

        for (int i = 0; i < a.Count; i++)
        {
            if (a.Pieces[i] != b.Pieces[i])
            {
                return false;
            }
        }

        return true;
    }

    private readonly Dictionary<uint, InstanceZone> _zones = [];
    private readonly Dictionary<(uint, byte), InstanceZone> _runs = [];

    /// Every static zone this client knows: content id, content key, display name, file path.
    private static readonly (string Id, string Key, string Name, string Path)[] Known =
    [
        ("tardale:rootcellar", "rootcellar", "Rootcellar", "data/zones/rootcellar.json"),
        ("tardale:sunken_mine", "sunken_mine", "Sunken Mine", "data/zones/sunken_mine.json"),
        ("tardale:drowned_crypt", "drowned_crypt", "Drowned Crypt", "data/zones/drowned_crypt.json"),
    ];
}
