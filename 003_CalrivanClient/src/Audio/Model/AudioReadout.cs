using System;
using System.Collections.Generic;

namespace Calrivan.Client.Audio.Model;

/// <summary>
/// Everything the debug panel shows, as one snapshot: where each intensity number comes from, which
/// stems are on and with what gain, and what the transport is. The numbers are the tuning tool.
/// </summary>
/// <param name="Piece">Selected piece id; empty when the wilderness selects none.</param>
/// <param name="Zone">Current zone (or camp), empty until the first zone report.</param>
/// <param name="Bpm">Selected tempo.</param>
/// <param name="Bar">One-based bar the cursor stands in.</param>
/// <param name="Bars">Total bars in the composition.</param>
/// <param name="Beat">One-based beat; 0 between boundary events.</param>
/// <param name="Raw">Target intensity the selector computed.</param>
/// <param name="Smoothed">The slewed number the controller applies.</param>
/// <param name="Phase">Which smoothing branch the mix took.</param>
/// <param name="HoldLeftS">Seconds left of the release hold (0 outside it).</param>
/// <param name="Stems">Every composition stem, in declaration order; empty ones included.</param>
/// <param name="EmptySlots">Proc stems the run left out; listed so they are seen, not lost.</param>
/// <param name="NextTransition">The beat-locked action still pending, or empty.</param>
/// <param name="MusicBusDb">The music bus as set.</param>
/// <param name="MusicPeakDb">The music bus's own peak level right now, dB.</param>
/// <param name="DuckDb">Level the bus has been ducked off its base.</param>
/// <param name="SfxVoices">Live sample voices.</param>
/// <param name="LastSfx">The most recent sounds, oldest first.</param>
/// <param name="Danger">Last danger report, when the controller has one.</param>
public sealed record AudioReadoutState(
    string Piece,
    string Zone,
    float Bpm,
    int Bar,
    int Bars,
    int Beat,
    float Raw,
    float Smoothed,
    IntensityPhase Phase,
    float HoldLeftS,
    IReadOnlyList<StemReadout> Stems,
    IReadOnlyList<string> EmptySlots,
    string NextTransition,
    float MusicBusDb,
    float MusicPeakDb,
    float DuckDb,
    int SfxVoices,
    IReadOnlyList<string> LastSfx,
    DangerReadout? Danger = null)
{
    /// <summary>SFX category mix levels this run; empty before the report. Set in initializers.</summary>
    public string SfxLevels { get; init; } = "";

    /// <summary>Limiter on the music bus; may be null.</summary>
    public LimiterReadout? Limiter { get; init; }
}

/// <summary>The one place panel text is formatted; the controller never composes readout strings.</summary>
public static class AudioReadout
{
    /// <summary>The page, one paragraph list; fixed section order so columns line up from tick to tick.</summary>
    public static IReadOnlyList<string> Lines(AudioReadoutState s)
    {
        ArgumentNullException.ThrowIfNull(s);
        var lines = new List<string>();

        // With no piece, bar, beat and tempo mean nothing, so only the zone is shown, or a dash
        // before the first zone report.
        lines.Add(s.Piece.Length == 0
            ? Invariant($"music -  zone {Dash(s.Zone)}")
            : Invariant($"music {s.Piece} ({s.Zone})  bar {s.Bar}/{s.Bars} beat {s.Beat}  {s.Bpm:0.#} BPM"));
        lines.Add(Invariant($"intensity raw {s.Raw:0.00}  mix {s.Smoothed:0.00}  {PhaseText(s.Phase, s.HoldLeftS)}"));

        if (s.Danger is { } danger)
        {
            // The countdown appears only while the leave hold is still running, meaning LeaveLeftS
            // is above zero.
            lines.Add(Invariant(
                $"danger floor {danger.Floor:0.00} (area {danger.Area:0.00}{(danger.LeaveLeftS > 0f ? Invariant($", drops in {danger.LeaveLeftS:0.0} s") : "")})  awareness {danger.Awareness:0.00}  level {danger.Level:0.00}"));
        }

        foreach (var stem in s.Stems)
        {
            // The role is shown only when it differs from the name, so plain stems stay short.
            var role = stem.Role == stem.Name ? "" : $" [{stem.Role}]";
            var muted = stem.Muted.Length == 0 ? "" : $"  muted: {stem.Muted}";
            lines.Add(Invariant($"  stem {stem.Name}{role}  curve {Db(stem.CurveDb)}  gain {Db(stem.GainDb)}{muted}"));
        }

        foreach (var slot in s.EmptySlots)
        {
            // Plain interpolation is enough here because only strings are inserted.
            lines.Add($"  stem {slot}  (empty slot)");
        }

        lines.Add($"next {Dash(s.NextTransition)}");
        lines.Add(Invariant($"music bus {Db(s.MusicBusDb)}  peak {Db(s.MusicPeakDb)}  duck {Db(s.DuckDb)}"));
        // A dash stands in when no sounds have played yet.
        lines.Add(Invariant($"sfx {s.SfxVoices} voices  last {(s.LastSfx.Count == 0 ? "-" : string.Join(", ", s.LastSfx))}"));
        // Before the first report SfxLevels is empty, and the line is left out.
        if (s.SfxLevels.Length > 0)
        {
            lines.Add("levels " + s.SfxLevels);
        }

        if (s.Limiter is { } limiter)
        {
            lines.Add(Invariant(
                $"limiter ceiling {Db(limiter.CeilingDb)}  in {Db(limiter.PreDb)}  master {Db(limiter.MasterPeakDb)}  reduction ~{limiter.ReductionDb:0.0} dB"));
        }

        return lines;
    }

    /// <summary>
    /// Any phase not matched here reads as "steady". Only Hold shows the seconds left.
    /// </summary>
    private static string PhaseText(IntensityPhase phase, float holdLeftS) => phase switch
    {
        IntensityPhase.Attack => "attack",
        IntensityPhase.Hold => Invariant($"hold {holdLeftS:0.0} s"),
        IntensityPhase.Release => "release",
        _ => "steady"
    };

    /// <summary>
    /// Levels at or below -60 dB print as "off". Others always carry a sign, and zero prints
    /// unsigned: 2.5 gives "+2.5 dB", -3 gives "-3.0 dB", 0 gives "0.0 dB".
    /// </summary>
    private static string Db(float db) => db <= -60f ? "off" : Invariant($"{db:+0.0;-0.0;0.0} dB");

    private static string Dash(string text) => text.Length == 0 ? "-" : text;

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator on every machine's locale, so the
    /// text is the same everywhere.
    /// </summary>
    private static string Invariant(FormattableString text) => FormattableString.Invariant(text);
}
