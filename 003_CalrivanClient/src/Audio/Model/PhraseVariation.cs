using System;
using System.Text.Json;

namespace Calrivan.Client.Audio.Model;

/// <summary>
/// One coin per finished phrase that may rest the piece or toggle its motif.
/// The phrase index is derived from time, so a battle that stays above
/// CalmMax does not leave the phrase counter stale.
/// </summary>
public sealed class PhraseVariation
{
    readonly Func<double> _random;

    public PhraseVariation(float calmMax, float motifChance, float silenceChance, Func<double> random,
        float silenceMax = 0.05f, float silenceBars = 1f, int quietPhrases = 2)
    {
        CalmMax = calmMax;
        MotifChance = motifChance;
        SilenceChance = silenceChance;
        SilenceMax = silenceMax;
        SilenceBars = silenceBars;
        QuietPhrases = quietPhrases;
        _random = random ?? throw new ArgumentNullException(nameof(random));
    }

    /// <summary>How many changes the coin has made (telemetry).</summary>
    public int Changes { get; private set; }

    /// <summary>
    /// Starts at 0, so a Step for phrase 0 returns false and the first coin falls on phrase 1.
    /// </summary>
    long _phrase;

    /// <summary>Whether the motif starts on. Normally set by Schedule below.</summary>
    public bool MotifStartOn { get; private set; } = true;

    /// <summary>The chances that the motif enters/leaves the mix on a phrase;
    /// NaN keeps MotifChance. Set by Schedule together with MotifStartOn.</summary>
    public float MotifInChance { get; private set; } = float.NaN;
    public float MotifOutChance { get; private set; } = float.NaN;

    /// <summary>The night overrides for the motif-in and rest chances; NaN keeps
    /// the day ones. Set by NightSchedule.</summary>
    public float NightInChance { get; private set; } = float.NaN;
    public float NightSilenceChance { get; private set; } = float.NaN;

    /// <summary>Arms the motif's start state and its in/out chances, and clears
    /// any toggled motif state.</summary>
    public PhraseVariation Schedule(bool startOn, float inChance, float outChance)
    {
        MotifStartOn = startOn;
        MotifInChance = inChance;
        MotifOutChance = outChance;
        // Without this, a motif toggled under the old schedule would hide the new start state.
        _motifOn = null;
        return this;
    }

    /// <summary>Arms the night overrides.</summary>
    public PhraseVariation NightSchedule(float inChance, float silenceChance)
    {
        NightInChance = inChance;
        NightSilenceChance = silenceChance;
        return this;
    }

    /// <summary>Whether the night chances apply. Normally set by
    /// <see cref="PieceMixer"/> each frame from the night level.</summary>
    public bool Night { get; set; }

    float RestChance => Night && !float.IsNaN(NightSilenceChance) ? NightSilenceChance : SilenceChance;

    /// <summary>The motif's current state: the toggled one, else MotifStartOn.</summary>
    public bool MotifOn
    {
        get => _motifOn ?? MotifStartOn;
        private set => _motifOn = value;
    }
    bool? _motifOn;

    public bool Silent { get; private set; }

    /// <summary>A rest mutes only the first <see cref="SilenceBars"/> bars of
    /// the phrase it lands on.</summary>
    public bool SilentAt(float barInPhrase) => Silent && barInPhrase < SilenceBars;

    /// <summary>Feed it once per phrase; flips the rest or motif state when a
    /// coin says so and returns whether it did.</summary>
    public bool Step(long phrase, float intensity)
    {
        // Any change of phrase counts, in either direction; repeated calls within one phrase do
        // nothing.
        if (phrase == _phrase) return false;
        _phrase = phrase;

        // A rest lasts one phrase: the next phrase always ends it.
        if (Silent) { Silent = false; Changes++; return true; }

        // A busy phrase skips the coin and restarts the QuietPhrases wait.
        if (intensity > CalmMax) { _lastBusy = phrase; return false; }

        // One roll picks a band: below the rest chance rests, the next band of width ToggleChance
        // flips the motif, and anything above does nothing. With rest 0.1 and toggle 0.2, a roll
        // of 0.05 rests, 0.25 flips and 0.5 does nothing.
        var roll = _random();
        var restChance = RestChance;
        if (roll < restChance)
        {
            // The rest is refused above SilenceMax, and within QuietPhrases of
            // the last busy phrase.
            if (intensity > SilenceMax || phrase - _lastBusy < QuietPhrases) return false;
            Silent = true;
        }
        else if (roll < restChance + ToggleChance) MotifOn = !MotifOn;
        else return false;

        Changes++;
        return true;
    }

    float ToggleChance
    {
        get
        {
            // Leaving uses MotifOutChance. Entering uses the night override when it applies.
            var chance = MotifOn
                ? MotifOutChance
                : (Night && !float.IsNaN(NightInChance) ? NightInChance : MotifInChance);
            return float.IsNaN(chance) ? MotifChance : chance;
        }
    }

    /// <summary>The highest intensity at which a rest may land.</summary>
    public float SilenceMax { get; }

    /// <summary>How many bars of a resting phrase are silent.</summary>
    public float SilenceBars { get; }

    public int QuietPhrases { get; }

    public float CalmMax { get; }

    public float MotifChance { get; }

    public float SilenceChance { get; }

    long _lastBusy;

    /// <summary>
    /// Clearing _phrase means the next Step for phrase 0 again rolls nothing.
    /// </summary>
    public void Reset() { _phrase = 0; _lastBusy = 0; _motifOn = null; Silent = false; }
}
