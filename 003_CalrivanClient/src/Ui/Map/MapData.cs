using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using Calrivan.Client.Instance;
using Calrivan.Client.Ui.Map.Model;
using Calrivan.Client.World;
using Calrivan.Protocol;
using FileAccess = Godot.FileAccess;

namespace Calrivan.Client.Ui.Map;

/// <summary>
/// Which markers belong to the zone you are standing in, read once per zone and kept.
/// Dungeon instances read theirs from the instance's zone file; the open world from
/// the zone file and its layout.
/// </summary>
public sealed class MapData
{
    /// <summary>
    /// Used when the zone file's name contains none of the layout keys.
    /// </summary>
    public const string DefaultLayoutKey = "pilot";
    /// <summary>Most specific first: the first key contained in the name wins.</summary>
    static readonly string[] LayoutKeys = ["millbridge", "tardale", "pilot"];

    readonly Func<InstanceZones?> _zones;
    readonly ZoneFile? _zone;
    readonly string? _zonePath;
    /// <summary>
    /// Null results are cached as well, so a missing or unreadable zone is read only once. Nothing
    /// clears these caches.
    /// </summary>
    readonly Dictionary<uint, MapFeatures?> _cache = new();
    readonly Dictionary<string, MapFeatures?> _caves = new(System.StringComparer.Ordinal);

    public MapData(Func<InstanceZones?> zones, ZoneFile? zone = null, string? zonePath = null)
    {
        _zones = zones;
        _zone = zone;
        _zonePath = zonePath;
    }

    /// <param name="zoneId">0 is the open world; anything else a dungeon instance.</param>
    public MapFeatures? For(uint zoneId)
    {
        if (_cache.TryGetValue(zoneId, out var hit)) return hit;
        MapFeatures? built = null;
        try
        {
            // Zone 0 is the open world. An unknown instance id, or a call made before
            // InstanceZones exists, caches null for that id.
            built = zoneId == 0
                ? OpenWorld()
                : _zones() is { } zones && zones.Get(zoneId) is { } zone
                    ? MapFeatures.FromDungeon(zone.File)
                    : null;
        }
        catch (Exception e) when (Unreadable(e))
        {
            // Unreadable content costs the markers, not the minimap: the bodies still draw.
            GD.PushWarning($"map: zone {zoneId} unreadable: {e.Message}");
        }
        // The assignment yields built, so the cached value and the returned value are the same.
        return _cache[zoneId] = built;
    }

    /// <summary>
    /// The markers of a cave, from its own piece next to the zone file and its
    /// layout_{key}.json.
    /// </summary>
    public MapFeatures? ForCave(string key)
    {
        if (_caves.TryGetValue(key, out var hit)) return hit;
        MapFeatures? built = null;
        try
        {
            // Next to the zone file: the caves are this zone's.
            var zonePath = ZonePath();
            // GetDirectoryName returns null for a root path; "." is used then.
            var zone = zonePath is null ? null
                : Path.Combine(Path.GetDirectoryName(zonePath) ?? ".", ZoneFile.CaveFileName(key + ".json"));
            var layout = LayoutPath(key);
            if (zonePath is not null && File.Exists(zone) && FileAccess.FileExists(layout))
                built = MapFeatures.FromCave(File.ReadAllText(zone!), FileAccess.GetFileAsString(layout));
            else
                GD.PushWarning($"map: cave {key} has no zone piece or layout; the minimap draws bodies only");
        }
        catch (Exception e) when (Unreadable(e))
        {
            GD.PushWarning($"map: cave {key} unreadable: {e.Message}");
        }
        return _caves[key] = built;
    }

    /// <summary>
    /// Which map the zone file came from, by name: a name with its own layout reads
    /// that, else the first layout key it contains (town_tardale.json reads
    /// layout_tardale.json). A name that matches none falls back to the pilot map.
    /// </summary>
    public static string LayoutKeyOf(string zonePath)
    {
        var name = Path.GetFileNameWithoutExtension(zonePath);
        // An exact layout wins over a key match. town_tardale reads layout_town_tardale.json if it
        // exists, otherwise layout_tardale.json.
        if (FileAccess.FileExists(LayoutPath(name))) return name;
        foreach (var key in LayoutKeys)
            if (name.Contains(key, StringComparison.Ordinal)) return key;
        return DefaultLayoutKey;
    }

    static string LayoutPath(string key) => $"res://layout_{key}.json";

    string? ZonePath() => ZoneFile.Find(_zonePath, CozyKit.DataRoots());

    MapFeatures? OpenWorld()
    {
        var zonePath = ZonePath();
        var layoutPath = zonePath is null ? null : LayoutPath(LayoutKeyOf(zonePath));
        if (zonePath is null || layoutPath is null || !FileAccess.FileExists(layoutPath))
        {
            GD.PushWarning("map: no zone file or layout; the map draws bodies only");
            return null;
        }
        return MapFeatures.FromOpenWorld(File.ReadAllText(zonePath),
            FileAccess.GetFileAsString(layoutPath), _zone);
    }

    /// <summary>
    /// Other exception types propagate and cache nothing, so the next call tries again.
    /// </summary>
    static bool Unreadable(Exception e) => e is IOException or FormatException
        or InvalidOperationException or System.Text.Json.JsonException
        or KeyNotFoundException or IndexOutOfRangeException;
}
