using System.Collections.Generic;
using System.Text.Json;

namespace Calrivan.Client.Audio.Model;

// One stem line of a .hgmix together with its scheduling curve.
public sealed record StemMix(
    string Name, string Role, string File, MixCurve Curve,
    bool Motif, bool Rests = true, bool Alternate = false)
{
    // Night level in dB. 0 = unset.
    public float NightDb { get; init; }

    // Optional "near" link: the named stem and its own curve.
    // Empty / null when the stem has no "near" entry.
    public string NearTo { get; init; } = "";
    public MixCurve? Near { get; init; }

    internal static StemMix Parse(string name, JsonElement v)
    {
        MixCurve? near = null;
        string nearTo = "";
        // Once "near" is present, both "to" and "curve" are required and throw when missing.
        if (v.TryGetProperty("near", out JsonElement nr))
        {
            nearTo = nr.GetProperty("to").GetString() ?? "";
            near = ParseCurve(nr.GetProperty("curve"));
        }
        // An absent or null "role" takes the stem name. An absent "rests" defaults to true, and
        // absent "motif" and "alternate" default to false.
        return new StemMix(
            name,
            v.TryGetProperty("role", out JsonElement ro) ? ro.GetString() ?? name : name,
            v.GetProperty("file").GetString() ?? "",
            ParseCurve(v.GetProperty("curve")),
            v.TryGetProperty("motif", out var mo) && mo.GetBoolean(),
            !v.TryGetProperty("rests", out var re) || re.GetBoolean(),
            v.TryGetProperty("alternate", out var a) && a.GetBoolean())
        {
            NightDb = v.TryGetProperty("night_db", out var n) ? n.GetSingle() : 0f,
            NearTo = nearTo, Near = near,
        };
    }

    private static MixCurve ParseCurve(JsonElement points)
    {
        var c = new List<(float, float)>();
        foreach (JsonElement pt in points.EnumerateArray())
        {
            // Each point is an [x, y] array. Entries past the second are ignored, and a shorter
            // array throws.
            c.Add((pt[0].GetSingle(), pt[1].GetSingle()));
        }

        return new MixCurve(c);
    }
}
