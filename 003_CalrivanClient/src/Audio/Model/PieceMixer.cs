using System;

namespace Calrivan.Client.Audio.Model;

/// <summary>
/// Where every stem's fader is going. Split from Engine so the cadence and the
/// curve math run without Godot, and so the HUD can show where the fade is going.
/// </summary>
public sealed class PieceMixer
{
    public const float SilentDb = -60f;

    public PieceMixer(PieceMix mix, PhraseVariation variation)
    {
        // Schedule overwrites the given variation's motif chances and clears its toggled state, so
        // a variation shared by two mixers keeps the last mix's settings.
        Mix = mix ?? throw new ArgumentNullException(nameof(mix));
        // One place copies the mix props into the variation's starting state.
        Variation = (variation ?? throw new ArgumentNullException(nameof(variation))).Schedule(mix.MotifStartOn, mix.MotifInChance, mix.MotifOutChance)
            .NightSchedule(mix.NightMotifInChance, mix.NightSilenceChance);
        // Gains runs parallel to mix.Stems by index.
        Gains = new float[mix.Stems.Count];
        // Stems without a near source start at their curve's calm level;
        // attached stems start silent.
        for (var i = 0; i < Gains.Length; i++)
            Gains[i] = mix.Stems[i].Near is null
                ? Math.Max(SilentDb, mix.Stems[i].Curve.DbAt(0)) : SilentDb;
    }

    public PieceMix Mix { get; }
    public PhraseVariation Variation { get; }
    public float[] Gains { get; }

    float _intensity;

    /// <summary>Why a stem is muted right now, past its intensity curve; ""
    /// when it is not.</summary>
    public string Muted(StemMix stem, float pieceTime)
    {
        if (stem.Rests && Variation.SilentAt(BarInPhrase(pieceTime))) return "silent bar";
        if (stem.Motif && !Variation.MotifOn) return "motif off";
        // An alternate stem gives way to the motif while the piece is calm.
        if (stem.Alternate && Variation.MotifOn && _intensity <= Variation.CalmMax) return "motif on";
        return "";
    }

    /// <summary>Advance one engine frame: feed the phrase coin, ease every stem
    /// toward its target level.</summary>
    public void Step(float dt, float pieceTime, float intensity, float night = 0f, Func<string, float?>? near = null)
    {
        // Time drives the coin, not a phrase counter.
        var safe = Math.Max(0f, pieceTime);
        _intensity = intensity;
        // The chance set switches at night 0.5, while LevelDb fades the night trim in
        // continuously.
        Variation.Night = night >= 0.5f;
        // The phrase index is floor(time / PhraseSeconds). With 8 s phrases, 17 s is phrase 2.
        Variation.Step((long)(safe / Mix.PhraseSeconds), intensity);

        // k is the share of the remaining power gap closed this frame. It is capped at 1, and
        // FadeS is floored at 0.01 s. At 60 fps with FadeS 1, k is 0.05 and about 95% of the gap
        // closes within one FadeS.
        var k = Math.Min(1f, dt * 3f / Math.Max(0.01f, Mix.FadeS));
        for (var i = 0; i < Gains.Length; i++)
        {
            var stem = Mix.Stems[i];
            var target = Muted(stem, safe).Length > 0
                ? SilentDb : Math.Max(SilentDb, LevelDb(stem, intensity, night, near));
            Gains[i] = Toward(Gains[i], target, k);
        }
    }

    /// <summary>One formula for a stem's level: its curve plus its night trim,
    /// plus, for a stem attached to a source, that source's near curve at the
    /// value <paramref name="near"/> reports; silent when it reports none.</summary>
    public static float LevelDb(StemMix stem, float intensity, float night, Func<string, float?>? near)
    {
        var db = stem.Curve.DbAt(intensity) + stem.NightDb * Math.Clamp(night, 0f, 1f);
        if (stem.Near is null) return db;
        // An attached stem is silent when near is null or reports no value for its source.
        return near?.Invoke(stem.NearTo) is { } heard ? db + stem.Near.DbAt(heard) : SilentDb;
    }

    /// <summary>Sum of every gain as power `10·log10(Σ 10^(gain/10))` in dB.</summary>
    public float SumDb()
    {
        double power = 0;
        foreach (var db in Gains) power += Math.Pow(10, db / 10d);
        // An empty Gains reads -90 dB from the 1e-9 floor.
        return (float)(10 * Math.Log10(Math.Max(power, 1e-9)));
    }

    /// <summary>Which bar of the current phrase the piece sits in, fractional.</summary>
    public float BarInPhrase(float pieceTime)
    {
        var barSeconds = Mix.BarBeats * 60f / Mix.Bpm;
        var t = Math.Max(0f, pieceTime);
        // With 4 beats at 120 bpm a bar is 2 s, so in 16 s phrases, 37 s is 2.5 bars into the
        // phrase.
        return (t - MathF.Floor(t / Mix.PhraseSeconds) * Mix.PhraseSeconds) / barSeconds;
    }

    public static float Toward(float db, float targetDb, float k)
    {
        // Easing runs in linear power, not dB. With k 0.5, -60 toward 0 lands near -3 dB at once,
        // and 0 toward -60 also lands near -3 dB, so rises jump and falls linger. The 1e-6 floor
        // equals SilentDb.
        var power = Math.Pow(10, db / 10d);
        var target = Math.Pow(10, targetDb / 10d);
        power += (target - power) * k;
        return Math.Max(SilentDb, (float)(10 * Math.Log10(Math.Max(power, 1e-6))));
    }

    /// <summary>The dB to add to both sides of an equal-power crossfade at `t`
    /// (0 = all A, 1 = all B): 0 at the ends, -10·log10(t² + (1-t)²) inside.</summary>
    public static float CrossfadeCompensationDb(float t)
    {
        // The negated test also returns 0 for NaN. At t 0.5 the power sum is 0.5, giving about +3
        // dB.
        if (!(t > 0 && t < 1)) return 0f;
        var power = (1d - t) * (1d - t) + (double)t * t;
        return (float)(-10 * Math.Log10(power));
    }

    public void Reset() => Variation.Reset();
}
