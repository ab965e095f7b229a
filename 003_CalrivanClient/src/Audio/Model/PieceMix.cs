using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Calrivan.Client.Audio.Model;

// One .hgmix: a piece's loop geometry + its stem roster, and the
// variation knobs that schedule it. Stems may be empty-file placeholders
// (file == ""), which are kept apart in EmptySlots.
public sealed record PieceMix(
    string Zone, string Dir, float Bpm, int BarBeats, int Bars,
    int PhraseBars, float FadeS,
    float CalmMax, float MotifChance, float SilenceChance,
    IReadOnlyList<StemMix> Stems)
{
    // Empty-file stems, split from Stems at parse time.
    public IReadOnlyList<StemMix> EmptySlots { get; init; } = Array.Empty<StemMix>();

    // ---- variation knobs; an absent key keeps the default below ----
    // Bars per bed switch, at least 1.
    public int SwitchBars { get; init; } = 1;
    /// <summary>
    /// These defaults must match the fallbacks in Parse.
    /// </summary>
    public float SilenceMax { get; init; } = 0.05f;
    public float SilenceBars { get; init; } = 1f;
    public int QuietPhrases { get; init; } = 2;
    // Whether the motif sounds when a piece starts.
    public bool MotifStartOn { get; init; } = true;
    /// <summary>
    /// NaN marks an absent key, so an authored 0 stays distinguishable from unset.
    /// </summary>
    public float MotifInChance { get; init; } = float.NaN;
    public float MotifOutChance { get; init; } = float.NaN;
    public float NightMotifInChance { get; init; } = float.NaN;
    public float NightSilenceChance { get; init; } = float.NaN;

    /// <summary>
    /// Seconds in one phrase, e.g. 4 phrase bars × 4 beats × 60 / 120 bpm = 8 s.
    /// </summary>
    public float PhraseSeconds => PhraseBars * BarBeats * 60f / Bpm;
    // Seconds in one bed-switch window.
    public float SwitchSeconds => SwitchBars * BarBeats * 60f / Bpm;

    /// <summary>
    /// Required keys throw when missing or of the wrong JSON type. Only the variation knobs fall
    /// back to defaults.
    /// </summary>
    public static PieceMix Parse(string json, string dir)
    {
        // Every value is copied out as a string or number before the document is disposed. No
        // JsonElement is kept in the result.
        using var doc = JsonDocument.Parse(json);
        JsonElement r = doc.RootElement;

        var stems = new List<StemMix>();
        var empty = new List<StemMix>();
        // The stem name comes from the object key, and each stem lands in exactly one of the two
        // lists.
        foreach (JsonProperty p in r.GetProperty("stems").EnumerateObject())
        {
            var s = StemMix.Parse(p.Name, p.Value);
            (s.File.Length == 0 ? empty : stems).Add(s);
        }

        JsonElement vr = r.GetProperty("variation");
        // A null zone falls back to the directory.
        return new PieceMix(
            r.GetProperty("zone").GetString() ?? dir, dir,
            F(r, "bpm"), r.GetProperty("bar_beats").GetInt32(),
            r.GetProperty("bars").GetInt32(), r.GetProperty("phrase_bars").GetInt32(),
            F(r, "fade_s"),
            F(vr, "calm_max"), F(vr, "motif_chance"), F(vr, "silence_chance"),
            stems)
        {
            EmptySlots    = empty,
            SwitchBars    = r.TryGetProperty("switch_bars", out var sw) ? Math.Max(1, sw.GetInt32()) : 1,
            SilenceMax    = vr.TryGetProperty("silence_max", out var sm) ? sm.GetSingle() : 0.05f,
            SilenceBars   = vr.TryGetProperty("silence_bars", out var sb) ? sb.GetSingle() : 1f,
            QuietPhrases  = vr.TryGetProperty("quiet_phrases", out var qp) ? qp.GetInt32() : 2,
            MotifStartOn  = !vr.TryGetProperty("motif_start_on", out var ms) || ms.GetBoolean(),
            MotifInChance = vr.TryGetProperty("motif_in_chance", out var mi) ? mi.GetSingle() : float.NaN,
            MotifOutChance = vr.TryGetProperty("motif_out_chance", out var mo) ? mo.GetSingle() : float.NaN,
            NightMotifInChance = vr.TryGetProperty("night_motif_in_chance", out var ni) ? ni.GetSingle() : float.NaN,
            NightSilenceChance = vr.TryGetProperty("night_silence_chance", out var ns) ? ns.GetSingle() : float.NaN,
        };
    }

    // Missing key throws.
    internal static float F(JsonElement e, string name) => e.GetProperty(name).GetSingle();
}
