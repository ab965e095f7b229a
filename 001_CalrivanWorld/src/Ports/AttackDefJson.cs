namespace Calrivan.World.Ports;

using System.Text.Json;
using Obririx.Sim.Kernel;

/// <summary>The keys of a monster attack object in the packs and the parsers for its shape, its optional flags and its optional
/// <c>surface</c>.</summary>
internal static class AttackDefJson
{
    /// <summary>Every key a monster attack object takes, in canonical order.</summary>
    public static readonly string[] Keys =
        ["id", "clip", "telegraph_ticks", "recover_ticks", "shape", "near_mm", "far_mm", "radius_mm", "damage_percent", "dryrot", "thrown", "repeats",
            "surface", "trigger_mm", "cooldown_ticks", "active_ticks", "unguardable", "big", "token", "token_cost",
            "end_pose_ticks", "track_deg_s", "sweep", "travel_mm"];

    /// <summary>A shape's enum from its spelling (<c>lane</c>, <c>cone</c>, <c>pool</c>, <c>wide_cone</c>); any other spelling throws.</summary>
    public static StrikeShape ParseShape(string id, string shape) => shape switch
    {
        "lane" => StrikeShape.Lane,
        "cone" => StrikeShape.Cone,
        "pool" => StrikeShape.Pool,
        "wide_cone" => StrikeShape.WideCone,
        _ => throw new System.FormatException($"attack {id}: unknown shape '{shape}' (lane, cone, pool, wide_cone)"),
    };

    /// <summary>An optional flag: <c>false</c> unless declared, and only <c>true</c>/<c>false</c> when declared.</summary>
    public static bool Bool(JsonElement e, string id, string name)
    {
        // Absent means false, but a present key must hold a JSON boolean, so a string "true" or a
        // number throws instead of being coerced.
        if (!e.TryGetProperty(name, out var v)) return false;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new System.FormatException($"attack {id}: {name} must be true or false"),
        };
    }

    /// <summary>An absent <c>surface</c> means the attack lays none; present, it must be an object with a known type and shape.</summary>
    public static SurfaceSpec ParseSurface(JsonElement e, string id)
    {
        // An absent key yields the default SurfaceSpec, not an error; only a present but malformed
        // surface throws.
        if (!e.TryGetProperty("surface", out var s)) return default;
        if (s.ValueKind != JsonValueKind.Object) throw new System.FormatException($"attack {id}: surface must be an object");
        DefJson.Only(s, "type", "shape", "size_mm", "duration_ticks");
        // The type is checked before the shape, so an object wrong in both reports the type.
        var type = DefJson.Str(s, "type") switch
        {
            "tar" => SurfaceType.Tar,
            "fire" => SurfaceType.Fire,
            "water" => SurfaceType.Water,
            "rot" => SurfaceType.Rot,
            var other => throw new System.FormatException($"attack {id}: unknown surface type '{other}' (tar, fire, water, rot)"),
        };
        // Surface shapes are their own set, apart from strike shapes: only lane and circle, so
        // "cone" or "pool" throw here.
        var shape = DefJson.Str(s, "shape") switch
        {
            "lane" => SurfaceShape.Lane,
            "circle" => SurfaceShape.Circle,
            var other => throw new System.FormatException($"attack {id}: unknown surface shape '{other}' (lane, circle)"),
        };
        // size_mm is read with no fallback, while duration_ticks falls back to 0.
        return new SurfaceSpec(type, shape, DefJson.Int(s, "size_mm"), DefJson.Int(s, "duration_ticks", 0));
    }
}
