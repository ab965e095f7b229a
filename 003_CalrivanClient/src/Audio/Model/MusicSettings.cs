/*
 * Reads a music configuration JSON into immutable records, tracks which zone the player is in from
 * a distance reading, and maps an intensity value to a decibel level along a piecewise-linear
 * curve. MusicSettings.Parse walks the root object, reads the required blocks with GetProperty and
 * each number through PieceMix.F, and fills the optional indoor and near-point data through two
 * helpers. ZoneTracker keeps its zone between Update calls, so each result depends on the readings
 * that came before it. MixCurve sorts its points once when it is built and then answers each
 * lookup by scanning them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Calrivan.Client.Audio.Model;

/// <summary>The sidechain compressor settings (music.json sidechain), keyed from <see cref="FromBus"/>.</summary>
public sealed record SidechainConfig(
    string FromBus,
    float ThresholdDb,
    float Ratio,
    float AttackUs,
    float ReleaseMs);

/// <summary>Indoor is a filter + a gain step (music.json indoor).</summary>
public sealed record IndoorConfig(
    IReadOnlyList<string> Zones,
    float CutoffHz,
    float GainDb,
    float FadeBars);

/// <summary>The parsed music.json: the loop pieces, the zone rule, the intensity and danger
/// weights, the sidechain window, the telegraph duck, the indoor filter and the near points.</summary>
public sealed record MusicSettings(
    float VolumeDb,
    IReadOnlyList<string> Pieces,
    string TownZone,
    float TownRadiusM,
    float HysteresisM,
    float SwitchFadeBeats,
    IntensityConfig Intensity,
    SidechainConfig Sidechain,
    float TelegraphDuckDb,
    DangerConfig Danger)
{
    /// <summary>Zone -> [(intensity, db)] points; empty when the file has none.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<(float Intensity, float Db)>> NearPoints { get; init; } =
        new Dictionary<string, IReadOnlyList<(float, float)>>(StringComparer.Ordinal);

    /// <summary>Null when the file has no indoor block (the filter just stays out).</summary>
    public IndoorConfig? Indoor { get; init; }

    /// <summary>
    /// Malformed JSON throws from JsonDocument.Parse, and any missing required property makes
    /// GetProperty throw. A string entry that is JSON null becomes "".
    /// </summary>
    public static MusicSettings Parse(string json)
    {
        // The document is disposed at the end of Parse, so every value is read out into strings,
        // floats and new collections before the method returns.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var pieces = new List<string>();
        foreach (var el in root.GetProperty("pieces").EnumerateArray())
            pieces.Add(el.GetString() ?? "");

        var intensity = root.GetProperty("intensity");
        // The indexer assignment means a zone name that appears twice keeps its last value. The
        // danger zones below follow the same rule.
        var zones = new Dictionary<string, float>(StringComparer.Ordinal);
        foreach (var zone in intensity.GetProperty("zones").EnumerateObject())
            zones[zone.Name] = zone.Value.GetSingle();

        var danger = root.GetProperty("danger");
        var dangerZones = new Dictionary<string, float>(StringComparer.Ordinal);
        foreach (var zone in danger.GetProperty("zones").EnumerateObject())
            dangerZones[zone.Name] = zone.Value.GetSingle();

        var sidechain = root.GetProperty("sidechain");
        var zoning = root.GetProperty("zoning");

        return new MusicSettings(
            VolumeDb: PieceMix.F(root, "volume_db"),
            Pieces: pieces,
            TownZone: zoning.GetProperty("town").GetString() ?? "town",
            TownRadiusM: PieceMix.F(zoning, "town_radius_m"),
            HysteresisM: PieceMix.F(zoning, "hysteresis_m"),
            SwitchFadeBeats: PieceMix.F(root, "switch_fade_beats"),
            Intensity: new IntensityConfig(
                PerTarget: PieceMix.F(intensity, "per_target"),
                NearM: PieceMix.F(intensity, "near_m"),
                FarM: PieceMix.F(intensity, "far_m"),
                Boss: PieceMix.F(intensity, "boss"),
                Hit: PieceMix.F(intensity, "hit"),
                HitDecayS: PieceMix.F(intensity, "hit_decay_s"),
                AttackS: PieceMix.F(intensity, "attack_s"),
                HoldS: PieceMix.F(intensity, "hold_s"),
                ReleaseS: PieceMix.F(intensity, "release_s"),
                Zones: zones),
            Sidechain: new SidechainConfig(
                FromBus: sidechain.GetProperty("from_bus").GetString() ?? "WorldEffects",
                ThresholdDb: PieceMix.F(sidechain, "threshold_db"),
                Ratio: PieceMix.F(sidechain, "ratio"),
                AttackUs: PieceMix.F(sidechain, "attack_us"),
                ReleaseMs: PieceMix.F(sidechain, "release_ms")),
            TelegraphDuckDb: PieceMix.F(root, "telegraph_duck_db"),
            Danger: new DangerConfig(
                Zones: dangerZones,
                Camp: PieceMix.F(danger, "camp"),
                CampRadiusM: PieceMix.F(danger, "camp_radius_m"),
                PerAware: PieceMix.F(danger, "per_aware"),
                AwareM: PieceMix.F(danger, "aware_m"),
                Cap: PieceMix.F(danger, "cap"),
                FadeS: PieceMix.F(danger, "fade_s"),
                LeaveHoldS: PieceMix.F(danger, "leave_hold_s")))
        {
            // These two are init properties rather than constructor parameters, so they are set in
            // the object initializer after construction.
            Indoor = ParseIndoor(root),
            NearPoints = ParseNearPoints(root),
        };
    }

    private static IndoorConfig? ParseIndoor(JsonElement r)
    {
        // A missing indoor block yields null. If the block is present, its zones array and its
        // three numbers are required.
        if (!r.TryGetProperty("indoor", out var indoor)) return null;
        var zones = new List<string>();
        foreach (var el in indoor.GetProperty("zones").EnumerateArray())
            zones.Add(el.GetString() ?? "");
        return new IndoorConfig(zones, PieceMix.F(indoor, "cutoff_hz"), PieceMix.F(indoor, "gain_db"),
            PieceMix.F(indoor, "fade_bars"));
    }

    private static Dictionary<string, IReadOnlyList<(float, float)>> ParseNearPoints(JsonElement r)
    {
        var points = new Dictionary<string, IReadOnlyList<(float, float)>>(StringComparer.Ordinal);
        // A missing near_points block returns the empty dictionary, which matches the property's
        // default.
        if (!r.TryGetProperty("near_points", out var near)) return points;
        foreach (var zone in near.EnumerateObject())
        {
            var list = new List<(float, float)>();
            foreach (var point in zone.Value.EnumerateArray())
                list.Add((point[0].GetSingle(), point[1].GetSingle()));
            points[zone.Name] = list;
        }
        return points;
    }
}

public sealed class ZoneTracker(string town, string wilds, float radiusM, float hysteresisM)
{
    private readonly string _town = town, _wilds = wilds;
    private readonly float _radius = radiusM, _band = hysteresisM;

    /// <summary>Current zone; "" until the first reading resolves one. Hysteresis:
    /// back to town inside the radius, out to the wilds only once past radius + hysteresis, so the
    /// zone does not flap at the edge.</summary>
    public string Zone { get; private set; } = "";

    public string Update(float? hearthDistanceM)
    {
        // No reading: keep the last resolved zone.
        if (hearthDistanceM is not { } d) return Zone;
        // Example with radius 50 and band 10, starting from "": a reading of 55 reaches the third
        // branch and picks wilds because 55 is not below 50. A reading of 45 then switches to
        // town. A later 55 stays town because it is not above 60, and only 61 goes back to wilds.
        // With no zone yet, the first two branches cover readings below 50 and above 60, so the
        // third branch only sees readings from 50 to 60.
        if (Zone != _town && d < _radius) Zone = _town;
        else if (Zone != _wilds && d > _radius + _band) Zone = _wilds;
        else if (Zone.Length == 0) Zone = d < _radius ? _town : _wilds;
        return Zone;
    }
}

/// <summary>intensity -> db piecewise-linear over sorted points, clamped at both ends.</summary>
public sealed class MixCurve
{
    /// <summary>
    /// Sorted ascending by key and non-empty once the constructor finishes.
    /// </summary>
    private readonly (float Key, float Db)[] _points;

    public MixCurve(IEnumerable<(float Key, float Db)> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        // OrderBy is a stable sort, so points with equal keys keep their input order.
        _points = points.OrderBy(p => p.Key).ToArray();
        if (_points.Length == 0) throw new ArgumentException("a curve needs at least one point", nameof(points));
    }

    public IReadOnlyList<(float Key, float Db)> Points => _points;

    public float DbAt(float intensity)
    {
        // Clamps at the low end: any intensity at or below the first key gets the first point's
        // db.
        if (intensity <= _points[0].Key) return _points[0].Db;
        for (int i = 1; i < _points.Length; i++)
        {
            (float key, float db) = _points[i];
            // Stops at the first point whose key is at or above the intensity, so the segment used
            // is (i-1, i).
            if (!(intensity > key))
            {
                (float k0, float d0) = _points[i - 1];
                // Example with points (0,-20) and (1,-8): an intensity of 0.25 gives -20 + 12 ×
                // 0.25 = -17. When two keys are equal, the later point's db is returned, which
                // makes a step and avoids dividing by zero.
                return key <= k0 ? db : d0 + (db - d0) * (intensity - k0) / (key - k0);
            }
        }
        // Clamps at the high end: an intensity past the last key gets the last point's db.
        return _points[_points.Length - 1].Db;
    }
}
