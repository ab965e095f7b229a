/*
 * Loads the combat-feel tuning from a JSON resource once, caches it, and falls back to built-in
 * defaults when the file is absent or fails to parse. Parse starts from an instance whose maps and
 * properties already hold defaults, then overwrites only what the JSON supplies, so a partial file
 * keeps every default it leaves out. Sections are read in a fixed order: the hitstop map before
 * profiles, because Standard copies it, and materials before species, because species must name a
 * known material. Callers then query the result by key for hitstop, shake, burst, flinch, impact
 * material and camera kick.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Calrivan.Client.Game;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

/// <summary>The combat-feel tuning, from <c>res://combat/hit_feel.json</c>.</summary>
public sealed class HitFeel
{
    public const string Path = "res://combat/hit_feel.json";
    /// <summary>
    /// Keys into the hitstop map and the burst map; both keys exist in the built-in defaults below.
    /// </summary>
    public const string CritHitstop = "crit";
    public const string OthersBurst = "others";

    /// <summary>
    /// Filled by the first Load call; later calls return the same instance without rereading the
    /// file.
    /// </summary>
    static HitFeel? s_loaded;

    /// <summary>
    /// Field initializers have already run, so Standard here is a copy of the default hitstop map;
    /// this gives Default a Standard profile even though Parse never runs for it.
    /// </summary>
    HitFeel()
    {
        _profiles[HitstopProfile.Standard] = StandardTune();
    }

    public static HitFeel Load()
    {
        if(s_loaded != null) return s_loaded;
        // Only these exception kinds fall back to defaults: bad JSON, bad or out-of-range values,
        // wrong element kinds, a missing required property, or an unknown name. Any other
        // exception propagates.
        try
        {
            // A missing file is not an error and silently yields the defaults.
            s_loaded = Godot.FileAccess.FileExists(Path) ? Parse(Godot.FileAccess.GetFileAsString(Path)) : Default;
        }
        catch(Exception e)when(e is JsonException or FormatException or InvalidOperationException or
                                   KeyNotFoundException)
        {
            GD.PushError($"hit feel: {Path}: {e.Message}; using the defaults");
            s_loaded = Default;
        }
        return s_loaded;
    }

    /// <summary>
    /// One shared instance with no file data, used both as the fallback and as the result when the
    /// file is missing.
    /// </summary>
    public static HitFeel Default { get; } = new();

    public static HitFeel Parse(string json)
    {
        var f = new HitFeel();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Milliseconds become seconds; for example, "heavy": 55 is stored as 0.055. This must come
        // before Profiles, which snapshots this map into Standard.
        Floats(root, "hitstop_ms", f._hitstop, 1.0f / 1000.0f);
        f.Profiles(root);
        // Case-insensitive match; an unknown name throws, and Load then uses the defaults. When
        // absent, Scope keeps the enum's default value.
        if(root.TryGetProperty("hitstop_scope", out var scope))
            f.Scope = Enum.TryParse<HitstopScope>(scope.GetString(), true, out var s)
                          ? s
                          : throw new FormatException("hitstop_scope: unknown scope '" + scope.GetString() + "'");
        Floats(root, "shake_m", f._shake, 1.0f);
        Floats(root, "burst_scale", f._burst, 1.0f);
        if(root.TryGetProperty("kick", out var kick))
        {
            f.KickMinDamage = (int)Num(kick, "min_damage", f.KickMinDamage);
            // Full is forced at least one above min so KickFor never divides by zero; for example,
            // min 20 and full 10 become full 21.
            f.KickFullDamage = Math.Max((int)Num(kick, "full_damage", f.KickFullDamage), f.KickMinDamage + 1);
            f.KickMinM = Num(kick, "min_m", f.KickMinM);
            f.KickMaxM = Num(kick, "max_m", f.KickMaxM);
            // Each fallback is the current value converted back to ms, so an absent key keeps the
            // default. The result is floored at 1 ms.
            f.KickRiseS = Math.Max(Num(kick, "rise_ms", f.KickRiseS * 1000.0f) / 1000.0f, 0.001f);
            f.KickReturnS = Math.Max(Num(kick, "return_ms", f.KickReturnS * 1000.0f) / 1000.0f, 0.001f);
        }
        if(root.TryGetProperty("flinch", out var fl))
        {
            f.FlinchRiseS = Math.Max(Num(fl, "rise_ms", f.FlinchRiseS * 1000.0f) / 1000.0f, 0.001f);
            f.FlinchReturnS = Math.Max(Num(fl, "return_ms", f.FlinchReturnS * 1000.0f) / 1000.0f, 0.001f);
            // Only object-valued children are flinch kinds, so the numeric rise_ms and return_ms
            // entries in the same object are skipped. A kind missing tilt or push gets 0.
            foreach(var kind in fl.EnumerateObject())
                if(kind.Value.ValueKind == JsonValueKind.Object)
                    f._flinch[kind.Name] = new(Num(kind.Value, "tilt_deg", 0.0f), Num(kind.Value, "push_m", 0.0f));
        }
        f.WhooshLeadFrames = (int)Num(root, "swing_whoosh_lead_frames", f.WhooshLeadFrames);
        if(root.TryGetProperty("predicted_contact", out var pr))
            f.PredictMaxRttMs = (int)Num(pr, "max_rtt_ms", f.PredictMaxRttMs);
        if(root.TryGetProperty("rumble", out var rumble)) f.Rumble = RumbleTune.Parse(rumble);
        if(root.TryGetProperty("outcomes", out var outcomes))
        {
            f.Outcomes = HitOutcomes.Parse(outcomes);
            // HitOutcomes holds no material, so the kill pop is read here.
            if(outcomes.TryGetProperty("kill", out var kill) && kill.TryGetProperty("pop", out var pop))
                f.KillPop = Material(pop, string.Empty);
        }
        if(root.TryGetProperty("materials", out var materials))
            foreach(var m in materials.EnumerateObject())
                f._materials[m.Name] = Material(m.Value, "monster_hit");
        if(root.TryGetProperty("species", out var species))
            foreach(var s in species.EnumerateObject())
            {
                // A species without a material is flesh. The name must already be in the map, from
                // the defaults or the materials section read just above.
                var material = s.Value.TryGetProperty("material", out var mat) ? mat.GetString() ?? "flesh" : "flesh";
                if(!f._materials.ContainsKey(material))
                    throw new FormatException($"species {s.Name}: unknown material '{material}'");
                f._species[s.Name] = (material, Num(s.Value, "flinch_scale", 1.0f));
            }
        return f;
    }

    /// <summary>How the hitstop depth depends on contact speed.</summary>
    public HitstopScope Scope { get; private set; }

    /// <summary>The hitstop tuning for a contact profile; anything unmapped is Standard.</summary>
    public HitstopTune Hitstop(HitstopProfile profile) =>
        _profiles.GetValueOrDefault(profile) ?? _profiles[HitstopProfile.Standard];

    /// <summary>Standard reads the top-level hitstop map.</summary>
    HitstopTune StandardTune() => new(new(_hitstop, StringComparer.Ordinal), 0.0f, 0.0f);

    /// <summary>Named profiles extend Standard field-by-field and may chain to another profile.</summary>
    void Profiles(JsonElement root)
    {
        // This rebuilds Standard from the map as Parse left it. StandardTune copies the map, so
        // the profile no longer tracks later changes.
        _profiles[HitstopProfile.Standard] = StandardTune();
        if(!root.TryGetProperty("hitstop_profiles", out var profiles)) return;
        foreach(var p in profiles.EnumerateObject())
        {
            // Non-object entries are skipped without error.
            if(p.Value.ValueKind != JsonValueKind.Object) continue;
            // Underscores are stripped and case is ignored, so a snake_case JSON name can match a
            // PascalCase enum member.
            if(!Enum.TryParse<HitstopProfile>(p.Name.Replace("_", ""), true, out var key))
                throw new FormatException("hitstop_profiles: unknown profile '" + p.Name + "'");
            // The resolver only sees profiles already built, meaning Standard and those earlier in
            // the file. A name defined later, or an unknown one, resolves to null.
            _profiles[key] = HitstopTune.Parse(p.Value, name =>
                Enum.TryParse<HitstopProfile>(name.Replace("_", ""), true, out var k)
                    ? _profiles.GetValueOrDefault(k) : null);
        }
    }

    /// <summary>World shake amplitude, metres.</summary>
    public float Shake(string key) => _shake.GetValueOrDefault(key);

    /// <summary>A cast's size factor; unknown kinds are a standard burst.</summary>
    public float BurstScale(string key) => _burst.GetValueOrDefault(key, 1.0f);

    /// <summary>
    /// Each colour is built from the three tuple components held in Outcomes.
    /// </summary>
    public Color CritColour => new(Outcomes.CritColour.Item1, Outcomes.CritColour.Item2, Outcomes.CritColour.Item3);
    public Color CounterColour =>
        new(Outcomes.CounterColour.Item1, Outcomes.CounterColour.Item2, Outcomes.CounterColour.Item3);

    /// <summary>The reaction a hit makes on its victim (zero tilt for a kind with no entry).</summary>
    public FlinchShape Flinch(BlowKind kind) => _flinch.GetValueOrDefault(Key(kind)) ?? new(0.0f, 0.0f);

    /// <summary>The impact material for a target's species, with that species' flinch scale. Unknown
    /// species read as <c>default</c>, then as flesh at scale 1.</summary>
    public (ImpactMaterial Material, float FlinchScale) ForSpecies(string species)
    {
        // The lookup order is the species itself, then the "default" row, then flesh at scale 1.
        if(!_species.TryGetValue(species, out var row) && !_species.TryGetValue("default", out row))
            row = ("flesh", 1.0f);
        // A row naming a material absent from the map falls back to flesh. Flesh is always
        // present, because loading only adds or replaces materials.
        return (_materials.GetValueOrDefault(row.Material) ?? _materials["flesh"], row.FlinchScale);
    }

    /// <summary>The impact material for a surface, by what the surface is made of.</summary>
    public ImpactMaterial ForSurface(SurfaceMaterial material) => _materials[material switch
    {
        SurfaceMaterial.Wood => "arrow_wood",
        SurfaceMaterial.Earth => "arrow_earth",
        _ => "arrow_stone",
    }];

    /// <summary>A camera kick, metres, for a confirmed hit of this damage: zero below the floor,
    /// and a straight ramp up to the full kick at the full damage.</summary>
    public float KickFor(int damage)
    {
        // With the defaults 15/35 and 0.10/0.22 m, damage 14 gives 0 and damage 15 jumps straight
        // to 0.10. Damage 25 gives t = 10/20 = 0.5, so 0.16. Anything from 35 up clamps to 0.22.
        if(damage < KickMinDamage) return 0.0f;
        var t = Math.Clamp((float)(damage - KickMinDamage) / (KickFullDamage - KickMinDamage), 0.0f, 1.0f);
        return KickMinM + (KickMaxM - KickMinM) * t;
    }

    /// <summary>The json key of a blow kind — the <see cref="_flinch"/> and <see cref="_burst"/> keys.</summary>
    public static string Key(BlowKind kind) => kind switch
    {
        BlowKind.Heavy => "heavy",
        BlowKind.Chop => "chop",
        BlowKind.Other => "other",
        _ => "light",
    };

    // ---- reader --------------------------------------------------------------------------

    static ImpactMaterial Material(JsonElement v, string sound)
    {
        // The colour is required and is read as a three-element array; a missing property throws
        // KeyNotFoundException, which Load catches.
        var c = v.GetProperty("colour");
        // When speed is an array, its first and second elements replace the 2.5 and 5.0 defaults.
        // The lifetime is read in ms and stored in seconds.
        var speed = v.TryGetProperty("speed", out var sp) ? sp : default;
        return new(
            new(c[0].GetSingle(), c[1].GetSingle(), c[2].GetSingle()),
            (int)Num(v, "count", 18.0f),
            Num(v, "size_m", 0.09f),
            Num(v, "stretch", 1.0f),
            speed.ValueKind == JsonValueKind.Array ? speed[0].GetSingle() : 2.5f,
            speed.ValueKind == JsonValueKind.Array ? speed[1].GetSingle() : 5.0f,
            Num(v, "gravity", 9.0f),
            Num(v, "life_ms", 350.0f) / 1000.0f,
            v.TryGetProperty("sound", out var s) ? s.GetString() ?? sound : sound);
    }

    /// <summary>
    /// An absent section leaves the defaults unchanged. Each entry adds or overwrites one key, and
    /// a non-number value throws InvalidOperationException.
    /// </summary>
    static void Floats(JsonElement r, string name, Dictionary<string, float> into, float scale)
    {
        if(!r.TryGetProperty(name, out var obj)) return;
        foreach(var p in obj.EnumerateObject()) into[p.Name] = p.Value.GetSingle() * scale;
    }

    /// <summary>
    /// Unlike Floats, a wrong-kind value here silently takes the fallback instead of throwing.
    /// </summary>
    static float Num(JsonElement o, string name, float fallback) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : fallback;

    /// <summary>
    /// Default hitstop durations, in seconds.
    /// </summary>
    readonly Dictionary<string, float> _hitstop = new(StringComparer.Ordinal)
    {
        ["light"] = 0.025f, ["heavy"] = 0.055f, ["chop"] = 0.065f, ["kill"] = 0.070f, ["hurt"] = 0.0f,
        ["perfect_guard"] = 0.200f, ["arrow"] = 0.020f, ["true_shot"] = 0.020f, ["counter"] = 0.090f,
        ["crit"] = 0.010f
    };
    readonly Dictionary<HitstopProfile, HitstopTune> _profiles = new();
    readonly Dictionary<string, float> _shake = new(StringComparer.Ordinal)
    {
        ["light"] = 0.05f, ["heavy"] = 0.10f, ["chop"] = 0.12f, ["kill"] = 0.12f,
        ["hurt"] = 0.06f, ["guarded"] = 0.05f, ["down"] = 0.15f, ["perfect_guard"] = 0.08f,
        ["arrow"] = 0.04f, ["arrow_kill"] = 0.08f, ["bow_release"] = 0.025f
    };
    /// <summary>
    /// Tilt in degrees and push in metres, keyed by the strings Key returns.
    /// </summary>
    readonly Dictionary<string, FlinchShape> _flinch = new(StringComparer.Ordinal)
    {
        ["light"] = new(6.0f, 0.05f), ["heavy"] = new(10.0f, 0.09f), ["chop"] = new(12.0f, 0.11f),
        ["other"] = new(5.0f, 0.04f),
    };
    readonly Dictionary<string, float> _burst = new(StringComparer.Ordinal)
    {
        ["light"] = 1.0f, ["heavy"] = 1.45f, ["chop"] = 1.45f, ["other"] = 0.8f, ["others"] = 0.5f
    };
    /// <summary>
    /// The colour, count, size, stretch, speed pair, gravity, life in seconds and sound, in the
    /// order Material builds them.
    /// </summary>
    readonly Dictionary<string, ImpactMaterial> _materials = new(StringComparer.Ordinal)
    {
        ["flesh"] = new(new(1.0f, 0.85f, 0.55f), 18, 0.09f, 1.0f, 2.5f, 5.0f, 9.0f, 0.35f, "monster_hit"),
        ["arrow_stone"] = new(new(0.66f, 0.64f, 0.60f), 10, 0.06f, 1.0f, 1.5f, 3.5f, 12.0f, 0.40f,
                              "impact_stone"),
        ["arrow_wood"] = new(new(0.70f, 0.52f, 0.32f), 9, 0.08f, 0.5f, 1.5f, 3.2f, 14.0f, 0.45f, "impact_wood"),
        ["arrow_earth"] = new(new(0.58f, 0.48f, 0.36f), 12, 0.10f, 1.0f, 0.6f, 1.6f, 2.0f, 0.65f, "impact_earth"),
    };
    /// <summary>Species → (material, flinch scale).</summary>
    readonly Dictionary<string, (string Material, float FlinchScale)> _species = new(StringComparer.Ordinal);

    /// <summary>The killing blow's pop, set by the loader from outcomes.kill.pop.</summary>
    public ImpactMaterial KillPop { get; private set; } = new(new(1, 1, 1), 12, 0.16f, 1.0f, 3.5f, 6.5f, 0, 0.12f, "");

    /// <summary>
    /// Default kick ramp, used unless the kick section overrides it. The rise and return times are
    /// in seconds.
    /// </summary>
    public int KickMinDamage { get; private set; } = 15;
    public int KickFullDamage { get; private set; } = 35;
    public float KickMinM { get; private set; } = 0.100f;
    public float KickMaxM { get; private set; } = 0.220f;
    public float KickRiseS { get; private set; } = 0.030f;
    public float KickReturnS { get; private set; } = 0.180f;

    /// <summary>The reaction's rise, ease-out quadratic — fast (a flinch is felt before it is seen).</summary>
    public float FlinchRiseS { get; private set; } = 0.035f;

    /// <summary>The reaction's return, smoothstep — slower at the ends, so the body settles.</summary>
    public float FlinchReturnS { get; private set; } = 0.170f;

    /// <summary>
    /// Defaults to 4 and is replaced only by a numeric swing_whoosh_lead_frames value at the top
    /// level.
    /// </summary>
    public int WhooshLeadFrames { get; private set; } = 4;

    /// <summary>The largest round-trip at which contact is still predicted.</summary>
    public int PredictMaxRttMs { get; private set; } = 220;

    /// <summary>The outcome reactions' tuning (hit_feel.json `outcomes`).</summary>
    public HitOutcomes Outcomes { get; private set; } = HitOutcomes.Default;

    /// <summary>The controller's tuning (hit_feel.json `rumble`).</summary>
    public RumbleTune Rumble { get; private set; } = RumbleTune.None;
}
